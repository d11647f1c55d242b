/*
 * Drives the add-in's Subversion lock, custom commands, Git branch switching and deploy end to end
 * by clicking its context-menu entries on Object Explorer nodes of a host window. Most tests build
 * a Session, which recreates the commandsrv sample server, loads a database context and saves a
 * connection to a repository made by Fixtures, then deletes that connection on dispose. Click
 * attaches a new add-in menu to the matching node, performs the sub-entry and hands over to
 * Finished, which polls open forms until the named progress window can be closed. Dialog answers
 * are registered before a click and disposed after it; results are checked through the svn and git
 * tools or files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SsmsHost;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.MenuItems;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using WelraVex.VCS;
using Xunit;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Tests
{
	/// <summary>
	/// Subversion lock, custom commands, switch/create Git branch and deploy, each clicked in the add-in's
	/// menu on an Object Explorer node of the SSMS stand-in host (server commandsrv, Express so commits need no licence).
	/// They run apart from other classes: their modal dialogs would nest with other tests' on the one UI thread, and
	/// nested modal loops can only end innermost first.
	/// </summary>
	[Collection(nameof(LockCommandsBranchTests))]
	public class LockCommandsBranchTests
	{
		/// <summary>
		/// Binds the collection name used by the class attribute to a definition that turns off
		/// parallel runs for it.
		/// </summary>
		[CollectionDefinition(nameof(LockCommandsBranchTests), DisableParallelization = true)]
		public class RunsAlone { }

		private const string ServerName = "commandsrv";

		/// <summary>The host window on a fresh commandsrv, a database and its connection (removed on Dispose).</summary>
		private sealed class Session : IDisposable
		{
			public readonly MainWindow Host;
			public readonly DatabaseContext Db;
			public readonly ConnectionInfo Connection;

			public Session(string database, VCS_Type type, string url, string rootDirectory = null, bool? includeNames = null, List<ConnectionInfo.CustomCommand> commands = null)
			{
				// Each session recreates the server, so objects changed by an earlier test (such
				// as the deploy test's altered module) don't leak into the next one.
				SqlServerStandIn.SampleServer.Create(serverName: ServerName, edition: "Express Edition (64-bit)");
				Host = new MainWindow(new[] { ServerName });
				// Fixtures.Db builds the context from a URN and an integrated-security connection
				// string for commandsrv; if the default sample server wasn't made yet, it makes
				// that one first.
				Db = Fixtures.Db(database, ServerName);
				// includeNames drives both the server-name and the database-name path options
				// together, so one theory flag switches the whole WelraVex/commandsrv/database
				// prefix on or off.
				Connection = ConnectionInfo.Add(Db, url, type, ConnectionInfo.Protocol_Type.HTTPS, rootDirectory: rootDirectory,
					includeServerNameInPath: includeNames, includeDatabaseNameInPath: includeNames, customCommands: commands);
			}

			/// <summary>Clicks the add-in's WelraVex sub-entry <paramref name="text"/> on the node shown as <paramref name="node"/>,
			/// answering dialogs with <paramref name="answers"/>, and returns the lines of the progress window <paramref name="title"/>.</summary>
			public async Task<string[]> Click(string node, string text, string title, params IDisposable[] answers)
			{
				// The answer handles are disposed in finally, so they are released even when the
				// node, the menu entry or the progress window isn't found.
				try
				{
					var menu = new WelraVexContextMenu();
					// The node is matched on its text and on the session database's URN segment,
					// so an object of the same name under another database of the server is not
					// picked.
					All(Ui.Controls<TreeView>(Host).First().Nodes).First(n => n.Text == node && n.NavigationContext.Contains($"Database[@Name='{Db.DatabaseName}']")).Menu.AddChild(menu);
					((IWinformsMenuHandler)menu).GetMenuItems().OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text == text).PerformClick();
					return await Finished(title);
				}
				finally
				{
					foreach (var answer in answers)
						answer.Dispose();
				}
			}

			/// <summary>
			/// Flattens the tree depth-first: each node comes before all of its descendants, so the
			/// search in Click reaches nodes at any depth.
			/// </summary>
			private static IEnumerable<OeNode> All(TreeNodeCollection nodes) => nodes.Cast<OeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

			/// <summary>
			/// The saved connection file is named by the Base64 form of the server and database
			/// names joined with no separator, e.g. commandsrv plus SalesDb.
			/// </summary>
			public string SavedConnection => File.ReadAllText(Path.Combine(Common.ConnectionsDir, Common.Base64Encode(ServerName + Db.DatabaseName)));

			public void Dispose()
			{
				// Removes the connection saved by the constructor before the host window goes
				// away.
				Connection.Delete();
				Host.Dispose();
			}
		}

		/// <summary>Waits for the progress window titled <paramref name="title"/> to finish, closes it and returns its lines.</summary>
		private static async Task<string[]> Finished(string title)
		{
			// Polls every 100 ms for at most 1200 rounds, giving a progress window about two
			// minutes to finish.
			for (var i = 0; i < 1200; i++, await Task.Delay(100))
			{
				// A window with the right title counts as finished only once it shows a Close
				// button; while it lacks one the loop keeps waiting.
				var form = Application.OpenForms.OfType<CommitProgressForm>().FirstOrDefault(f => f.Text == title && Ui.Controls<Button>(f).Any(b => b.Text == "&Close"));
				if (form == null)
					continue;
				// The lines are read before the window is closed; they are the texts of the first
				// list view's items.
				var lines = Ui.Controls<ListView>(form).First().Items.Cast<ListViewItem>().Select(x => x.Text).ToArray();
				form.Close();
				return lines;
			}
			throw new TimeoutException(title + " did not finish");
		}

		/// <summary>Types <paramref name="text"/> into the next input dialog titled <paramref name="title"/> and presses OK.</summary>
		private static IDisposable Input(string title, string text) =>
			Ui.Answer<Form>(f => { Ui.Controls<TextBox>(f).First().Text = text; Ui.Click(f, "OK"); }, f => f.Text == title);

		private static string LockOf(string fileUrl)
		{
			var xml = System.Xml.Linq.XDocument.Parse(Fixtures.Run("svn", $"list --xml \"{fileUrl}\""));
			// No lock element gives null; a lock is rendered as "owner: comment", which is why the
			// tests check only the comment end for the local user.
			return xml.Descendants("lock").Select(l => l.Element("owner").Value + ": " + l.Element("comment").Value).SingleOrDefault();
		}

		[Fact]
		public void LockTogglesTheObjectsLockAndStealsAnotherUsersOnlyWhenAgreed() => Ui.Run(async () =>
		{
			var trunk = Fixtures.NewSvnRepository();
			var seed = TestEnvironment.NewFolder("svnseed");
			Directory.CreateDirectory(Path.Combine(seed, "commandsrv", "SalesDb", "dbo", "StoredProcedure"));
			// The file sits under server, database, schema and object type folders, the same path
			// the Session connection resolves for dbo.GetCustomer.
			File.WriteAllText(Path.Combine(seed, "commandsrv", "SalesDb", "dbo", "StoredProcedure", "GetCustomer.sql"), "CREATE PROCEDURE dbo.GetCustomer AS SELECT 1\n");
			Fixtures.Run("svn", $"import -q -m seed \"{seed}\" \"{trunk}WelraVex\"");
			var file = trunk + "WelraVex/commandsrv/SalesDb/dbo/StoredProcedure/GetCustomer.sql";
			using var s = new Session("SalesDb", VCS_Type.Subversion, trunk);

			// With no lock present, Lock asks for a comment and takes the lock.
			Assert.Contains("Successfully locked dbo.GetCustomer", await s.Click("dbo.GetCustomer", "&Lock", "Lock Progress", Input("Lock Comment", "editing it")));
			Assert.EndsWith(": editing it", LockOf(file));

			// Clicking Lock again on the user's own lock releases it without a prompt.
			Assert.Contains("Lock successfully released", await s.Click("dbo.GetCustomer", "&Lock", "Lock Progress"));
			Assert.Null(LockOf(file));

			// The other user locks from a separate config directory, so the default svn settings
			// are not touched.
			Fixtures.Run("svn", $"lock -q --username alice --config-dir \"{TestEnvironment.NewFolder("alice")}\" -m \"alice's\" \"{file}\"");
			// Declining to steal aborts and leaves the other user's lock and comment in place.
			Assert.Contains("Lock aborted; already locked by alice", await s.Click("dbo.GetCustomer", "&Lock", "Lock Progress", Ui.AnswerMessageBox("Steal the lock?", "No")));
			Assert.Equal("alice: alice's", LockOf(file));

			// Agreeing to steal is followed by the comment prompt, and the new lock replaces the
			// other user's.
			Assert.Contains("Successfully locked dbo.GetCustomer", await s.Click("dbo.GetCustomer", "&Lock", "Lock Progress", Ui.AnswerMessageBox("Steal the lock?", "Yes"), Input("Lock Comment", "mine now")));
			Assert.DoesNotContain("alice", LockOf(file));
			Assert.EndsWith(": mine now", LockOf(file));

			// Sales.AddOrder has no file in the seeded repository, so locking it is refused.
			Assert.Contains("Object must be present in repository before it can be locked", await s.Click("Sales.AddOrder", "&Lock", "Lock Progress"));
		});

		/// <summary>
		/// With no root and default path options the placeholders carry the
		/// WelraVex/commandsrv/InventoryDb prefix; with an empty root and names excluded, %filepath
		/// is relative to the database folder and %dbpath and %rootdir become ".".
		/// </summary>
		[Theory]
		[InlineData(null, null, "hello world|WelraVex/commandsrv/InventoryDb/dbo/StoredProcedure/ListProducts.sql|WelraVex/commandsrv/InventoryDb|WelraVex")]
		[InlineData("", false, "hello world|dbo/StoredProcedure/ListProducts.sql|.|.")]
		public void CustomCommandRunsInTheFolderWithPlaceholdersFilledAndReportsErrorOutput(string root, bool? includeNames, string expected) => Ui.Run(async () =>
		{
			var folder = TestEnvironment.NewFolder("commandfolder");
			using var s = new Session("InventoryDb", VCS_Type.Folder, folder, root, includeNames, new List<ConnectionInfo.CustomCommand>
			{
				new("&Record", "echo \"%message|%filepath|%dbpath|%rootdir\" > out.txt", true),
				new("&Broken", "echo fine; ls /no-such-commandsrv-path", true),
			});

			Assert.Contains("Command finished", await s.Click("dbo.ListProducts", "&Record", "Record Progress", Input("Enter value", "hello world")));
			// out.txt is found in the connection folder, which shows the command ran there; Trim
			// drops echo's trailing newline.
			Assert.Equal(expected, File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());

			var lines = await s.Click("dbo.ListProducts", "&Broken", "Broken Progress");
			// The failing ls writes to error output; a line naming the missing path must reach the
			// progress window.
			Assert.Contains(lines, x => x.Contains("/no-such-commandsrv-path") && x.Contains("No such file"));
			// The earlier echo succeeding does not hide the failure: the final line still reports
			// errors.
			Assert.Equal("Command finished with errors.", lines.Last());
		});

		[Fact]
		public void CustomCommandThatCommitsItsOutputCommitsTheListedObjectsOnly() => Ui.Run(async () =>
		{
			var folder = TestEnvironment.NewFolder("commandfolder");
			using var s = new Session("InventoryDb", VCS_Type.Folder, folder, commands: new List<ConnectionInfo.CustomCommand>
			{
				new("&Commit listed", "echo dbo/StoredProcedure/ListProducts.sql; echo no/such/object.sql", true, true),
				new("&Commit this", "echo %filepath", true, true),
			});

			var lines = await s.Click("dbo.ListProducts", "&Commit listed", "Commit listed Progress",
				Ui.Answer<CommitMessageForm>(f => { Ui.Controls<TextBox>(f).First().Text = "listed"; Ui.Click(f, "OK"); }));
			// Each output line is matched to an object file; a line with no matching object is
			// reported and skipped.
			Assert.Contains("No match found for no/such/object.sql", lines);
			Assert.Equal("Command finished", lines.Last());
			// Paths are made relative by cutting the folder prefix, so only the listed procedure
			// was committed.
			var saved = Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories).Select(x => x.Substring(folder.Length)).ToList();
			Assert.Equal(new[] { "/WelraVex/commandsrv/InventoryDb/dbo/StoredProcedure/ListProducts.sql" }, saved);

			// %filepath names the clicked object's file, though the whole database was loaded to match the output.
			Assert.Equal("Command finished", (await s.Click("dbo.PriceList", "&Commit this", "Commit this Progress",
				Ui.Answer<CommitMessageForm>(f => { Ui.Controls<TextBox>(f).First().Text = "this"; Ui.Click(f, "OK"); }))).Last());
			saved = Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories).Select(x => x.Substring(folder.Length)).ToList();
			// The second command commits only the clicked view, adding exactly one file.
			Assert.Equal(2, saved.Count);
			Assert.Contains("/WelraVex/commandsrv/InventoryDb/dbo/View/PriceList.sql", saved);
		});

		/// <summary>
		/// "%dbpath %db" checks longest-first replacement: replacing %db first would turn %dbpath
		/// into "Dpath", not "P".
		/// </summary>
		[Theory]
		[InlineData("echo %dbpath %db", null, "P D")]
		[InlineData("echo %message!", "typed", "typed!")]
		[InlineData("echo no prompt", null, "no prompt")]
		[InlineData("echo %message", "", null)]
		public void PlaceholdersLongestFirstPromptOnlyWhenUsedAndCancelRunsNothing(string command, string typed, string output) => Ui.Run(async () =>
		{
			var asked = 0;
			// %message has an empty value and a prompt text, so it is asked for only when a
			// command uses it.
			var variables = new List<CommandExecute.Variable> { new("%db", "D"), new("%dbpath", "P"), new("%message", "", "Please enter a message:") };
			// The handler counts prompts and presses Cancel when the typed value is empty, which
			// is the case that must run nothing.
			using (Ui.Answer<Form>(f => { asked++; Ui.Controls<TextBox>(f).First().Text = typed; Ui.Click(f, typed == "" ? "Cancel" : "OK"); }, f => f.Text == "Enter value"))
			{
				var result = await CommandExecute.RunCommandAsync(TestEnvironment.Root, command, variables, autoClose: true, readOutput: true);
				// A cancelled run yields no output, so the expected null matches through the
				// null-conditional access.
				Assert.Equal(output, result.Output?.SingleOrDefault());
				Assert.Equal(output != null, result.Success);
			}
			// Even the cancelled case prompts exactly once, since its command contains %message.
			Assert.Equal(command.Contains("%message") ? 1 : 0, asked);
		});

		/// <summary>Answers the branch dialog: picks <paramref name="branch"/>, or a new branch named <paramref name="newName"/>
		/// from <paramref name="branch"/>; <paramref name="seen"/> gets the dialog's text while an existing name (in
		/// other case) is typed as the new name, and whether Create was then enabled.</summary>
		internal static IDisposable AnswerSwitch(string branch, string newName = null, List<string> seen = null) => Ui.Answer<SwitchBranchForm>(f =>
		{
			ComboBox Combo(string name) => Ui.Controls<ComboBox>(f).First(c => c.Name == name);
			// Creating a branch is chosen through the special new-branch entry, not through a
			// branch name.
			var picked = newName == null ? branch : HistoryFormModel.NEW_BRANCH_VALUE;
			Combo("cmbBranch").SelectedItem = Combo("cmbBranch").Items.Cast<SwitchBranchFormModel.BranchEntry>().First(x => x.Value == picked);
			if (newName != null)
			{
				Combo("cmbBase").SelectedItem = Combo("cmbBase").Items.Cast<SwitchBranchFormModel.BranchEntry>().First(x => x.Value == branch);
				var name = Ui.Controls<TextBox>(f).First(c => c.Name == "txtNewName");
				// The existing name in upper case is typed first to record how the dialog treats a
				// case-only duplicate before the real name is entered.
				name.Text = branch.ToUpperInvariant();
				seen?.Add(Ui.AllText(f) + "\nCreate enabled: " + Ui.Controls<Button>(f).First(b => b.Name == "btnOK").Enabled);
				name.Text = newName;
			}
			Ui.Click(f, newName == null ? "Switch" : "Create");
		});

		[Fact]
		public void SwitchBranchSwitchesOrCreatesAndPushesAndTheMissingBranchTroubleshooterOpensIt() => Ui.Run(async () =>
		{
			var remote = Fixtures.NewGitRemote("main");
			// develop is created straight in the bare repository, so it exists only on the remote
			// before the first switch.
			Fixtures.Run("git", $"--git-dir=\"{remote}\" branch develop main");
			using var s = new Session("SalesDb", VCS_Type.Git, remote);

			Assert.Equal("Now on branch develop", (await s.Click("SalesDb", "&Switch/Create Branch", "Switch/Create Branch", AnswerSwitch("develop"))).Last());
			// The switch is persisted in the saved connection file as its Branch element.
			Assert.Contains("<Branch>develop</Branch>", s.SavedConnection);

			var seen = new List<string>();
			Assert.Equal("Now on branch feature/search", (await s.Click("SalesDb", "&Switch/Create Branch", "Switch/Create Branch", AnswerSwitch("develop", "feature/search", seen))).Last());
			// Typing DEVELOP was flagged as an existing branch and Create was disabled, so the
			// comparison ignores case.
			Assert.Contains("A branch named DEVELOP already exists", seen.Single());
			Assert.EndsWith("Create enabled: False", seen.Single());
			Assert.Contains("<Branch>feature/search</Branch>", s.SavedConnection);
			// ls-remote shows the created branch was pushed.
			Assert.Contains("refs/heads/feature/search", Fixtures.Run("git", $"ls-remote \"{remote}\""));

			// The branch disappears from the remote; a new checkout of the connection fails with the missing branch.
			Fixtures.Run("git", $"--git-dir=\"{remote}\" branch -D feature/search");
			// Deleting the checkout makes the next Open start from the remote, where the branch is
			// now gone.
			s.Connection.DeleteCheckoutDirectory();
			var progress = new Progress<CommitProgressForm.ProgressLog>();
			var missing = await Assert.ThrowsAsync<LibGit2SharpRepo.BranchNotFoundException>(() => LibGit2SharpRepo.Open(s.Connection, progress, CancellationToken.None));
			// The troubleshooter receives the caught exception in a VCS error state and offers
			// options for it.
			var resolution = await new GitBranchMissingTroubleshooter().Execute(new State(ErrorContext.VCS, null, missing), CancellationToken.None);
			var pick = resolution.Options.Single(o => o.Title == "Pick or create a different branch");
			using (AnswerSwitch("main"))
			{
				// The operation is started without awaiting: it opens the branch dialog and
				// progress window, which must be answered and closed through Finished before its
				// task can complete with Retry.
				var retry = pick.Operation();
				Assert.Equal("Now on branch main", (await Finished("Switch/Create Branch")).Last());
				Assert.Equal(DialogResult.Retry, await retry);
			}
			Assert.Contains("<Branch>main</Branch>", s.SavedConnection);
		});

		/// <summary>
		/// A null error means the name is accepted, e.g. "a@b" passes while "@" alone and "a@{b"
		/// are refused.
		/// </summary>
		[Theory]
		[InlineData("feature/x", true)]
		[InlineData("a@b", true)]
		[InlineData("x.y", true)]
		[InlineData("", false)]
		[InlineData("@", false)]
		[InlineData("HEAD", false)]
		[InlineData("-x", false)]
		[InlineData("x/", false)]
		[InlineData("a//b", false)]
		[InlineData("a..b", false)]
		[InlineData("x.", false)]
		[InlineData("a@{b", false)]
		[InlineData("a b", false)]
		[InlineData("x~1", false)]
		[InlineData("a:b", false)]
		[InlineData("a\\b", false)]
		[InlineData("a/.b", false)]
		[InlineData("a.lock/b", false)]
		public void NewBranchNamesFollowGitsRules(string name, bool valid) =>
			Assert.Equal(valid, new SwitchBranchFormModel(new ConnectionInfo("file:///nowhere", VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS)).GetNewBranchNameError(name) == null);

		[Fact]
		public void DeployFromAFolderOfCommittedScriptsPutsAChangedProcedureBack() => Ui.Run(async () =>
		{
			var folder = TestEnvironment.NewFolder("deploy");
			using var s = new Session("SalesDb", VCS_Type.Folder, folder);
			// The sample's assembly holds no real assembly, which the schema model refuses.
			s.Db.ExecuteSqlAgainstServer("DELETE FROM sys.assemblies WHERE name = N'SalesHelpers'", true);
			// Commits every object of the database to the folder so that it holds the scripts the
			// deploy later compares against.
			using (Ui.Answer<CommitMessageForm>(f => { Ui.Controls<TextBox>(f).First().Text = "all"; Ui.Click(f, "OK"); }))
				await VersionControlSystem.Load(s.Db).CommitAsync(await DBObject.LoadAsync(Framework.ObjectContextMenuGroup.Database, s.Db.ConnectionString, s.Db), CommitContext_Type.Database);
			// Changes one module's stored definition on the server by dropping ", Phone", so the
			// database differs from the committed scripts.
			s.Db.ExecuteSqlAgainstServer("UPDATE sys.sql_modules SET definition = REPLACE(definition, N'Email, Phone', N'Email') WHERE object_id = 1004", true);

			// The deploy dialog is answered by choosing the folder source, pointing it at the
			// committed folder and pressing Generate.
			var lines = await s.Click("SalesDb", "&Deploy Changes (experimental)", "Deploy Progress - SalesDb", Ui.Answer<DeployForm>(f =>
			{
				Ui.Controls<RadioButton>(f).First(r => r.Name == "rdoFolder").Checked = true;
				Ui.Controls<TextBox>(f).First(t => t.Name == "txtFolder").Text = folder;
				Ui.Click(f, "Generate");
			}));
			Assert.Equal("Deployment script generated", lines.Last());
			var documents = Ui.Controls<TabControl>(s.Host).First();
			// The generated script opens as a document tab, possibly after the progress window
			// finishes, so this waits up to 50 rounds of 100 ms.
			for (var i = 0; i < 50 && documents.TabPages.Count == 0; i++)
				await Task.Delay(100);
			var script = Ui.Controls<TextBox>(documents.TabPages[0]).First().Text;
			// The script alters GetCustomer back to its committed text, which still contains
			// "Email, Phone".
			Assert.Contains("ALTER PROCEDURE [dbo].[GetCustomer]", script);
			Assert.Contains("Email, Phone", script);
		});
	}
}
