/*
 * Tests sign-in, error handling and notifications against local servers: a git http-backend behind
 * basic authentication, an svnserve process and an HTTP server that answers GitHub API paths. They
 * also cover the error dialog's troubleshooters and its Retry, the toast rules and their buttons,
 * the error, warning, crash and telemetry logs, and the server precache. Http runs each request's
 * handler on a background task and counts the requests still in progress, so Dispose can wait for
 * them. Press and WhenOffered poll a form until it is enabled before clicking, and
 * WithToastSettings saves and restores the settings the toast rules read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibGit2Sharp;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Toolkit.Uwp.Notifications;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using WelraVex.Utils.Toasts;
using WelraVex.VCS;
using Xunit;
using static WelraVex.Forms.CommitProgressForm;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Tests
{
	/// <summary>
	/// Sign-in to Git and Subversion servers, the error dialog and its troubleshooters, the GitHub
	/// organisation prompt, toasts, the log files and the server precache. The vendor's
	/// web site is the vendor web stand-in (<see cref="VendorWebStandIn"/>). Toasts, the settings they read, the log's
	/// lock and the dialogs answered here are the whole process's, so these run apart from other tests.
	/// </summary>
	[CollectionDefinition(nameof(SignInErrorsToastsTests), DisableParallelization = true)]
	[Collection(nameof(SignInErrorsToastsTests))]
	public class SignInErrorsToastsTests
	{
		/// <summary>
		/// The server that Db creates; _serverMade, guarded by ServerLock, makes that happen at
		/// most once per process.
		/// </summary>
		private const string ServerName = "signinsrv";
		private static readonly object ServerLock = new();
		private static bool _serverMade;

		private static int FreePort()
		{
			// Binding to port 0 lets the OS choose a free loopback port, which is read back and
			// released for the caller to use.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		private static DatabaseContext Db(string database = "SalesDb")
		{
			lock (ServerLock)
				if (!_serverMade)
				{
					SqlServerStandIn.SampleServer.Create(serverName: ServerName);
					_serverMade = true;
				}
			DatabaseContext db = null;
			// Builds the context inside Ui.Run and hands it back through the captured local.
			Ui.Run(() => db = Fixtures.Db(database, ServerName));
			return db;
		}

		/// <summary>An HTTP server on 127.0.0.1 while a test runs (a Git server, GitHub's API); it stops once the requests it
		/// is answering are answered.</summary>
		private sealed class Http : IDisposable
		{
			private readonly HttpListener _listener = new();
			/// <summary>
			/// The number of requests whose handler has not finished; Dispose waits for it to reach
			/// zero.
			/// </summary>
			private int _busy;
			public readonly string Url;

			public Http(Action<HttpListenerContext> handle)
			{
				// HttpListener prefixes must end in a slash; callers append paths such as repo.git
				// to this URL.
				Url = $"http://127.0.0.1:{FreePort()}/";
				_listener.Prefixes.Add(Url);
				_listener.Start();
				Task.Run(() =>
				{
					while (_listener.IsListening)
					{
						HttpListenerContext c;
						// GetContext throws once the listener is closed, which ends the accept
						// loop.
						try { c = _listener.GetContext(); }
						catch (Exception) { return; }
						// Counted before the handler's task starts, so Dispose cannot miss a
						// request that has been accepted.
						Interlocked.Increment(ref _busy);
						Task.Run(() =>
						{
							// A handler exception becomes a 500. The finally always closes the
							// response and lowers the count.
							try { handle(c); }
							catch (Exception) { c.Response.StatusCode = 500; }
							finally
							{
								try { c.Response.Close(); } catch (Exception) { }
								Interlocked.Decrement(ref _busy);
							}
						});
					}
				});
			}

			public void Dispose()
			{
				// Waits at most 100 × 50 ms = 5 s for handlers still running, then closes the
				// listener.
				for (var i = 0; i < 100 && _busy > 0; i++)
					Thread.Sleep(50);
				_listener.Close();
			}
		}

		private static void Reply(HttpListenerContext c, int status, string text)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			c.Response.StatusCode = status;
			c.Response.ContentType = "application/json; charset=utf-8";
			c.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>The vendor web stand-in's lines of feedback received so far.</summary>
		private static List<string> Feedback()
		{
			// Lines of received.log whose JSON path is /feedback; a missing file gives an empty
			// list.
			var file = Path.Combine(VendorWebStandIn.Data, "received.log");
			return File.Exists(file) ? File.ReadAllLines(file).Where(x => x.Contains("\"path\":\"/feedback\"")).ToList() : new List<string>();
		}

		/// <summary>A Git smart-HTTP server: git http-backend over the bare repositories in root, behind basic authentication.</summary>
		private static void GitBackend(HttpListenerContext c, string root, string user, string password)
		{
			// Requires exactly "Basic " followed by base64 of user:password. Anything else gets a
			// 401 with a Basic challenge, which makes the Git client ask for credentials.
			if (c.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)))
			{
				c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"git\"");
				c.Response.StatusCode = 401;
				return;
			}
			// The body is buffered first, because CONTENT_LENGTH must be known before git
			// http-backend starts.
			var body = new MemoryStream();
			c.Request.InputStream.CopyTo(body);
			var psi = new ProcessStartInfo("git", "http-backend") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			// The CGI environment for git http-backend. GIT_HTTP_EXPORT_ALL serves every
			// repository under root, and REMOTE_USER marks the request as authenticated, which git
			// http-backend requires before it accepts pushes.
			foreach (var (k, v) in new[] { ("GIT_PROJECT_ROOT", root), ("GIT_HTTP_EXPORT_ALL", "1"), ("PATH_INFO", c.Request.Url.AbsolutePath),
				("QUERY_STRING", c.Request.Url.Query.TrimStart('?')), ("REQUEST_METHOD", c.Request.HttpMethod), ("CONTENT_TYPE", c.Request.ContentType ?? ""),
				("CONTENT_LENGTH", body.Length.ToString()), ("REMOTE_USER", user), ("HTTP_CONTENT_ENCODING", c.Request.Headers["Content-Encoding"] ?? "") })
				psi.EnvironmentVariables[k] = v;
			using var p = Process.Start(psi);
			body.Position = 0;
			body.CopyTo(p.StandardInput.BaseStream);
			// Closing standard input tells the backend that the request body has ended.
			p.StandardInput.Close();
			var output = new MemoryStream();
			p.StandardOutput.BaseStream.CopyTo(output);
			p.WaitForExit();
			var all = output.ToArray();
			// The CGI output is headers, a blank line, then the body. A Status header such as
			// "Status: 404 Not Found" sets the status code to 404, other headers are copied, and
			// the body starts 4 bytes after the first CRLFCRLF.
			var end = Encoding.ASCII.GetString(all).IndexOf("\r\n\r\n", StringComparison.Ordinal);
			foreach (var line in Encoding.ASCII.GetString(all, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { ':' }, 2)))
				if (line[0] == "Status") c.Response.StatusCode = int.Parse(line[1].Trim().Split(' ')[0]);
				else c.Response.AddHeader(line[0], line[1].Trim());
			c.Response.OutputStream.Write(all, end + 4, all.Length - end - 4);
		}

		private static void AnswerLogin(LoginUsernamePasswordForm f, string user, string password)
		{
			// Find with true searches all descendants, since the boxes may sit inside containers.
			f.Controls.Find("txtUsername", true)[0].Text = user;
			f.Controls.Find("txtPassword", true)[0].Text = password;
			// As its OK button does (a click is lost while another test's modal dialog has the form disabled).
			f.DialogResult = DialogResult.OK;
		}

		[Fact]
		public void GitSignInAsksOnceSavesTheLoginAndClearStoredCredentialsForgetsIt()
		{
			var root = TestEnvironment.NewFolder("githttp");
			Fixtures.Run("git", $"clone -q --bare \"{Fixtures.NewGitRemote()}\" \"{Path.Combine(root, "repo.git")}\"");
			using var server = new Http(c => GitBackend(c, root, "alice", "s3cret"));
			var url = server.Url + "repo.git";
			var prompts = 0;
			var onUiThread = true;
			// The flag stays true only if every prompt ran on the thread named UI.
			using (Ui.Answer<LoginUsernamePasswordForm>(f => { prompts++; onUiThread &= Thread.CurrentThread.Name == "UI"; AnswerLogin(f, "alice", "s3cret"); }))
			{
				TestResponse first = null, second = null;
				Ui.Run(async () =>
				{
					// Two connection tests in a row: the first prompts for the login and saves it,
					// and the second should use the saved login without prompting.
					first = await Git.TestConnection(url, ConnectionInfo.Protocol_Type.HTTPS, null);
					second = await Git.TestConnection(url, ConnectionInfo.Protocol_Type.HTTPS, null);
				});
				Assert.True(first.Success, first.Exception?.ToString());
				Assert.True(second.Success, second.Exception?.ToString());
			}
			// The second test uses the saved login; the clone's prompt was shown on the UI thread (Mono's X11 crashes on two).
			Assert.Equal(1, prompts);
			Assert.True(onUiThread);
			Assert.Equal("alice", CredentialStore.Load(url)?.Username);
			// ClearCredentials removes the saved login from the credential store.
			Ui.Run(() => VersionControlSystem.ClearCredentials(url, VCS_Type.Git, null));
			Assert.Null(CredentialStore.Load(url));
		}

		[Theory]
		[InlineData("https://github.com/acme/widgets.git", "No desktop session")]
		[InlineData("https://gitlab.com/acme/widgets.git", "No desktop session")]
		[InlineData("https://bitbucket.org/acme/widgets.git", "No desktop session")]
		[InlineData("https://dev.azure.com/acme/widgets/_git/widgets", "No desktop session")]
		[InlineData("http://127.0.0.1:9/widgets.git", "No host provider")]
		public void RefusedOAuthSignInFallsBackToTheUsernamePasswordPrompt(string url, string refusal)
		{
			var telemetry = Path.Combine(Common.LogDir, "telemetry.log");
			// Re-reads the telemetry log on each call and counts OAuthError lines with this
			// refusal and this URL's scheme.
			int Refusals() => File.ReadAllLines(telemetry).Count(x => x.Contains("\tOAuthError\t") && x.Contains(refusal) && x.Contains(new Uri(url).Scheme + "://"));
			Credentials creds = null;
			var before = 0;
			using (Ui.Answer<LoginUsernamePasswordForm>(f => AnswerLogin(f, "bob", "pw")))
				Ui.Run(() =>
				{
					// The count is taken just before the sign-in, so only that attempt's entry is
					// counted.
					before = Refusals();
					// Only username and password credentials are accepted, and the prompt's answer
					// comes back after the OAuth providers refuse.
					creds = new GitAuth(new ConnectionInfo(url, VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS)).GetCredentials(url, null, SupportedCredentialTypes.UsernamePassword);
				});
			// The OAuth sign-in window asked the providers first; their refusal is logged and the prompt follows.
			Assert.Equal(before + 1, Refusals());
			Assert.Equal("bob", ((SecureUsernamePasswordCredentials)creds).Username);
		}

		[Fact]
		public void SvnSignInAsksWhenTheServerDoesCachesTheLoginAndClearStoredCredentialsForgetsIt()
		{
			var root = TestEnvironment.NewFolder("svnserve");
			Fixtures.Run("svnadmin", $"create \"{Path.Combine(root, "repo")}\"");
			// Anonymous access is denied and logins are checked against the passwd file, so the
			// server must ask for credentials.
			File.WriteAllText(Path.Combine(root, "repo", "conf", "svnserve.conf"), "[general]\nanon-access = none\nauth-access = write\npassword-db = passwd\nrealm = signin\n");
			File.WriteAllText(Path.Combine(root, "repo", "conf", "passwd"), "[users]\nbob = b0bpass\n");
			var port = FreePort();
			// --foreground keeps svnserve in this process instead of forking, so Kill in the
			// finally stops the server itself.
			using var svnserve = Process.Start(new ProcessStartInfo("svnserve", $"-d --foreground --listen-host 127.0.0.1 --listen-port {port} -r \"{root}\"") { UseShellExecute = false });
			try
			{
				// Waits up to 50 × 100 ms for the port to accept connections.
				for (var i = 0; i < 50 && !Connects(port); i++)
					Thread.Sleep(100);
				var url = $"svn://127.0.0.1:{port}/repo";
				var prompts = 0;
				// Looks in SharpSvn's username/password cache for an entry whose realm is on this
				// server's port.
				bool Cached() => new SharpSvn.SvnClient().Authentication.GetCachedItems(SharpSvn.Security.SvnAuthenticationCacheType.UserNamePassword).Any(x => x.RealmUri?.Port == port);
				using (Ui.Answer<Form>(f =>
				{
					prompts++;
					var boxes = Ui.Controls<TextBox>(f).ToList();
					boxes[0].Text = "bob";
					boxes[1].Text = "b0bpass";
					// The login form's only check box is ticked before OK is set.
					Ui.Controls<CheckBox>(f).Single().Checked = true;
					f.DialogResult = DialogResult.OK;
				}, f => f.Text == "Subversion Login"))
				{
					TestResponse first = null, second = null;
					Ui.Run(() =>
					{
						first = Subversion.TestConnection(url, ConnectionInfo.Protocol_Type.HTTPS, null);
						second = Subversion.TestConnection(url, ConnectionInfo.Protocol_Type.HTTPS, null);
					});
					Assert.True(first.Success && second.Success);
				}
				Assert.Equal(1, prompts);
				Assert.True(Cached());
				Ui.Run(() => VersionControlSystem.ClearCredentials(url, VCS_Type.Subversion, null));
				Assert.False(Cached());
			}
			finally
			{
				svnserve.Kill();
			}
		}

		private static bool Connects(int port)
		{
			// Tries a TCP connection; a refused connection means the server is not listening yet.
			try { using (new TcpClient("127.0.0.1", port)) return true; }
			catch (SocketException) { return false; }
		}

		/// <summary>Clicks the button once its form is enabled (another test's modal dialog disables every form meanwhile,
		/// and a click on a disabled form is lost).</summary>
		private static async void Press(Form f, string text, Action then = null)
		{
			// Waits up to 100 × 100 ms = 10 s for the form to become enabled. The click matches
			// the button's text with & removed, does nothing when no button matches, and then runs
			// the callback. As an async void method, it returns to its caller at the first await.
			for (var i = 0; i < 100 && !f.Enabled; i++)
				await Task.Delay(100);
			Ui.Controls<Button>(f).FirstOrDefault(b => b.Text.Replace("&", "") == text)?.PerformClick();
			then?.Invoke();
		}

		/// <summary>Once the troubleshooting has offered the option (the dialog adds its buttons when it is done, so no
		/// search is left running), acts on its button (null when not offered in time).</summary>
		private static async void WhenOffered(Form f, string option, Action<Button> act)
		{
			// Polls up to 150 × 100 ms = 15 s for the form to be enabled with a button whose text
			// contains the option; act receives that button, or null.
			for (var i = 0; i < 150 && !(f.Enabled && Ui.Controls<Button>(f).Any(b => b.Text.Contains(option))); i++)
				await Task.Delay(100);
			act(Ui.Controls<Button>(f).FirstOrDefault(b => b.Text.Contains(option)));
		}

		[Theory]
		[InlineData(false, "Use the default branch now")]
		[InlineData(true, "Pick or create a different branch")]
		public void FailedOperationShowsTheTroubleshooterAndRetryRunsItAgain(bool remoteHasBranches, string option)
		{
			var db = Db("InventoryDb");
			// The empty case is a bare repository with no commits and so no branches, which makes
			// the troubleshooter offer the default branch.
			var remote = remoteHasBranches ? Fixtures.NewGitRemote("main") : TestEnvironment.NewFolder("empty") + ".git";
			if (!remoteHasBranches)
				Fixtures.Run("git", $"init -q --bare \"{remote}\"");
			ConnectionInfo conn = null;
			Ui.Run(() => conn = ConnectionInfo.Add(db, remote, VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS));
			// A branch the remote does not have, so the first open fails and the error dialog
			// appears.
			conn.Branch = "missing-branch";
			var runs = 0;
			var offered = new List<string>();
			try
			{
				_ = VendorWebStandIn.Data;
				// The branch picker is an option whose operation awaits another dialog.
				using (LockCommandsBranchTests.AnswerSwitch("main"))
				using (Ui.Answer<Form>(f => WhenOffered(f, option, b =>
				{
					// The hook records all button texts, then clicks the offered option or,
					// failing that, Cancel.
					offered.AddRange(Ui.Controls<Button>(f).Select(x => x.Text));
					(b ?? Ui.Controls<Button>(f).First(x => x.Text == "Cancel")).PerformClick();
				}), f => f.Text == "WelraVex Troubleshooter"))
					Ui.Run(() => ErrorDialog.Try(async () =>
					{
						// Counts runs: the first fails on the missing branch, and the option's
						// Retry runs the body again, so two runs mean Retry happened.
						runs++;
						using var repo = await LibGit2SharpRepo.Open(conn, new Progress<ProgressLog>(), CancellationToken.None);
					}, ErrorContext.VCS, null, new AdditionalInformation { VCS = new AdditionalInformation.VcsInfo(conn) }));
				// The branch is not on the remote: the dialog offers the default branch (empty remote) or the branch
				// picker, and Retry opens it again.
				Assert.Equal(2, runs);
				Assert.Contains(offered, x => x.Contains("Contact Support"));
				// Whichever option was taken, the connection no longer points at the missing
				// branch.
				Assert.NotEqual("missing-branch", conn.Branch);
			}
			finally
			{
				// Closes any branch-switch progress windows that are still open, then deletes the
				// connection, even when an assertion failed.
				Ui.Run(() => Application.OpenForms.OfType<CommitProgressForm>().Where(f => f.Text == "Switch/Create Branch").ToList().ForEach(f => f.Close()));
				Ui.Run(() => conn.Delete());
			}
		}

		[Theory]
		[InlineData("no branches", "Use the default branch now")]
		[InlineData("branches", "Pick or create a different branch")]
		[InlineData("widgets repository not found: widgets", "Check the repository URL")]
		[InlineData("Something odd", "Contact Support")]
		public void TroubleshootersMatchTheError(string error, string expected)
		{
			var conn = new ConnectionInfo("file:///widgets.git", VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS);
			// Maps each case to the exception it needs: a branch error with no listed branches,
			// one with other branches, or a plain error whose message is matched against the
			// knowledge base.
			Exception ex = error switch
			{
				"no branches" => new LibGit2SharpRepo.BranchNotFoundException(conn, "main", null),
				"branches" => new LibGit2SharpRepo.BranchNotFoundException(conn, "main", "dev, release"),
				_ => new InvalidOperationException(error),
			};
			List<TroubleshootingResolution> results = null;
			var kb = Path.Combine(VendorWebStandIn.Data, "kb");
			Directory.CreateDirectory(kb);
			// A knowledge-base article whose text matches the third case's message.
			File.WriteAllText(Path.Combine(kb, "widgets-repository.html"), "widgets repository not found\n<p>Check the <b>repository URL</b>.</p>\n");
			Ui.Run(async () => results = await new State(ErrorContext.VCS, null, ex, new AdditionalInformation { VCS = new AdditionalInformation.VcsInfo(conn) }).Troubleshoot(CancellationToken.None));
			// Collects resolution messages and option titles, treating missing options as none;
			// the expected text must begin one of them.
			var shown = results.Select(x => x.Message).Concat(results.SelectMany(x => x.Options ?? new()).Select(x => x.Title)).ToList();
			Assert.Contains(shown, x => x?.StartsWith(expected) == true);
			// A knowledge-base article answers the error alone.
			Assert.Equal(expected.StartsWith("Check"), results.Count == 1 && results[0].Resolution == Resolution.Success);
		}

		[Fact]
		public void ALogCallFromTheErrorDialogItShowsOpensNoOtherDialog()
		{
			var dialogs = 0;
			_ = VendorWebStandIn.Data;
			using (Ui.Answer<Form>(f => WhenOffered(f, "Contact Support", _ =>
			{
				// Logs again from inside the dialog only on the first call, so the count stays
				// finite even if a second dialog did appear.
				if (++dialogs == 1)
					ExceptionHandler.Log(new Exception("nested test"), "test.nested", alertUser: true);
				Press(f, "Cancel");
			}), f => f.Text == "WelraVex Troubleshooter"))
				Ui.Run(() => ExceptionHandler.Log(new Exception("outer test"), "test.outer", alertUser: true));
			// The nested log call opened no second troubleshooter.
			Assert.Equal(1, dialogs);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void GitHubRepositoryOfARestrictingOrganisationAsksForOrganisationAccess(bool restricted)
		{
			using var api = new Http(c =>
			{
				// Answers the API paths the check uses. /user and /users/acme describe a user and
				// an organisation. The repository path gives a 403 with the access-restriction
				// message when restricted and a 200 otherwise, and anything else gets a 404.
				var path = c.Request.Url.AbsolutePath.TrimEnd('/');
				if (path.EndsWith("/user")) Reply(c, 200, "{\"login\":\"me\",\"id\":1}");
				else if (path.EndsWith("/users/acme")) Reply(c, 200, "{\"login\":\"acme\",\"id\":2,\"type\":\"Organization\"}");
				else if (path.EndsWith("/repos/acme/widgets") && restricted)
					Reply(c, 403, "{\"message\":\"Although you appear to have the correct authorization credentials, the `acme` organization has enabled OAuth App access restrictions, meaning that data access to third-parties is limited.\"}");
				else if (path.EndsWith("/repos/acme/widgets")) Reply(c, 200, "{\"id\":3,\"name\":\"widgets\",\"full_name\":\"acme/widgets\",\"permissions\":{\"admin\":false,\"push\":true,\"pull\":true}}");
				else Reply(c, 404, "{\"message\":\"Not Found\"}");
			});
			// Octokit's address of the GitHub API, read by each new client, goes to the stand-in while this runs.
			var apiUrl = typeof(Octokit.GitHubClient).GetField("GitHubApiUrl", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			// The current value, so the finally can put it back for later clients.
			var original = apiUrl.GetValue(null);
			const string url = "https://github.com/acme/widgets.git";
			bool check = false, retry = false;
			try
			{
				apiUrl.SetValue(null, new Uri(api.Url));
				// Saves a login for the repository URL; the finally clears it.
				CredentialStore.Save(url, new SecureUsernamePasswordCredentials { Username = "me", Password = "token".ToSecureString() });
				// The organisation-access warning is answered with Retry, once the form is
				// enabled.
				using (Ui.Answer<Form>(f => Press(f, "Retry"), f => f.Text == "Organization access required"))
					Ui.Run(async () =>
					{
						check = await Git.GitHubOrgCheck(url);
						// The warning is shown only when the check reports a restriction; it
						// returns true after Retry.
						if (check)
							retry = Git.GitHubOrgWarning(url);
					});
			}
			finally
			{
				apiUrl.SetValue(null, original);
				CredentialStore.ClearCredentials(url);
			}
			Assert.Equal(restricted, check);
			Assert.Equal(restricted, retry);
		}

		/// <summary>Runs the body with the settings the toast rules read, and puts them back after.</summary>
		private static void WithToastSettings(Action body)
		{
			Ui.Run(() => { });
			var s = Settings.CurrentSettings;
			// The five settings the toast rules read; the finally restores them and saves, even
			// when an assertion throws.
			var before = (s.HadFirstRun, s.LastCommit, s.LastReview, s.LastCommitReminder, s.CommitReminderFrequency);
			try { body(); }
			finally
			{
				(s.HadFirstRun, s.LastCommit, s.LastReview, s.LastCommitReminder, s.CommitReminderFrequency) = before;
				Settings.Save();
			}
		}

		/// <summary>
		/// A negative count stands for never (null); for example, 5 gives now minus 5 days.
		/// </summary>
		private static DateTimeOffset? DaysAgo(double days) => days < 0 ? null : DateTimeOffset.Now.AddDays(-days);

		/// <summary>
		/// Matches toast windows by type name, picking the one whose text contains the given words.
		/// </summary>
		private static IDisposable AnswerToast(string text, Action<Form> act) =>
			Ui.Answer(act, f => f.GetType().Name == "ToastWindow" && Ui.AllText(f).Contains(text));

		/// <summary>
		/// The cases: with no commit on record, the commit toast is CommitSuccess. A commit 1 day
		/// ago with no review gives NpsSurvey. Commits 0.1 or 61 days ago give nothing, as does a
		/// review 30 days ago, while a review 91 days ago gives NpsSurvey again.
		/// </summary>
		[Theory]
		[InlineData(-1, -1, "CommitSuccess")]
		[InlineData(1, -1, "NpsSurvey")]
		[InlineData(0.1, -1, null)]
		[InlineData(61, -1, null)]
		[InlineData(1, 30, null)]
		[InlineData(1, 91, "NpsSurvey")]
		public void CommitSuccessToastIsTheWalkthroughsUntilACommitIsOnRecordThenASurveyAtReviewTime(double lastCommitDaysAgo, double lastReviewDaysAgo, string expected) => WithToastSettings(() =>
		{
			Settings.CurrentSettings.LastCommit = DaysAgo(lastCommitDaysAgo);
			Settings.CurrentSettings.LastReview = DaysAgo(lastReviewDaysAgo);
			var content = Logic.GetToastContent(Logic.TriggerEventType.CommitSuccess);
			// The toast's name is read from its launch arguments.
			Assert.Equal(expected, content == null ? null : ToastArguments.Parse(content.Content.Launch)["toast_name"]);
			// Whatever the dates, submitted feedback always gets the ThankYouForSendingMessage
			// toast.
			Assert.Equal("ThankYouForSendingMessage", ToastArguments.Parse(Logic.GetToastContent(Logic.TriggerEventType.UserSubmittedFeedback).Content.Launch)["toast_name"]);
		});

		/// <summary>
		/// The cases: Automatically is due 5 days after a commit but not after 3 or with no commit.
		/// Daily is due when the last reminder was 2 days ago but not 0.5 days ago. Weekly is due
		/// after 8 days, and Never is never due, even after 400.
		/// </summary>
		[Theory]
		[InlineData(Settings.ReminderFrequency_Type.Automatically, 5, -1, true)]
		[InlineData(Settings.ReminderFrequency_Type.Automatically, 3, -1, false)]
		[InlineData(Settings.ReminderFrequency_Type.Automatically, -1, -1, false)]
		[InlineData(Settings.ReminderFrequency_Type.Daily, 2, 2, true)]
		[InlineData(Settings.ReminderFrequency_Type.Daily, 2, 0.5, false)]
		[InlineData(Settings.ReminderFrequency_Type.Weekly, 8, -1, true)]
		[InlineData(Settings.ReminderFrequency_Type.Never, 400, -1, false)]
		public void ReminderIsDueOnceTheFrequencyHasPassedSinceTheLastCommitAndReminder(Settings.ReminderFrequency_Type frequency, double lastCommitDaysAgo, double lastReminderDaysAgo, bool due) => WithToastSettings(() =>
		{
			Settings.CurrentSettings.CommitReminderFrequency = frequency;
			Settings.CurrentSettings.LastCommit = DaysAgo(lastCommitDaysAgo);
			Settings.CurrentSettings.LastCommitReminder = DaysAgo(lastReminderDaysAgo);
			Assert.Equal(due, ReminderToasts.IsTimeForAReminder());
		});

		[Fact]
		public void FirstCommitToastTakesARatingAndTheFeedbackFormSendsItToTheVendor()
		{
			// Lines already in the log are skipped, so only this test's feedback is counted.
			var before = Feedback().Count;
			List<string> feedback = null;
			using (AnswerToast("You did it", f => Press(f, "4")))
			using (Ui.Answer<ContactForm>(f => { f.Controls.Find("txtMessage", true)[0].Text = "Smooth sailing"; Press(f, "Send"); }))
				WithToastSettings(() =>
				{
					// With no commit on record, the commit toast is the first-commit walkthrough
					// that asks for a rating.
					Settings.CurrentSettings.LastCommit = null;
					Ui.Run(() => { Notify.Init(); Assert.True(Notify.ShowIfAvailable(Logic.TriggerEventType.CommitSuccess)); });
					// Polls up to 150 × 100 ms for two new feedback lines.
					for (var i = 0; i < 150 && (feedback = Feedback().Skip(before).ToList()).Count < 2; i++)
						Thread.Sleep(100);
				});
			// The rating button sends its caption, then the feedback form sends the rating with the user's words.
			Assert.Equal(2, feedback.Count);
			Assert.Contains("\"message\":\"4\"", feedback[0]);
			Assert.Contains("\"rating\":4", feedback[1]);
			Assert.Contains("\"message\":\"Smooth sailing\"", feedback[1]);
		}

		[Fact]
		public void PickDatabaseToastListsTheServersDatabasesAndConnectOpensTheirSettings()
		{
			Db();
			var listed = new List<string>();
			string opened = null;
			using (AnswerToast("Now, connect a database", f =>
			{
				var combo = Ui.Controls<ComboBox>(f).Single();
				listed.AddRange(combo.Items.Cast<object>().Select(x => x.ToString()));
				// Selects the InventoryDb entry before Connect.
				combo.SelectedIndex = listed.FindIndex(x => x.Contains("InventoryDb"));
				Press(f, "Connect");
			}))
			using (Ui.Answer<SettingsForm>(f => { opened = Ui.AllText(f); Press(f, "Cancel"); }))
			{
				Ui.Run(() =>
				{
					Notify.Init();
					var connection = new SqlConnectionInfoWithConnection(ServerName).ServerConnection;
					DatabaseContext.ServerConnections[ServerName] = connection;
					// The toast lists the databases of the connection set here, which is also
					// registered under the server's name.
					WalkthroughToasts._latestConnection = connection;
					WalkthroughToasts.PickDatabase().Show();
				});
				for (var i = 0; i < 100 && opened == null; i++)
					Thread.Sleep(100);
			}
			// Both of the server's databases are listed, once each.
			Assert.Equal(2, listed.Count(x => x.Contains("SalesDb") || x.Contains("InventoryDb")));
			Assert.Contains("InventoryDb", opened);
		}

		[Fact]
		public void ReminderComesOnServerConnectWhenDueAndSnoozes()
		{
			var db = Db();
			ConnectionInfo conn = null;
			// Adds a connection for the database, deleted in the finally.
			Ui.Run(() => conn = ConnectionInfo.Add(db, "file:///reminder.git", VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS));
			var snoozed = false;
			try
			{
				using (AnswerToast("Have you saved your work lately?", f => Press(f, "Snooze", () => snoozed = true)))
					WithToastSettings(() =>
					{
						Settings.CurrentSettings.HadFirstRun = true;
						Settings.CurrentSettings.CommitReminderFrequency = Settings.ReminderFrequency_Type.Automatically;
						// Automatically with a commit 5 days ago and no earlier reminder is due,
						// as in the reminder test above.
						Settings.CurrentSettings.LastCommit = DaysAgo(5);
						Settings.CurrentSettings.LastCommitReminder = null;
						bool first = false, again = true;
						Ui.Run(() => first = Notify.ShowIfAvailable(Logic.TriggerEventType.ServerConnect));
						for (var i = 0; i < 100 && !snoozed; i++)
							Thread.Sleep(100);
						Assert.True(first);
						// Showing the reminder records its time, and that recorded time is what
						// makes the next call return false.
						Assert.True(DateTimeOffset.Now - Settings.CurrentSettings.LastCommitReminder < TimeSpan.FromMinutes(1));
						Ui.Run(() => again = Notify.ShowIfAvailable(Logic.TriggerEventType.ServerConnect));
						Assert.False(again);
					});
				Assert.True(snoozed);
			}
			finally
			{
				Ui.Run(() => conn.Delete());
			}
		}

		[Fact]
		public void LogsAndTelemetryHoldTheDetailsTheCodeGathers()
		{
			var db = Db();
			var ex = new Exception("outer test", new InvalidOperationException("inner test"));
			ex.Data["testkey"] = "testvalue";
			string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";
			// Another test's error dialog may hold the log for a while: a call then gives up, so it is made again.
			for (var i = 0; i < 40 && !Read(ExceptionHandler.ErrorLogFile).Contains("Exception in test.ctx"); i++)
			{
				ExceptionHandler.Log(ex, "test.ctx", db.ConnectionString, alertUser: false);
				Thread.Sleep(250);
			}
			var error = Read(ExceptionHandler.ErrorLogFile);
			// LastIndexOf takes the newest entry, since retries and earlier runs may have written
			// more.
			var entry = error.Substring(error.LastIndexOf("Exception in test.ctx"));
			foreach (var part in new[] { "OS Version: ", "License: ", "Server Version: 16.0", "Server Edition: Developer Edition", "Server Collation: SQL_Latin1_General_CP1_CI_AS",
				"System.Exception: outer test", "- Data:", "testkey: testvalue", "- Inner exception:", "System.InvalidOperationException: inner test" })
				Assert.Contains(part, entry);

			ExceptionHandler.Warn(new Exception("warn test"), "test.warn", "info test", writeToLogFile: true);
			Assert.Contains("warn test info test", Read(ExceptionHandler.WarnLogFile));
			// The minimal handler writes to crash.log in the form "context | exception".
			ExceptionHandler_Minimal.LogSafely(new Exception("crash test"), "test.crash", alertUser: false);
			Assert.Contains("test.crash | System.Exception: crash test", Read(Path.Combine(Common.LogDir, "crash.log")));
			var telemetry = Read(Path.Combine(Common.LogDir, "telemetry.log"));
			// Telemetry lines are tab-separated: the event type, then its details.
			Assert.Contains("\tError\tInfo=test.ctx: Exception: outer test", telemetry);
			Assert.Contains("\tWarning\tId=test.warn; Message=warn test; Info=info test", telemetry);
		}

		[Fact]
		public void SelectingAServerNodePrecachesItsServerContextAndAvailabilityGroups()
		{
			const string server = "hadrsrv";
			SqlServerStandIn.SampleServer.Create(serverName: server);
			var master = new ServerConnection(new SqlConnection($"Data Source={server};Initial Catalog=master"));
			// Enables HADR on the server and puts SalesDb into the availability group agSales
			// through the cluster tables.
			master.ExecuteNonQuery("UPDATE \"standin.server_properties\" SET value = 1 WHERE name = 'IsHadrEnabled'");
			master.ExecuteNonQuery("INSERT INTO \"sys.availability_groups_cluster\" (group_id, name) VALUES ('g1', 'agSales')");
			master.ExecuteNonQuery("INSERT INTO \"sys.availability_databases_cluster\" (group_id, group_database_id, database_name) VALUES ('g1', 'd1', 'SalesDb')");
			master.ExecuteNonQuery("UPDATE \"sys.databases\" SET group_database_id = 'd1' WHERE name = 'SalesDb'");
			var info = new SqlConnectionInfoWithConnection(server);
			var urn = $"Server[@Name='{server}']";
			// Simulates selecting the server node, with an OeNode whose URN is the server's.
			Ui.Run(() => DatabaseContext.PrecacheQueryResultsOnConnect(new SsmsHost.OeNode(server, server, urn, urn, info), EventArgs.Empty));
			// The node's connection is stored under the server name.
			Assert.Same(info.ServerConnection, DatabaseContext.ServerConnections[server]);
			// The server shows in the cache with its first entry; SalesDb's group is saved last.
			var cache = (System.Collections.Concurrent.ConcurrentDictionary<string, string>)typeof(AvailabilityGroupHelper).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			// Waits up to 300 × 100 ms for that key, which is saved last.
			for (var i = 0; i < 300 && !cache.ContainsKey(server + "|SalesDb"); i++)
				Thread.Sleep(100);
			Assert.True(AvailabilityGroupHelper.IsServerInCacheAtAll(server));
			Assert.Contains(ServerContext.CachedDatabaseContexts, x => x.ServerName == server && x.IsHadrEnabled);
			// From the cache: a query now would fail.
			Assert.Equal("agSales", AvailabilityGroupHelper.GetAvailabilityGroupName(server, "SalesDb", true, _ => throw new InvalidOperationException("queried")));
		}
	}
}
