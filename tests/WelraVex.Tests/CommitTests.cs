/*
 * Runs commits end to end from the Object Explorer commit path against sample SQL Server instances
 * and Git, Subversion or folder repositories, then checks what reached the repository. Each test
 * makes a server of its own with NewServer and attaches a connection with Connect. It then runs
 * CommitWholeDatabase inside Ui.Run while a Ui.Answer handler fills in the CommitMessageForm that
 * the commit opens. ReadRepository reads files and the last message back, so they can be compared
 * with the rows the dialog offered. Connections are kept in _connections and deleted by Dispose
 * after each test.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.MenuItems;
using WelraVex.VCS;
using Xunit;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Tests
{
	/// <summary>Commit from the Object Explorer : each VCS type's commit pipeline, its message dialog and licence gate.
	/// Run apart from other classes: their commits answer any commit dialog, and some give the billing stand-in a trial.</summary>
	[CollectionDefinition(nameof(CommitTests), DisableParallelization = true)]
	[Collection(nameof(CommitTests))]
	public class CommitTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this list holds only the current test's
		/// connections, and Dispose deletes each of them after that test.
		/// </summary>
		private readonly List<ConnectionInfo> _connections = new();

		public void Dispose() => _connections.ForEach(x => x.Delete());

		/// <summary>A sample server of this class's own (commits change its objects); Express unless told otherwise, so the
		/// licence rule lets commits through without a trial.</summary>
		private static DatabaseContext NewServer(string name, string edition = "Express Edition (64-bit)")
		{
			// The server name must differ between tests because commits change the server's
			// objects; the edition given here is what the licence rule later looks at.
			SqlServerStandIn.SampleServer.Create(serverName: name, edition: edition);
			DatabaseContext db = null;
			Ui.Run(() => db = Fixtures.Db("SalesDb", name));
			return db;
		}

		private void Connect(DatabaseContext db, VCS_Type type, string url, string afterSave = null)
		{
			ConnectionInfo conn = null;
			// afterSave is passed through unchanged; the Folder case uses it to write saved.txt,
			// which ReadRepository reads back as the commit message.
			Ui.Run(() => conn = ConnectionInfo.Add(db, url, type, ConnectionInfo.Protocol_Type.HTTPS, afterSave));
			// A manual author is set so that Git commits carry a known author name, which the Git
			// cases check as the part before '|' in the last log line.
			conn.Author = new Author { Name = "Hana Seven", Email = "hana.seven@example.invalid", Source = Author.AuthorSource_Type.Manual };
			_connections.Add(conn);
		}

		/// <summary>
		/// Runs raw SQL against the named server's SalesDb to change objects between two commits
		/// without going through the add-in.
		/// </summary>
		private static void Sql(string server, string sql) =>
			new ServerConnection(new SqlConnection($"Data Source={server};Initial Catalog=SalesDb")).ExecuteNonQuery(sql);

		/// <summary>Commits the whole database as Commit Entire Database does, answering the message dialog of this connection
		/// (checks every row, types the message, OK). Returns the rows offered: "object|type|operation".</summary>
		private static List<string> Commit(DatabaseContext db, string url, string message)
		{
			var rows = new List<string>();
			// The handler fires only for a CommitMessageForm whose title contains this url, so
			// dialogs of other connections are not answered here, and it applies only inside this
			// using block.
			using (Ui.Answer<CommitMessageForm>(f =>
			{
				var list = Ui.Controls<ListView>(f).First();
				// Each row becomes its sub-item texts joined by '|', for example
				// "dbo.GetCustomer|StoredProcedure|Modify", which is the format the theory asserts
				// against.
				rows.AddRange(list.Items.Cast<ListViewItem>().Select(x => string.Join("|", x.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
				// Every row is checked, so nothing the dialog offers is left out of this commit.
				foreach (ListViewItem item in list.Items)
					item.Checked = true;
				Ui.Controls<TextBox>(f).First().Text = message;
				Ui.Click(f, "OK");
			}, f => f.Text.Contains(url)))
				Ui.Run(() => CommitWholeDatabase(db));
			return rows;
		}

		/// <summary>Commits every object of the database, as its menu's commit does; gives how the commit ended.</summary>
		private static async System.Threading.Tasks.Task<CommitProgressForm.MessageType?> CommitWholeDatabase(DatabaseContext db)
		{
			var objects = await DBObject.LoadAsync(Framework.ObjectContextMenuGroup.Database, db.ConnectionString, db);
			// FinalLogType is read before the using disposes vcs.
			using var vcs = VersionControlSystem.Load(db, false);
			await vcs.CommitAsync(objects, CommitContext_Type.Database);
			return vcs.FinalLogType;
		}

		/// <summary>The repository's .sql files (path relative to the database folder, with forward slashes) and its last commit's "author|message".</summary>
		private static (Dictionary<string, string> Files, string Last) ReadRepository(VCS_Type type, string url)
		{
			// For the Folder type the url is itself the folder that holds the scripts, so dir
			// starts as url and only Git and Subversion replace it with a fresh copy.
			string dir = url, last;
			switch (type)
			{
				case VCS_Type.Git:
					dir = TestEnvironment.NewFolder("clone");
					Fixtures.Run("git", $"clone -q \"{url}\" \"{dir}\"");
					// The %an|%s format gives the author name and the subject line joined by '|',
					// the same shape as the expected "author|first".
					last = Fixtures.Run("git", "log -1 --format=%an|%s", dir).Trim();
					break;
				case VCS_Type.Subversion:
					dir = TestEnvironment.NewFolder("export");
					Fixtures.Run("svn", $"export -q --force \"{url}\" \"{dir}\"");
					// After trimming, the lines made of dashes, the header line that starts with
					// the revision, and the blank lines are dropped; the first line left is the
					// message. The author part stays empty, which matches the "|first" the theory
					// expects.
					last = "|" + Fixtures.Run("svn", $"log -l 1 \"{url}\"").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("---") && !x.StartsWith("r")).First();
					break;
				default:
					// The folder's afterSave command wrote the commit message into saved.txt.
					last = "|" + File.ReadAllText(Path.Combine(dir, "saved.txt")).Trim();
					break;
			}
			// The +9 skips the separator, the seven letters of SalesDb and the second separator,
			// so .../SalesDb/dbo/View/x.sql becomes the key dbo/View/x.sql.
			var files = Directory.GetFiles(dir, "*.sql", SearchOption.AllDirectories)
				.ToDictionary(x => x.Substring(x.IndexOf(Path.DirectorySeparatorChar + "SalesDb" + Path.DirectorySeparatorChar) + 9).Replace('\\', '/'), File.ReadAllText);
			return (files, last);
		}

		[Theory]
		[InlineData(VCS_Type.Git)]
		[InlineData(VCS_Type.Subversion)]
		[InlineData(VCS_Type.Folder)]
		public void CommitOfTheDatabaseLandsInTheRepository(VCS_Type type)
		{
			// Each VCS type gets its own server, for example commitgit, so the theory cases don't
			// change each other's objects.
			var server = "commit" + type.ToString().ToLowerInvariant();
			var db = NewServer(server);
			var url = type switch
			{
				VCS_Type.Git => Fixtures.NewGitRemote(),
				VCS_Type.Subversion => Fixtures.NewSvnRepository(),
				_ => TestEnvironment.NewFolder("folder") + Path.DirectorySeparatorChar,
			};
			Connect(db, type, url, type == VCS_Type.Folder ? "echo %message> saved.txt" : null);

			// On an empty repository every object is offered as an Add, and each one becomes one
			// .sql file.
			var first = Commit(db, url, "first");
			Assert.All(first, x => Assert.EndsWith("|Add", x));
			var (files, last) = ReadRepository(type, url);
			Assert.Equal(first.Count, files.Count);
			// Only Git records the connection's author name; the Subversion and Folder results
			// have an empty author part.
			Assert.Equal(type == VCS_Type.Git ? "Hana Seven|first" : "|first", last);

			// Two module definitions are changed and OrderTotal is deleted directly in the
			// server's catalog, so the next commit should see two modified objects and one deleted
			// object.
			Sql(server, "UPDATE sys.sql_modules SET definition = N'CREATE PROCEDURE dbo.GetCustomer AS SELECT 2' WHERE object_id = (SELECT object_id FROM sys.objects WHERE name = N'GetCustomer')");
			Sql(server, "UPDATE sys.sql_modules SET definition = N'CREATE VIEW dbo.vCustomerOrders AS SELECT 3 AS Three' WHERE object_id = (SELECT object_id FROM sys.objects WHERE name = N'vCustomerOrders')");
			Sql(server, "DELETE FROM sys.objects WHERE name = N'OrderTotal'");

			var second = Commit(db, url, "second");
			// The rows are sorted before the comparison, so only the set of offered rows is
			// checked, not the dialog's order; unchanged objects must not be offered at all.
			Assert.Equal(new[] { "dbo.GetCustomer|StoredProcedure|Modify", "dbo.OrderTotal|ScalarFunction|Delete", "dbo.vCustomerOrders|View|Modify" }, second.OrderBy(x => x));
			var (after, lastAfter) = ReadRepository(type, url);
			Assert.Equal(type == VCS_Type.Git ? "Hana Seven|second" : "|second", lastAfter);
			// The deleted function's script is removed from the repository, which leaves one file
			// fewer.
			Assert.Equal(files.Count - 1, after.Count);
			Assert.DoesNotContain(after.Keys, x => x.Contains("OrderTotal"));
			Assert.Contains("SELECT 2", after.Single(x => x.Key.Contains("GetCustomer")).Value);
			Assert.Contains("SELECT 3 AS Three", after.Single(x => x.Key.Contains("vCustomerOrders")).Value);
		}

		[Fact]
		public void CommitOfTheInstanceCommitsEachConnectedDatabaseAndSumsUp()
		{
			const string server = "commitinstance";
			var db = NewServer(server);
			var folder = TestEnvironment.NewFolder("folder") + Path.DirectorySeparatorChar;
			// SalesDb goes to a folder and InventoryDb on the same server goes to Subversion, so
			// the instance commit covers two databases with two different VCS types.
			Connect(db, VCS_Type.Folder, folder);
			DatabaseContext inventory = null;
			Ui.Run(() => inventory = Fixtures.Db("InventoryDb", server));
			var svn = Fixtures.NewSvnRepository();
			Connect(inventory, VCS_Type.Subversion, svn);
			var offered = new List<string>();
			string[] summary = null;
			// Each database's commit opens its own message dialog, told apart by the url in its
			// title; both are answered with the message "instance" and the first column of every
			// offered row is recorded.
			IDisposable AnswerCommit(string url) => Ui.Answer<CommitMessageForm>(f =>
			{
				offered.AddRange(Ui.Controls<ListView>(f).First().Items.Cast<ListViewItem>().Select(x => x.Text));
				Ui.Controls<TextBox>(f).First().Text = "instance";
				Ui.Click(f, "OK");
			}, f => f.Text.Contains(url));
			// The instance commit first shows a message box about scanning every database, and
			// this answers it with OK.
			using (Ui.AnswerMessageBox("Scanning every database", "OK"))
			using (AnswerCommit(folder))
			using (AnswerCommit(svn))
				Ui.Run(async () =>
				{
					// A host main window listing the server provides a tree of Object Explorer
					// nodes to attach the commit menu item to.
					using var host = new SsmsHost.MainWindow(new[] { server });
					var node = Nodes(Ui.Controls<TreeView>(host).First().Nodes).First(n => n.Text == server);
					var menu = new CommitServerMenuItem();
					node.Menu.AddChild(menu);
					((IWinformsMenuHandler)menu).GetMenuItems().OfType<ToolStripMenuItem>().Single().PerformClick();
					// Polls every 100 ms for at most 600 rounds, about 60 s, until a progress form
					// titled Full Server Instance Commit shows a &Close button; that form's
					// ListView rows become the summary.
					for (var i = 0; i < 600 && summary == null; i++, await System.Threading.Tasks.Task.Delay(100))
						if (Application.OpenForms.OfType<CommitProgressForm>().FirstOrDefault(f => f.Text.StartsWith("Full Server Instance Commit") && Ui.Controls<Button>(f).Any(b => b.Text == "&Close")) is { } done)
							summary = Ui.Controls<ListView>(done).First().Items.Cast<ListViewItem>().Select(x => x.Text).ToArray();
					// All progress forms are closed so that none stays open after the test.
					foreach (var form in Application.OpenForms.OfType<CommitProgressForm>().ToList())
						form.Close();
				}, 180);
			Assert.Contains("dbo.GetCustomer", offered);
			Assert.Contains("dbo.ListProducts", offered);
			// The last three summary lines are one line per database, InventoryDb first, followed
			// by the overall result.
			Assert.Equal(new[] { "InventoryDb finished successfully", "SalesDb finished successfully", "All databases report complete" }, summary.Skip(summary.Length - 3));
			Assert.Contains("instance", Fixtures.Run("svn", $"log -l 1 \"{svn}\""));
			Assert.NotEmpty(Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories));
		}

		/// <summary>
		/// Flattens the tree depth-first, each node before its children, so a node at any depth can
		/// be found by its text.
		/// </summary>
		private static IEnumerable<SsmsHost.OeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<SsmsHost.OeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

		[Fact]
		public void LicenceGateStopsTheCommitOnANonExpressServerWithoutATrial()
		{
			// A non-Express edition makes the licence rule apply to this server.
			var db = NewServer("commitlicence", SqlServerStandIn.SampleServer.DefaultEdition);
			var remote = Fixtures.NewGitRemote();
			Connect(db, VCS_Type.Git, remote);
			var prompts = new List<string>();
			var dialogStayedOpen = false;
			CommitProgressForm.MessageType? result = null;
			// The licence prompt is answered only when its owner is this connection's commit
			// dialog; the titles are collected to check that the prompt appeared exactly once.
			using (Ui.Answer<TrialPromptForm>(f => { prompts.Add(f.Text); Ui.Click(f, "OK"); }, f => f.Owner is CommitMessageForm c && c.Text.Contains(remote)))
			using (Ui.Answer<CommitMessageForm>(f =>
			{
				// Pressing OK should raise the prompt and leave the dialog visible and not closed
				// with OK; Cancel then ends the commit.
				Ui.Click(f, "OK");
				dialogStayedOpen = f.Visible && f.DialogResult != DialogResult.OK;
				Ui.Click(f, "Cancel");
			}, f => f.Text.Contains(remote)))
				Ui.Run(async () => result = await CommitWholeDatabase(db));
			Assert.Equal(new[] { "WelraVex License Required" }, prompts);
			Assert.True(dialogStayedOpen);
			// Cancelled quietly (an error dialog would have kept the body from finishing), and nothing reached the remote.
			Assert.Equal(CommitProgressForm.MessageType.Cancel, result);
			// The remote must still hold only its initial commit, so its log is just "init".
			Assert.Equal("init", Fixtures.Run("git", "log --format=%s", remote).Trim());
		}

		[Fact]
		public void StartAnotherCommitOffersTheFilesLeftInASecondDialog()
		{
			var db = NewServer("commitanother");
			var remote = Fixtures.NewGitRemote();
			Connect(db, VCS_Type.Git, remote);
			var offered = new List<string[]>();
			// Starts as true so the assertion fails if the second dialog never runs.
			var doneBeforeSecond = true;
			CommitProgressForm.MessageType? result = null;
			using (Ui.Answer<CommitMessageForm>(f =>
			{
				var list = Ui.Controls<ListView>(f).First();
				offered.Add(list.Items.Cast<ListViewItem>().Select(x => x.Text).ToArray());
				// In the first dialog every row except dbo.GetCustomer is checked and Start
				// another commit is ticked; in the second dialog every row is checked.
				var first = offered.Count == 1;
				foreach (ListViewItem item in list.Items)
					item.Checked = !first || item.Text != "dbo.GetCustomer";
				if (first)
					Ui.Controls<CheckBox>(f).Single(c => c.Text.Contains("Start another commit")).Checked = true;
				else
					doneBeforeSecond = Application.OpenForms.OfType<CommitProgressForm>().Any(p => p.Text.Contains(remote) && Ui.Controls<Button>(p).Any(b => b.Text == "&Close"));
				Ui.Controls<TextBox>(f).First().Text = first ? "first" : "second";
				Ui.Click(f, "OK");
			}, f => f.Text.Contains(remote)))
				Ui.Run(async () => result = await CommitWholeDatabase(db));
			Assert.Equal(2, offered.Count);
			// The second dialog offers only the object that was left unchecked in the first.
			Assert.Equal(new[] { "dbo.GetCustomer" }, offered[1]);
			Assert.False(doneBeforeSecond);
			Assert.Equal(CommitProgressForm.MessageType.Complete, result);
			// The log is newest first: second, first, then the remote's initial commit; carriage
			// returns are removed so the text compares the same on every platform.
			Assert.Equal("second\nfirst\ninit", Fixtures.Run("git", "log --format=%s", remote).Trim().Replace("\r", ""));
			// HEAD, the second commit, changed exactly one file, the GetCustomer script, and
			// HEAD~1 did not touch that file.
			Assert.Contains("GetCustomer", Assert.Single(Fixtures.Run("git", "show --name-only --format= HEAD", remote).Trim().Split('\n')));
			Assert.DoesNotContain("GetCustomer", Fixtures.Run("git", "show --name-only --format= HEAD~1", remote));
		}

		[Fact]
		public void OnlyScriptsThatReallyChangedAreOffered()
		{
			var db = NewServer("commitunchanged");
			var folder = TestEnvironment.NewFolder("folder") + Path.DirectorySeparatorChar;
			Connect(db, VCS_Type.Folder, folder);
			// The first commit writes every script into the folder, and the next commits compare
			// against these files.
			Commit(db, folder, "first");
			var files = Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories);
			// Saved by another tool: other line endings, no header, batch separators and blank lines; still the same script.
			var procedure = files.Single(x => x.Contains("GetCustomer"));
			// Skip(1) removes the header line; the file then starts with two blank lines, SET
			// ANSI_NULLS ON and GO, and ends with GO and three blank lines.
			File.WriteAllText(procedure, "\n\nSET ANSI_NULLS ON\nGO\n" + string.Join("\n", File.ReadAllLines(procedure).Skip(1)) + "\nGO\n\n\n");
			var view = files.Single(x => x.Contains("vCustomerOrders"));
			// An appended comment line is a real change, so only the view should be offered next.
			File.AppendAllText(view, "-- edited in the folder\r\n");

			// The second commit offers only the view and writes it; the third then finds nothing
			// changed and offers no rows.
			Assert.Equal(new[] { "dbo.vCustomerOrders|View|Modify" }, Commit(db, folder, "second"));
			Assert.Empty(Commit(db, folder, "third"));
		}

		[Theory]
		[InlineData("CREATE PROCEDURE dbo.P\r\nAS SELECT 1\r\n", "CREATE PROCEDURE [dbo].[P]\nAS SELECT 1", true)]
		[InlineData("/****** Object:  StoredProcedure [dbo].[P]    Committed by WelraVex https://www.welravex.com ******/\r\n\r\nCREATE PROCEDURE dbo.P AS SELECT 1", "CREATE PROCEDURE dbo.P AS SELECT 1", true)]
		[InlineData("SET ANSI_NULLS ON\r\nGO\r\nSET QUOTED_IDENTIFIER ON\r\nGO\r\n\r\nCREATE PROCEDURE dbo.P AS SELECT 1\r\n\r\nGO\r\n", "CREATE PROCEDURE dbo.P AS SELECT 1", true)]
		[InlineData("set ansi_nulls on\r\nCREATE PROCEDURE dbo.P AS SELECT 1", "CREATE PROCEDURE dbo.P AS SELECT 1", false)]
		[InlineData("CREATE PROCEDURE dbo.P AS SELECT  1", "CREATE PROCEDURE dbo.P AS SELECT 1", false)]
		[InlineData("-- header\r\nCREATE PROCEDURE dbo.P AS SELECT 1", "CREATE PROCEDURE dbo.P AS SELECT 1", false)]
		public void ComparisonIgnoresOnlyHeaderLineEndingsAndBatchLines(string inRepository, string inDatabase, bool same)
		{
			// Both sides go through PrepScriptForCompare for procedure dbo.P. The cases show that
			// bracketed names, line endings, a header comment, SET lines with GO, and blank lines
			// are ignored, while a lowercase SET without GO, doubled spaces and other comments
			// still make a difference.
			string Prep(string script) => Extensions.ScriptExtensions.PrepScriptForCompare(script, "dbo", "P", Framework.ObjectContextMenuGroup.StoredProcedure);
			Assert.Equal(same, Prep(inRepository) == Prep(inDatabase));
		}
	}
}
