/*
 * Runs the read-back commands end to end: View History, Diff, Undo Changes, Open Latest and Merge
 * Latest. Each test builds a Session, which creates the readbacksrv server, opens the host window
 * and connects SalesDb to a fresh Git, Subversion or folder repository, then commits
 * dbo.GetCustomer through the commit code. Most tests then overwrite the procedure with
 * SetDefinition so the repository and the database differ, click a menu entry on its Object
 * Explorer node, and use Finished to wait until the progress window can be closed. Until polls the
 * UI, and WithSettings puts back the global diff, merge and undo settings a test changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SsmsHost;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.MenuItems;
using WelraVex.Utils;
using WelraVex.VCS;
using Xunit;
using static WelraVex.VCS.VersionControlSystem;
using DiffPlexViewer = DiffPlex.WindowsForms.Controls.DiffViewer;

namespace WelraVex.Tests
{
	/// <summary>
	/// Reading back from the repository: View History, Diff, Undo Changes, Open Latest and Merge Latest, each
	/// clicked on an Object Explorer node of the SSMS stand-in host, against a repository holding commits made through
	/// the commit code. Server readbacksrv is this class's own, an Express one so commits pass the licence rule without a trial.
	/// Not run beside other classes: the host sets the shell's services, and the tests change global diff/merge settings.
	/// </summary>
	[CollectionDefinition(nameof(ReadBackTests), DisableParallelization = true)]
	[Collection(nameof(ReadBackTests))]
	public class ReadBackTests
	{
		/// <summary>
		/// The server name both creates the server and seeds the host window, so every Session sees
		/// the same server; Proc is the node text and the object that every test commits.
		/// </summary>
		private const string ServerName = "readbacksrv", Proc = "dbo.GetCustomer";
		private const string V2 = "CREATE PROCEDURE dbo.GetCustomer AS SELECT 'v2'";

		/// <summary>A fresh readbacksrv, the host window on it (it sets the SSMS services the add-in reads), SalesDb and its connection.</summary>
		private sealed class Session : IDisposable
		{
			public readonly MainWindow Host;
			public readonly DatabaseContext Db;
			public readonly ConnectionInfo Connection;
			public readonly string Url;
			/// <summary>
			/// Field initialisers run before the constructor body, so these are the ServiceCache
			/// values from before MainWindow replaces them; Dispose assigns them back.
			/// </summary>
			private readonly (IServiceProviderWithGuid, IScriptFactory, IExtensibilityModel) _shell = (ServiceCache.ServiceProvider, ServiceCache.ScriptFactory, ServiceCache.ExtensibilityModel);

			public Session(VCS_Type type)
			{
				// An Express edition, so commits pass the licence rule without a trial.
				SqlServerStandIn.SampleServer.Create(serverName: ServerName, edition: "Express Edition (64-bit)");
				Host = new MainWindow(new[] { ServerName });
				Db = Fixtures.Db("SalesDb", ServerName);
				// Git gets a new remote, Subversion a new repository, and any other type (Folder)
				// a new folder; AnswerCommit also uses this URL to recognise this session's commit
				// dialog.
				Url = type switch { VCS_Type.Git => Fixtures.NewGitRemote(), VCS_Type.Subversion => Fixtures.NewSvnRepository(), _ => TestEnvironment.NewFolder("folder") };
				Connection = ConnectionInfo.Add(Db, Url, type, ConnectionInfo.Protocol_Type.HTTPS);
				// A manual author, so Git commits carry this name; the history test expects it in
				// the Author column for Git but the OS user name for Subversion.
				Connection.Author = new Author { Name = "Hana Eight", Email = "hana.eight@example.invalid", Source = Author.AuthorSource_Type.Manual };
			}

			/// <summary>
			/// Searches every node of the first tree view, keeping only nodes whose navigation
			/// context lies under SalesDb so that nodes with the same text elsewhere are skipped;
			/// First throws when no node matches.
			/// </summary>
			public OeNode Node(string text) => All(Ui.Controls<TreeView>(Host).First().Nodes)
				.First(n => n.Text == text && n.NavigationContext.Contains("Database[@Name='SalesDb']"));

			/// <summary>
			/// Flattens the tree in pre-order: each node comes before all of its descendants.
			/// </summary>
			private static IEnumerable<OeNode> All(TreeNodeCollection nodes) => nodes.Cast<OeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

			public DBObject Object(string text)
			{
				var node = Node(text);
				// The object's URN comes from the node and its parent URN from the parent node,
				// which is always an OeNode in this tree.
				return new DBObject(new Urn(node.NavigationContext), Db.ConnectionString, new Urn(((OeNode)node.Parent).NavigationContext), Db);
			}

			/// <summary>Commits the node's object through the commit code, answering its message dialog.</summary>
			public async Task Commit(string text, string message)
			{
				// The answering hook is only active while CommitAsync runs and is removed
				// afterwards, even if the commit throws.
				using (AnswerCommit(message))
					await VersionControlSystem.Load(Db).CommitAsync(new List<DBObject> { Object(text) }, CommitContext_Type.Item);
			}

			/// <summary>
			/// Only a CommitMessageForm whose title contains this session's URL is answered. The
			/// hook fills the first text box with the message and clicks OK.
			/// </summary>
			public IDisposable AnswerCommit(string message) =>
				Ui.Answer<CommitMessageForm>(f => { Ui.Controls<TextBox>(f).First().Text = message; Ui.Click(f, "OK"); }, f => f.Text.Contains(Url));

			/// <summary>Clicks the add-in's menu entry <paramref name="text"/> (or one of its sub-entries) on the node.</summary>
			public void Click(string node, ToolsMenuItemBase menu, string text)
			{
				// The menu is attached to the node before its items are read, so the click acts on
				// that node. The search covers the top-level items and one level of their
				// drop-downs.
				Node(node).Menu.AddChild(menu);
				((IWinformsMenuHandler)menu).GetMenuItems().OfType<ToolStripMenuItem>()
					.SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>())).First(i => i.Text == text).PerformClick();
			}

			/// <summary>The query windows the add-in opened: title and text.</summary>
			public List<(string Title, string Text)> QueryWindows => Ui.Controls<TabControl>(Host).First().TabPages.Cast<TabPage>()
				.Select(p => (p.Text, Ui.Controls<TextBox>(p).First().Text)).ToList();

			public void Sql(string sql) => Db.ExecuteSqlAgainstServer(sql, true);

			/// <summary>
			/// Writes straight into sys.sql_modules for the object named GetCustomer, doubling
			/// single quotes so the text survives inside the N'' literal; for example, 'v2' is sent
			/// as ''v2''.
			/// </summary>
			public void SetDefinition(string definition) =>
				Sql($"UPDATE sys.sql_modules SET definition = N'{definition.Replace("'", "''")}' WHERE object_id = (SELECT object_id FROM sys.objects WHERE name = N'GetCustomer')");

			public void Dispose()
			{
				// Deletes the registered connection, closes the host, and finally restores the
				// shell services that the host had replaced, so the next test starts from the
				// earlier values.
				Connection.Delete();
				Host.Dispose();
				(ServiceCache.ServiceProvider, ServiceCache.ScriptFactory, ServiceCache.ExtensibilityModel) = _shell;
			}
		}

		/// <summary>
		/// Polls every 100 ms, seconds × 10 times (600 tries by default), and returns the first
		/// value that is neither default nor false. A bool therefore waits for true, a reference
		/// for non-null, and an int for non-zero. When no try succeeds it throws TimeoutException
		/// naming the delegate's method.
		/// </summary>
		private static async Task<T> Until<T>(Func<T> get, int seconds = 60)
		{
			// The delay sits in the loop's increment, so the first check runs at once and no delay
			// follows a successful one.
			for (var i = 0; i < seconds * 10; i++, await Task.Delay(100))
				if (get() is T value && !Equals(value, default(T)) && !Equals(value, false))
					return value;
			throw new TimeoutException("Waited in vain for " + get.Method.Name);
		}

		/// <summary>Waits for the operation's progress window to finish, closes it and returns its lines.</summary>
		private static async Task<string[]> Finished(string titleStart, string titlePart = "")
		{
			// A CommitProgressForm counts as finished once it shows its &Close button; titleStart
			// and titlePart pick out the operation and, for example, the repository URL.
			var form = await Until(() => Application.OpenForms.OfType<CommitProgressForm>().FirstOrDefault(f => f.Text.StartsWith(titleStart) && f.Text.Contains(titlePart) && Ui.Controls<Button>(f).Any(b => b.Text == "&Close")));
			var lines = Ui.Controls<ListView>(form).First().Items.Cast<ListViewItem>().Select(x => x.Text).ToArray();
			// Closing the form keeps a later Finished call with the same title from matching it
			// again.
			form.Close();
			return lines;
		}

		/// <summary>
		/// First throws when no control of type T has this name, so a renamed control fails the
		/// test here.
		/// </summary>
		private static T Named<T>(Control root, string name) where T : Control => Ui.Controls<T>(root).First(c => c.Name == name);

		/// <summary>
		/// Gives null for a value that is not a string.
		/// </summary>
		private static string Cell(DataGridView grid, int row, string column) => grid.Rows[row].Cells[column].Value as string;

		/// <summary>A program for the diff/merge settings: a shell script with the given body.</summary>
		private static string Tool(string body)
		{
			// Each call gets its own new folder, so two tools never overwrite each other's script.
			var path = Path.Combine(TestEnvironment.NewFolder("tool"), "tool.sh");
			File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
			// The settings take a program path, so the script must be executable to run.
			Fixtures.Run("chmod", $"+x \"{path}\"");
			return path;
		}

		/// <summary>Runs the body with the global diff/merge/undo settings it changes put back afterwards.</summary>
		private static async Task WithSettings(Func<Settings, Task> body)
		{
			var s = Settings.CurrentSettings;
			// Snapshot of the six settings the tests change; the finally restores them even when
			// an assertion throws inside the body.
			var kept = (s.UseInternalDiffViewer, s.DiffViewerPath, s.DiffViewerArgs, s.MergeToolPath, s.MergeToolArgs, s.UndoQuick);
			try { await body(s); }
			finally { (s.UseInternalDiffViewer, s.DiffViewerPath, s.DiffViewerArgs, s.MergeToolPath, s.MergeToolArgs, s.UndoQuick) = kept; }
		}

		[Theory]
		[InlineData(VCS_Type.Git)]
		[InlineData(VCS_Type.Subversion)]
		public void ViewHistory_ListsRevisions_TheirFiles_ScriptAndDiff_AndPagesOlderOnes(VCS_Type type) => Ui.Run(async () =>
		{
			using var s = new Session(type);
			// Two commits give two revisions; the grid lists the newest first, so "second" is row
			// 0.
			await s.Commit(Proc, "first");
			s.SetDefinition(V2);
			await s.Commit(Proc, "second");

			s.Click(Proc, new HistoryMenuItem(), "View &History");
			var form = await Until(() => Application.OpenForms.OfType<HistoryForm>().FirstOrDefault());
			Assert.Equal("History of Changes", form.Text);
			var grid = Named<DataGridView>(form, "gridHistory");
			await Until(() => grid.RowCount == 2);
			Assert.Equal(new[] { "second", "first" }, new[] { Cell(grid, 0, "Message"), Cell(grid, 1, "Message") });
			// Git takes the author from the connection; Subversion records the OS user.
			Assert.Equal(type == VCS_Type.Git ? "Hana Eight" : Environment.UserName, Cell(grid, 0, "Author"));
			// The date is shown as yyyy-MM-dd HH:mm:ss, with no time zone.
			Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Cell(grid, 0, "Date"));

			grid.ClearSelection();
			// Selecting the newest revision loads its files into gridFiles; selecting the file
			// then loads the Script and Diff tabs.
			grid.Rows[0].Selected = true;
			var files = Named<DataGridView>(form, "gridFiles");
			await Until(() => files.RowCount == 1);
			Assert.EndsWith("/dbo/StoredProcedure/GetCustomer.sql", files.Rows[0].Cells["Path"].Value as string);
			files.ClearSelection();
			files.Rows[0].Selected = true;
			var script = Named<TextBox>(form, "txtScript");
			await Until(() => script.Text.Contains("SELECT 'v2'"));
			var diff = Ui.Controls<DiffPlexViewer>(Named<TabControl>(form, "tabs")).Single();
			// The Diff tab compares against the previous revision, so its old side holds the first
			// commit's @CustomerId text and its new side the v2 text.
			await Until(() => diff.OldText.Contains("@CustomerId"));
			Assert.Contains("SELECT 'v2'", diff.NewText);
			// From View History the Diff with Database tab is not offered; the Undo Changes test
			// expects it.
			Assert.DoesNotContain("Diff with Database", Named<TabControl>(form, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text));

			// Pop the selected tab out into its own window; closing that window puts it back.
			var tabs = Named<TabControl>(form, "tabs");
			// Tab 0 is selected so the page that is popped out is the one that holds txtScript.
			tabs.SelectedIndex = 0;
			Named<Button>(form, "btnOpenInNewWindow").PerformClick();
			// The popped-out window is identified as the only open form that the history form
			// owns.
			var popped = Application.OpenForms.Cast<Form>().Single(f => f.Owner == form);
			Assert.Contains(script, Ui.Controls<TextBox>(popped));
			popped.Close();
			Assert.Contains(script, Ui.Controls<TextBox>(tabs));
			form.Close();
			// Closing the history form ends its Read History progress window with a success line.
			Assert.Contains("Operation successful.", await Finished("Read History"));

			// Paging on scroll loads the next revisions after the oldest one loaded.
			using var model = new HistoryFormModel(s.Connection, HistoryFormModel.ContextType.Item, null, new Progress<CommitProgressForm.ProgressLog>(), false, false, CancellationToken.None, s.Object(Proc));
			await model.LoadHistory(1);
			// One revision per page: the first call brings only the newest, and more remain.
			Assert.Equal(("second", false), (model.History.Single().Message.Trim(), model.IsEverythingLoaded));
			await model.LoadHistory(1);
			await model.LoadHistory(1);
			Assert.Equal(new[] { "second", "first" }, model.History.Select(x => x.Message.Trim()));
			// By the third call, both revisions are loaded and the model reports that nothing is
			// left to load.
			Assert.True(model.IsEverythingLoaded);
		});

		[Fact]
		public void ViewHistory_OfObjectNeverCommitted_LinkBeginsTheHistoryWithACommit() => Ui.Run(async () =>
		{
			// A fresh Git remote with no commits, so the grid is empty and shows its link.
			using var s = new Session(VCS_Type.Git);
			s.Click(Proc, new HistoryMenuItem(), "View &History");
			var form = await Until(() => Application.OpenForms.OfType<HistoryForm>().FirstOrDefault());
			await Until(() => Named<LinkLabel>(form, "lblGridEmpty").Visible);
			using (s.AnswerCommit("begun"))
			{
				// The private link handler is invoked through reflection, with null sender and
				// arguments.
				typeof(HistoryForm).GetMethod("lblEmpty_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, null });
				Assert.Contains("Commit successful", await Finished("Commit Progress", s.Url));
			}
			// Starting the commit from the link closes and disposes the history form.
			Assert.True(form.IsDisposed);
			// Reads the subject and file names of the newest commit on main in the bare remote.
			Assert.Contains("GetCustomer.sql", Fixtures.Run("git", $"--git-dir \"{s.Url}\" log -1 --name-only --format=%s main"));
		});

		[Fact]
		public void Diff_ComparesRepositoryWithDatabase_InTheInternalViewerOrTheConfiguredProgram() => Ui.Run(() => WithSettings(async settings =>
		{
			using var s = new Session(VCS_Type.Git);
			await s.Commit(Proc, "first");
			s.SetDefinition(V2);

			// With the internal viewer, the hook records each side's header and text and then
			// closes the viewer.
			settings.UseInternalDiffViewer = true;
			string left = null, right = null;
			using (Ui.Answer<InternalDiffViewer>(f => { var v = Ui.Controls<DiffPlexViewer>(f).Single(); (left, right) = (v.OldTextHeader + ":" + v.OldText, v.NewTextHeader + ":" + v.NewText); f.Close(); }))
			{
				s.Click(Proc, new WelraVexContextMenu(), "&Diff");
				await Finished("Diff Progress");
			}
			Assert.StartsWith("Repository:", left);
			Assert.Contains("@CustomerId", left);
			// The database side is exactly the changed definition; the repository side is the
			// committed script.
			Assert.Equal("Database:" + V2, right);

			// An external program gets the two files (and the pane names) where the arguments say.
			var output = Path.Combine(TestEnvironment.NewFolder("diff"), "out.txt");
			settings.UseInternalDiffViewer = false;
			// The script writes $3|$4, file 1, a separator and file 2 to a temporary file, then
			// moves it into place, so Until never reads a half-written file.
			settings.DiffViewerPath = Tool($"{{ echo \"$3|$4\"; cat \"$1\"; echo '====='; cat \"$2\"; }} > \"{output}.tmp\" && mv \"{output}.tmp\" \"{output}\"");
			// %1 and %2 become the repository and database files, and %name1 and %name2 their pane
			// names, so shown[0] begins "Repository|Database".
			settings.DiffViewerArgs = "\"%1\" \"%2\" \"%name1\" \"%name2\"";
			s.Click(Proc, new WelraVexContextMenu(), "&Diff");
			await Finished("Diff Progress");
			var shown = (await Until(() => File.Exists(output) ? File.ReadAllText(output) : null)).Split(new[] { "=====" }, StringSplitOptions.None);
			Assert.StartsWith("Repository|Database", shown[0]);
			Assert.Contains("@CustomerId", shown[0]);
			Assert.Contains(V2, shown[1]);

			// A configured program that isn't there: the prompt, then nothing.
			settings.DiffViewerPath = "/nonexistent/diff";
			// When the configured program does not exist, answering No to the prompt cancels the
			// operation.
			using (Ui.AnswerMessageBox("Diff viewer file not found.  Check settings now?", "No"))
			{
				s.Click(Proc, new WelraVexContextMenu(), "&Diff");
				Assert.Contains("Operation canceled", await Finished("Diff Progress"));
			}
		}));

		[Theory]
		[InlineData(VCS_Type.Git)]
		[InlineData(VCS_Type.Subversion)]
		[InlineData(VCS_Type.Folder)]
		public void UndoChanges_PicksARevision_AndOpensItAsCreateOrAlterInSqlCmdWindow(VCS_Type type) => Ui.Run(async () =>
		{
			using var s = new Session(type);
			await s.Commit(Proc, "first");
			s.SetDefinition(V2);
			string[] tabs = null;
			// The hook waits for the one revision, selects it, records the tab titles and saves. A
			// folder repository shows no history form, so tabs stays null.
			using (Ui.Answer<HistoryForm>(async f =>
			{
				var grid = Named<DataGridView>(f, "gridHistory");
				await Until(() => grid.RowCount == 1);
				grid.Rows[0].Selected = true;
				await Until(() => Named<DataGridView>(f, "gridFiles").RowCount == 1);
				tabs = Named<TabControl>(f, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray();
				Named<Button>(f, "btnSave").PerformClick();
			}))
			{
				s.Click(Proc, new WelraVexContextMenu(), "&Undo Changes");
				await Finished("Undo Progress");
			}
			// Git and Subversion keep revisions to pick from; a folder has only its one script.
			Assert.Equal(type == VCS_Type.Folder ? null : new[] { "Script", "Diff", "Diff with Database" }, tabs);
			// Exactly one query window opens, in SQLCMD mode, holding the committed text
			// (@CustomerId), not V2.
			var window = Assert.Single(s.QueryWindows);
			Assert.EndsWith("(SQLCMD)", window.Title);
			// The script's CREATE has become CREATE OR ALTER with a bracketed name, so it can run
			// over the existing procedure.
			Assert.Contains("CREATE OR ALTER PROCEDURE [dbo].[GetCustomer]", window.Text);
			Assert.Contains("@CustomerId", window.Text);
		});

		[Theory]
		[InlineData(false, true)]
		[InlineData(true, false)]
		public void UndoChanges_WarnsOfObjectsTheScriptUsesThatAreGone_UnlessQuickForNonTables(bool quick, bool warned) => Ui.Run(() => WithSettings(async settings =>
		{
			using var s = new Session(VCS_Type.Folder);
			await s.Commit(Proc, "first");
			// Deleting Customers from sys.objects leaves the committed script using an object that
			// the database no longer has.
			s.Sql("DELETE FROM sys.objects WHERE name = N'Customers'");
			settings.UndoQuick = quick;
			s.Click(Proc, new WelraVexContextMenu(), "&Undo Changes");
			var lines = await Finished("Undo Progress");
			// With UndoQuick off, the missing object is reported. With it on, a non-table object
			// like this procedure skips the check. In both cases one query window opens.
			Assert.Equal(warned, lines.Contains("dbo.Customers is used by the selected script but is not in the database"));
			Assert.Single(s.QueryWindows);
		}));

		[Theory]
		[InlineData(VCS_Type.Git)]
		[InlineData(VCS_Type.Subversion)]
		[InlineData(VCS_Type.Folder)]
		public void OpenLatest_ShowsCommittedScript_OrSaysNotInRepository(VCS_Type type) => Ui.Run(async () =>
		{
			using var s = new Session(type);
			await s.Commit(Proc, "first");
			// The view was never committed, so the operation reports that it is absent from the
			// repository.
			s.Click("dbo.vCustomerOrders", new WelraVexContextMenu(), "&Open Latest from Repo");
			Assert.Contains("Object is not present in repository. Has it been committed?", await Finished("Open Progress"));
			s.SetDefinition(V2);
			s.Click(Proc, new WelraVexContextMenu(), "&Open Latest from Repo");
			await Finished("Open Progress");
			var window = Assert.Single(s.QueryWindows);
			// Opened as a plain query window, with the committed CREATE unchanged and none of the
			// database's v2 text.
			Assert.DoesNotContain("(SQLCMD)", window.Title);
			Assert.Contains("CREATE PROCEDURE [dbo].[GetCustomer]", window.Text);
			Assert.DoesNotContain("v2", window.Text);
		});

		/// <summary>
		/// The merge program gets the repository file (%1), the database file (%2) and, when the arguments name one, an
		/// output file (%out); the result is that output, or else the database file as the program left it.
		/// </summary>
		[Theory]
		[InlineData("\"%1\" \"%2\" \"%out\" \"%name1\" \"%name2\"", "{ cat \"$2\"; echo \"-- $4/$5 $(grep -c Committed \"$1\")\"; } > \"$3\"", "-- Repository/Database 1", null)]
		[InlineData("\"%1\" \"%2\"", "echo \"-- merged $(grep -c Committed \"$1\")\" >> \"$2\"", "-- merged 1", null)]
		[InlineData("\"%1\" \"%2\" \"%out\"", "true", null, "Merge output file is empty. Did you save before closing the merge tool?")]
		[InlineData("\"%1\" \"%2\"", "true", null, "Merged database script is unchanged")]
		public void MergeLatest_RunsTheProgramOnRepositoryAndDatabaseScripts_AndOpensItsResult(string args, string tool, string merged, string warning) => Ui.Run(() => WithSettings(async settings =>
		{
			// The cases: the first script writes the database file plus "-- Repository/Database 1"
			// to %out; the second appends "-- merged 1" to the database file; the third leaves
			// %out empty; the fourth leaves the database file unchanged. Each grep counts 1
			// matching line in the repository file.
			using var s = new Session(VCS_Type.Git);
			await s.Commit(Proc, "first");
			s.SetDefinition(V2);
			(settings.MergeToolPath, settings.MergeToolArgs) = (Tool(tool), args);
			s.Click(Proc, new WelraVexContextMenu(), "&Merge Latest from Repo");
			var lines = await Finished("Merge Progress");
			// In the warning cases no query window opens.
			if (warning != null)
			{
				Assert.Contains(warning, lines);
				Assert.Empty(s.QueryWindows);
				return;
			}
			var window = Assert.Single(s.QueryWindows);
			// The first two scripts keep the database file's text first, so the result starts with
			// V2 and then carries the tool's added line.
			Assert.StartsWith(V2, window.Text);
			Assert.Contains(merged, window.Text);
		}));

		[Fact]
		public void MergeLatest_WithoutAProgram_OffersTheDiffAndMergeSettings() => Ui.Run(() => WithSettings(async settings =>
		{
			using var s = new Session(VCS_Type.Folder);
			await s.Commit(Proc, "first");
			// An empty path counts as no merge tool configured.
			settings.MergeToolPath = "";
			string tab = null;
			// Answering Yes opens the global settings; the hook records the selected tab and
			// cancels, which cancels the merge.
			using (Ui.AnswerMessageBox("No merge tool configured in settings.  Go there now?", "Yes"))
			using (Ui.Answer<GlobalSettingsForm>(f => { tab = Named<TabControl>(f, "tabSettings").SelectedTab.Text; Ui.Click(f, "Cancel"); }))
			{
				s.Click(Proc, new WelraVexContextMenu(), "&Merge Latest from Repo");
				Assert.Contains("Operation canceled", await Finished("Merge Progress"));
			}
			// In a WinForms caption, && shows as one ampersand, so this is the Diff & Merge tab.
			Assert.Equal("Diff && Merge", tab);
		}));

		/// <summary>
		/// The cases: CREATE of a procedure, view, function or trigger gains OR ALTER after the
		/// word CREATE, keeping its case. ALTER becomes CREATE OR ALTER, and a script that already
		/// has CREATE OR ALTER is left alone. CREATE inside comments and strings is kept, as are
		/// tables and ALTER TABLE. Two CREATE VIEWs in one script are split by GO and a blank line.
		/// </summary>
		[Theory]
		[InlineData("CREATE PROCEDURE dbo.P AS SELECT 1", "CREATE OR ALTER PROCEDURE dbo.P AS SELECT 1")]
		[InlineData("create view dbo.V as select 1", "create OR ALTER view dbo.V as select 1")]
		[InlineData("CREATE OR ALTER FUNCTION dbo.F() RETURNS int AS BEGIN RETURN 1 END", "CREATE OR ALTER FUNCTION dbo.F() RETURNS int AS BEGIN RETURN 1 END")]
		[InlineData("ALTER PROCEDURE dbo.P AS SELECT 1", "CREATE OR ALTER PROCEDURE dbo.P AS SELECT 1")]
		[InlineData("/* CREATE PROCEDURE x */\nCREATE TRIGGER t ON DATABASE FOR CREATE_TABLE AS PRINT 'CREATE VIEW'", "/* CREATE PROCEDURE x */\nCREATE OR ALTER TRIGGER t ON DATABASE FOR CREATE_TABLE AS PRINT 'CREATE VIEW'")]
		[InlineData("CREATE TABLE dbo.T (Id int)", "CREATE TABLE dbo.T (Id int)")]
		[InlineData("ALTER TABLE dbo.T ADD CONSTRAINT DF_T_Id DEFAULT 0 FOR Id", "ALTER TABLE dbo.T ADD CONSTRAINT DF_T_Id DEFAULT 0 FOR Id")]
		[InlineData("CREATE VIEW dbo.A AS SELECT 1\nCREATE VIEW dbo.B AS SELECT 2", "CREATE OR ALTER VIEW dbo.A AS SELECT 1\nGO\n\nCREATE OR ALTER VIEW dbo.B AS SELECT 2")]
		public void ConvertCreateToCreateOrAlter_TurnsCreateOfProgrammableObjectsIntoCreateOrAlter(string script, string expected) =>
			Assert.Equal(expected, script.ConvertCreateToCreateOrAlter(true));
	}
}
