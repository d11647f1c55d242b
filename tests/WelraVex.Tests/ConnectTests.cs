/*
 * Drives the add-in's version-control connection code on the UI thread through Ui.Run. It does
 * this either through the settings dialog opened from a database's menu in a MainWindow host, or
 * directly through SettingsFormModel. Each test registers answers for the dialogs the code will
 * open (FillSettings, FileDialog, ErrorDialogs, Ui.AnswerMessageBox) before the call that opens
 * them, and disposes those answers after it. It then checks what ConnectionInfo.Load reads back.
 * The connection store is shared by the whole process, so a test that saves a connection removes
 * it again at its end, and ConnectionInfo.Init rereads the store from its files where a test needs
 * that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SsmsHost;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.MenuItems;
using WelraVex.VCS;
using Xunit;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Tests
{
	/// <summary>
	/// Connecting a database to version control: the settings dialog and its model save, test, clone, export,
	/// import and remove connections of server connectsrv. Run apart from other classes, as the error dialogs they answer
	/// are told apart by title only.
	/// </summary>
	[CollectionDefinition(nameof(ConnectTests), DisableParallelization = true)]
	[Collection(nameof(ConnectTests))]
	public class ConnectTests
	{
		/// <summary>
		/// Every DatabaseContext here is loaded for this server, and FillSettings recognizes the
		/// settings dialog by a text box showing this name.
		/// </summary>
		private const string ServerName = "connectsrv";

		static ConnectTests()
		{
			// Runs once before the class's first test, so the server exists before Db loads any of
			// its databases.
			SqlServerStandIn.SampleServer.Create(serverName: ServerName);
			// The error dialogs' knowledge-base search gets its answer from the vendor web stand-in.
			_ = VendorWebStandIn.Data;
		}

		/// <summary>
		/// Loads from connectsrv rather than Fixtures' default server.
		/// </summary>
		private static DatabaseContext Db(string database) => Fixtures.Db(database, ServerName);

		/// <summary>
		/// Searches the whole control tree depth first by Name; First throws when nothing matches,
		/// so a renamed control fails the test at once instead of being skipped.
		/// </summary>
		private static T Named<T>(Control root, string name) where T : Control => Ui.Controls<T>(root).First(c => c.Name == name);

		/// <summary>Answers the troubleshooter's error dialogs with Cancel, keeping their texts.</summary>
		private static IDisposable ErrorDialogs(List<string> seen) =>
			Ui.Answer<Form>(f => { seen.Add(Ui.AllText(f)); Ui.Click(f, "Cancel"); }, f => f.Text == "WelraVex Troubleshooter");

		/// <summary>Chooses <paramref name="path"/> in the next open or save file dialog.</summary>
		private static IDisposable FileDialog(string path) => Ui.Answer<Form>(f =>
		{
			// The file name box is taken as the first control whose type is exactly ComboBox with
			// DropDown style; the exact type check passes over derived combo box types.
			Ui.Controls<ComboBox>(f).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
			// Mnemonic ampersands are stripped, and accepting either "Save" or "Open" lets one
			// helper serve both Export and Import.
			Ui.Controls<Button>(f).First(b => b.Text.Replace("&", "") is "Save" or "Open").PerformClick();
		}, f => f.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm");

		/// <summary>Fills the settings dialog of connectsrv with a repository and type, does <paramref name="more"/>, and clicks OK.</summary>
		private static IDisposable FillSettings(string url, VCS_Type type, Action<SettingsForm> more = null) => Ui.Answer<SettingsForm>(f =>
		{
			// The text is set before the radio button, and the radio button's name is built from
			// the enum name, so VCS_Type.Folder checks rdoFolder.
			Named<ComboBox>(f, "cmbPath").Text = url;
			Named<RadioButton>(f, "rdo" + type).Checked = true;
			// Runs after the basic fields and before OK, so whatever it changes is part of the
			// same save.
			more?.Invoke(f);
			Ui.Click(f, "OK");
		}, f => Ui.Controls<TextBox>(f).Any(t => t.Text == ServerName));

		/// <summary>
		/// Builds the dialog's model without showing the dialog, so tests can call Save,
		/// ClearCredentials and the other operations directly.
		/// </summary>
		private static SettingsFormModel Model(DatabaseContext db, string url, VCS_Type type) =>
			new SettingsFormModel(db, null) { VersionControlUrl = url, Type = type };

		/// <summary>Shows the advanced options of the settings dialog at the tab named <paramref name="tab"/>.</summary>
		private static void AdvancedTab(SettingsForm f, string tab)
		{
			// Advanced options are switched on before a page is selected; the search test checks
			// that this also changes the check box text.
			Named<CheckBox>(f, "chkAdvanced").Checked = true;
			var tabs = Named<TabControl>(f, "advTabPanel");
			// First throws if no page has that name.
			tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(t => t.Name == tab);
		}

		/// <summary>
		/// Flattens the tree in pre-order (each node, then its descendants, recursively); the cast
		/// expects every node to be an OeNode.
		/// </summary>
		private static IEnumerable<OeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<OeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

		/// <summary>The menu entries the add-in's item <paramref name="item"/> gives on the host's node of database
		/// <paramref name="database"/> shown as <paramref name="node"/> (default: the database's own node).</summary>
		private static ToolStripItem[] Menu(MainWindow host, string database, ToolsMenuItemBase item, string node = null)
		{
			// The node must match both by text and by a navigation context naming the database, so
			// an object node such as dbo.GetCustomer is taken only under the wanted database.
			// Adding the item to that node's menu comes before GetMenuItems.
			Nodes(Ui.Controls<TreeView>(host).First().Nodes).First(n => n.Text == (node ?? database) && n.NavigationContext.Contains($"Database[@Name='{database}']")).Menu.AddChild(item);
			return ((IWinformsMenuHandler)item).GetMenuItems();
		}

		/// <summary>
		/// The null-conditional makes this a no-op when nothing was saved, so a test answered with
		/// Cancel can still call it.
		/// </summary>
		private static void Disconnect(DatabaseContext db) => ConnectionInfo.Load(db)?.Delete();

		[Theory]
		[InlineData(VCS_Type.Git, "path")]
		[InlineData(VCS_Type.Git, "file URL")]
		[InlineData(VCS_Type.Subversion, "repository root")]
		[InlineData(VCS_Type.Folder, "path")]
		public void ConnectingFromTheDatabaseMenuSavesAConnectionThatSurvivesARestart(VCS_Type type, string entered) => Ui.Run(() =>
		{
			var db = Db("SalesDb");
			string url, expected;
			// For Subversion, NewSvnRepository's URL ends in "/trunk/"; cutting six characters
			// turns ".../svnrepo-x/trunk/" into ".../svnrepo-x/", and the saved URL must come back
			// as the trunk URL.
			if (type == VCS_Type.Git)
				url = entered == "path" ? expected = Fixtures.NewGitRemote() : new Uri(expected = Fixtures.NewGitRemote()).AbsoluteUri;
			else if (type == VCS_Type.Subversion)
				url = (expected = Fixtures.NewSvnRepository()).Substring(0, expected.Length - "trunk/".Length);
			else
				expected = (url = TestEnvironment.NewFolder("folderrepo")) + "/";
			// The host shows only connectsrv.
			using var host = new MainWindow(new[] { ServerName });
			// Single asserts that the setup item gives exactly one entry for an unconnected
			// database.
			var item = Menu(host, "SalesDb", new DatabaseSetupMenuItem()).Single();
			Assert.Equal("Connect to &Version Control", item.Text);

			var asked = new List<string>();
			// Answering No to the success message declines the offer to commit the whole database;
			// asked must then hold exactly that one message.
			using (FillSettings(url, type))
			using (Ui.AnswerMessageBox($"Successfully configured version control for [{ServerName}\\SalesDb]", "No", asked))
				item.PerformClick();
			Assert.Contains("Commit entire database now?", asked.Single());

			// As at the host's next start, the connections are read from their files.
			ConnectionInfo.Init();
			// After rereading the files, the same item offers editing, so the connection is
			// recognized from its file alone.
			Assert.Equal("Edit &Version Control Connection", Menu(host, "SalesDb", new DatabaseSetupMenuItem()).Single().Text);
			var saved = ConnectionInfo.Load(db);
			Assert.Equal((type, expected), (saved.Type, saved.VersionControlUrl));
			// The initial clone is checked through a refs/heads directory directly under the
			// checkout path.
			if (type == VCS_Type.Git)
				Assert.True(Directory.Exists(Path.Combine(saved.GetCheckoutPath(), "refs", "heads")), "initial clone");
			saved.Delete();
		});

		/// <summary>
		/// The "{url}" placeholder is replaced by the bad URL, so the Subversion error must quote
		/// the URL itself.
		/// </summary>
		[Theory]
		[InlineData(VCS_Type.Git, "unsupported URL protocol")]
		[InlineData(VCS_Type.Subversion, "{url}")]
		[InlineData(VCS_Type.Folder, "Directory not found")]
		public void AFailedConnectionTestShowsTheErrorAndSavesNothingUntilTheRepositoryIsFixed(VCS_Type type, string error) => Ui.Run(async () =>
		{
			var db = Db("InventoryDb");
			// The folder value carries a trailing slash because folder URLs are saved with one,
			// and it is compared exactly after saving.
			var good = type == VCS_Type.Git ? Fixtures.NewGitRemote() : type == VCS_Type.Subversion ? Fixtures.NewSvnRepository() : TestEnvironment.NewFolder("folderrepo") + "/";
			var bad = type == VCS_Type.Subversion ? "file:///nonexistent/repository" : "/nonexistent/repository";
			var model = Model(db, bad, type);
			var seen = new List<string>();
			using (ErrorDialogs(seen))
				Assert.Null(await model.Save(null));
			Assert.Contains(seen, s => s.Contains(error.Replace("{url}", bad)));
			Assert.Null(ConnectionInfo.Load(db));

			// The same model is saved again once the URL is corrected, so a failed attempt must
			// not block a later one.
			model.VersionControlUrl = good;
			Assert.NotNull(await model.Save(null));
			Assert.Equal(good, ConnectionInfo.Load(db).VersionControlUrl);
			Disconnect(db);
		});

		/// <summary>
		/// The first case fails on a '/' in the root directory. The second turns author autodetect
		/// off with a name missing.
		/// </summary>
		[Theory]
		[InlineData("SQL/Db", true, "Root directory contains characters that are not valid in a folder name: /")]
		[InlineData("SQL", false, "Git Author Name and Email are required when Git Author Autodetect is disabled.")]
		public void TheDialogsFieldChecksStopTheSaveWithTheirMessage(string rootDirectory, bool authorAutodetect, string message) => Ui.Run(async () =>
		{
			var db = Db("InventoryDb");
			var model = Model(db, TestEnvironment.NewFolder("folderrepo"), VCS_Type.Folder);
			model.RootDirectory = rootDirectory;
			model.AuthorAutodetect = authorAutodetect;
			// Only the email is set, so with autodetect off the name alone is missing.
			model.AuthorEmail = "hana.six@example.invalid";
			var seen = new List<string>();
			using (Ui.AnswerMessageBox(message, "OK", seen))
				Assert.Null(await model.Save(null));
			// Exactly one message box appears: the save stops at the first failed check.
			Assert.Single(seen);
			Assert.Null(ConnectionInfo.Load(db));
		});

		/// <summary>ForwardWorkingDirectoryPathIfNecessary: a working copy entered as the repository leads to its remote or to a
		/// folder connection, as the user agrees; Cancel saves nothing.</summary>
		[Theory]
		[InlineData(VCS_Type.Git, "git clone", "Click OK to connect to the remote repository", "OK", VCS_Type.Git, "remote")]
		[InlineData(VCS_Type.Git, "git clone", "Click OK to connect to the remote repository", "Cancel", null, null)]
		[InlineData(VCS_Type.Git, "git init", "local Git repository with no remotes", "OK", VCS_Type.Folder, "folder+git commit")]
		[InlineData(VCS_Type.Git, "folder", "does not appear to be a Git repository", "OK", VCS_Type.Folder, "folder")]
		[InlineData(VCS_Type.Subversion, "svn checkout", "Click OK to connect to the remote repository", "OK", VCS_Type.Subversion, "remote")]
		[InlineData(VCS_Type.Subversion, "folder", "does not appear to be a Subversion repository", "OK", VCS_Type.Folder, "folder")]
		public void AWorkingCopyEnteredAsTheRepositoryIsForwardedAsTheUserAgrees(VCS_Type type, string made, string prompt, string answer, VCS_Type? savedType, string savedAs) => Ui.Run(async () =>
		{
			var db = Db("InventoryDb");
			var dir = TestEnvironment.NewFolder("workingcopy");
			// A remote exists only for the clone and checkout cases; "folder" leaves the directory
			// empty and "git init" gives a repository with no remote.
			var remote = made == "git clone" ? Fixtures.NewGitRemote() : made == "svn checkout" ? Fixtures.NewSvnRepository() : null;
			if (made == "git clone")
				Fixtures.Run("git", $"clone -q \"{remote}\" \"{dir}\"");
			else if (made == "git init")
				Fixtures.Run("git", "init -q", dir);
			else if (made == "svn checkout")
				Fixtures.Run("svn", $"checkout -q \"{remote}\" \"{dir}\"");
			var seen = new List<string>();
			ConnectionInfo saved;
			// One prompt is expected per case; Cancel leaves both Save's result and the store
			// empty, which savedType null checks.
			using (Ui.AnswerMessageBox(prompt, answer, seen))
				saved = await Model(db, dir, type).Save(null);
			Assert.Single(seen);
			Assert.Equal(savedType, saved?.Type);
			Assert.Equal(savedType, ConnectionInfo.Load(db)?.Type);
			// Trailing slashes are trimmed on both sides, because the Subversion trunk URL ends
			// with one.
			if (savedAs == "remote")
				Assert.Equal(remote.TrimEnd('/'), saved.VersionControlUrl.TrimEnd('/'));
			else if (savedAs != null)
				Assert.Equal((dir + "/", savedAs.EndsWith("git commit")), (saved.VersionControlUrl, saved.ExecuteAfterCommit?.Contains("git commit") == true));
			Disconnect(db);
		});

		[Theory]
		[InlineData(VCS_Type.Git, "git@github.com:owner/repo.git", "https://github.com/owner/repo.git")]
		[InlineData(VCS_Type.Git, "git clone https://www.github.com/owner/repo.git", "https://github.com/owner/repo.git")]
		[InlineData(VCS_Type.Git, "ssh://git@example.com/team/repo.git", "https://git@example.com/team/repo.git")]
		[InlineData(VCS_Type.Git, "git@ssh.dev.azure.com:v3/org/coll/proj", "https://dev.azure.com/org/coll/_git/proj")]
		[InlineData(VCS_Type.Git, "org@vs-ssh.visualstudio.com:v3/team/coll/proj", "https://team.visualstudio.com/coll/_git/proj")]
		[InlineData(VCS_Type.Git, "example.com/repo.git", "https://example.com/repo.git")]
		[InlineData(VCS_Type.Git, "file:///srv/repo.git", "/srv/repo.git")]
		[InlineData(VCS_Type.Git, "/srv/repo.git", "/srv/repo.git")]
		[InlineData(VCS_Type.Folder, "/srv/db ", "/srv/db/")]
		[InlineData(VCS_Type.Folder, "/srv/db/", "/srv/db/")]
		public void CleanRepoPathRewritesWhatUsersPasteIntoTheAddressTheConnectionUses(VCS_Type type, string entered, string cleaned) =>
			Assert.Equal(cleaned, type == VCS_Type.Git ? Git.CleanRepoPath(entered, ConnectionInfo.Protocol_Type.HTTPS) : Folder.CleanRepoPath(entered, ConnectionInfo.Protocol_Type.HTTPS));

		[Fact]
		public void AnExportedConnectionImportsIntoANewDialogThatSavesIt() => Ui.Run(async () =>
		{
			var db = Db("InventoryDb");
			var folder = TestEnvironment.NewFolder("folderrepo");
			// The export path is chosen through the file dialog, not passed to Export.
			var file = Path.Combine(TestEnvironment.NewFolder("export"), "connectsrv_InventoryDb.vdc");
			var model = Model(db, folder, VCS_Type.Folder);
			model.RootDirectory = "SQL";
			// Whatever index 1 of the presets holds, the later assertion expects that preset's
			// Args as the saved command.
			model.ExecuteAfterCommit = model.AfterSavePresets[1];
			model.CustomCommands.Add(new ConnectionInfo.CustomCommand("&Echo", "echo %dbpath", true));
			model.AuthorAutodetect = false;
			(model.AuthorName, model.AuthorEmail) = ("Hana Six", "hana.six@example.invalid");
			await model.Save(null);

			var asked = new List<string>();
			// Answering No to the include question keeps the author out of the file, while the
			// stored connection still has the author, as checked next.
			using (FileDialog(file))
			using (Ui.AnswerMessageBox("Do you want to include this in the export?", "No", asked))
			using (Ui.AnswerMessageBox("Connection settings exported to", "OK", asked))
				await new SettingsFormModel(db, ConnectionInfo.Load(db)).Export(null);
			Assert.Equal(2, asked.Count);
			Assert.DoesNotContain("Hana Six", File.ReadAllText(file));
			Assert.Equal("Hana Six", ConnectionInfo.Load(db).Author?.Name);
			// The connection is removed so that the import starts from an empty store.
			Disconnect(db);

			ConnectionInfo imported;
			using (FileDialog(file))
			using (Ui.AnswerMessageBox("successfully imported", "OK", asked))
				imported = new SettingsFormModel(db, null).Import();
			// The count includes the two export messages, so this checks the single import
			// message.
			Assert.Equal(3, asked.Count);
			Assert.NotNull(await new SettingsFormModel(db, imported).Save(null));
			var saved = ConnectionInfo.Load(db);
			// Author comes back null because the export left it out.
			Assert.Equal((VCS_Type.Folder, folder + "/", "SQL", model.AfterSavePresets[1].Args, "&Echo: echo %dbpath", null),
				(saved.Type, saved.VersionControlUrl, saved.RootDirectory, saved.ExecuteAfterCommit, string.Join("|", saved.CustomCommands.Select(c => c.Name + ": " + c.Command)), saved.Author));
			Disconnect(db);
		});

		[Fact]
		public void ImportingAMalformedFileSaysSoAndImportsNothing() => Ui.Run(() =>
		{
			var file = Path.Combine(TestEnvironment.NewFolder("export"), "broken.vdc");
			// Truncated XML, so loading it fails.
			File.WriteAllText(file, "<ConnectionInfo><Type>Git");
			var asked = new List<string>();
			using (FileDialog(file))
			using (Ui.AnswerMessageBox("Unable to load connection settings", "OK", asked))
				Assert.Null(new SettingsFormModel(Db("InventoryDb"), null).Import());
			Assert.Single(asked);
		});

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DisconnectDeletesTheConnectionFileAndTheCheckout(bool checkoutCannotBeRemoved) => Ui.Run(async () =>
		{
			var db = Db("InventoryDb");
			var model = Model(db, Fixtures.NewGitRemote(), VCS_Type.Git);
			// Save returns the stored ConnectionInfo, whose checkout a Git connection creates by
			// cloning.
			var checkout = (await model.Save(null)).GetCheckoutPath();
			// The connection file is named by Base64Encode of the server name followed by the
			// database name.
			var file = Path.Combine(Common.ConnectionsDir, Common.Base64Encode(ServerName + "InventoryDb"));
			Assert.True(File.Exists(file) && Directory.Exists(checkout));

			// An immutable file keeps the checkout from being removed, as a file held open does on Windows.
			var stuck = Path.Combine(checkout, "stuck.txt");
			File.WriteAllText(stuck, "");
			// Fixtures.Run throws InvalidOperationException on a non-zero exit, so where chattr
			// fails the test returns before removing anything.
			if (checkoutCannotBeRemoved)
				try { Fixtures.Run("chattr", $"+i \"{stuck}\""); }
				catch (InvalidOperationException) { return; } // this file system keeps no immutable files
			try
			{
				// Any troubleshooter dialog shown while removing is cancelled, and its text is not
				// checked.
				using (ErrorDialogs(new List<string>()))
				using (Ui.AnswerMessageBox("Connection removed", "OK"))
					new SettingsFormModel(db, ConnectionInfo.Load(db)).RemoveConnection();
			}
			finally
			{
				// Runs even if RemoveConnection throws, so the flag is cleared and the folder can
				// be deleted later.
				if (checkoutCannotBeRemoved) Fixtures.Run("chattr", $"-i \"{stuck}\"");
			}
			Assert.False(File.Exists(file));
			// The connection file goes in both cases; the checkout remains only when its file
			// could not be removed.
			Assert.Equal(checkoutCannotBeRemoved, Directory.Exists(checkout));
			ConnectionInfo.Init();
			Assert.Null(ConnectionInfo.Load(db));
			// Possible only now that the immutable flag is cleared.
			if (checkoutCannotBeRemoved) Directory.Delete(checkout, true);
		});

		[Fact]
		public void ClearStoredCredentialsForgetsTheGitCredentialsOfTheRepository() => Ui.Run(() =>
		{
			// The .invalid host is never contacted; only the credential store is used.
			const string url = "https://git.example.invalid/team/repo.git";
			CredentialStore.Save(url, new LibGit2Sharp.SecureUsernamePasswordCredentials { Username = "hana", Password = "secret".ToSecureString() });
			Assert.NotNull(CredentialStore.Load(url));
			var asked = new List<string>();
			using (Ui.AnswerMessageBox("Clear stored credentials for this connection?", "OK", asked))
			using (Ui.AnswerMessageBox("Credentials cleared", "OK", asked))
				Model(Db("InventoryDb"), url, VCS_Type.Git).ClearCredentials(null);
			Assert.Equal(2, asked.Count);
			Assert.Null(CredentialStore.Load(url));
		});

		[Fact]
		public void FolderCustomCommandsAndTheAfterSaveCommandAreSavedAndListedInTheWelraVexMenu() => Ui.Run(() =>
		{
			var db = Db("SalesDb");
			var folder = TestEnvironment.NewFolder("folderrepo");
			// Registers the answer for the command dialog before clicking the button that opens
			// it; the answer fills the fields and clicks OK.
			static void Command(SettingsForm f, string button, Action<CustomCommandForm> fill)
			{
				using (Ui.Answer<CustomCommandForm>(c => { fill(c); Ui.Click(c, "OK"); }))
					Ui.Click(f, button);
			}
			using (FillSettings(folder, VCS_Type.Folder, f =>
			{
				// The after-save preset at index 1 is saved as the "hg commit" command the
				// assertion expects.
				Named<ComboBox>(f, "cmbFolderAfterSaveCommand").SelectedIndex = 1;
				AdvancedTab(f, "advTabFolder");
				// The steps add a preset command, then a typed one, rename the second (index 1),
				// and remove the first (index 0), leaving only "&Echo path".
				Command(f, "Add New", c => Named<ComboBox>(c, "cmbPreset").SelectedIndex = 1);
				Command(f, "Add New", c => (Named<TextBox>(c, "txtName").Text, Named<TextBox>(c, "txtCommand").Text) = ("&Echo", "echo %dbpath"));
				Named<ListBox>(f, "lstCustomCommands").SelectedIndex = 1;
				Command(f, "Edit Selected", c => Named<TextBox>(c, "txtName").Text = "&Echo path");
				Named<ListBox>(f, "lstCustomCommands").SelectedIndex = 0;
				Ui.Click(f, "Remove Selected");
			}))
				Assert.True(ShowSettingsDialog(db));

			var saved = ConnectionInfo.Load(db);
			Assert.Equal(("&Echo path: echo %dbpath", "hg commit %dbpath -A -m \"%message\""),
				(string.Join("|", saved.CustomCommands.Select(c => c.Name + ": " + c.Command)), saved.ExecuteAfterCommit));
			using var host = new MainWindow(new[] { ServerName });
			// Asked on an object node under SalesDb, the WelraVex menu gives a single submenu
			// whose items include the saved custom command.
			var welraVex = (ToolStripMenuItem)Menu(host, "SalesDb", new WelraVexContextMenu(), "dbo.GetCustomer").Single();
			Assert.Contains("&Echo path", welraVex.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
			saved.Delete();
		});

		[Fact]
		public void TheSearchTabFindsSettingsByTheirLabels() => Ui.Run(() =>
		{
			using var form = new SettingsForm(Db("SalesDb"));
			form.Show();
			AdvancedTab(form, "advTabSearch");
			// Switching advanced options on changes the check box text to offer hiding them.
			Assert.Equal("<< &Advanced Options", Named<CheckBox>(form, "chkAdvanced").Text);
			Named<TextBox>(form, "txtSearch").Text = "proxy server";
			Ui.Click(form, "Search >>");
			// Each result is read as its label and its second column, which holds the settings
			// section it belongs to.
			var found = Named<ListView>(form, "lstSearchResults").Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToList();
			Assert.Contains("Use proxy server for Git connections|Settings", found);
		});
	}
}
