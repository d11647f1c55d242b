using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json.Linq;
using WelraVex.MenuItems;
using WelraVex.Utils.Toasts;
using WelraVex.VCS;
using Xunit;

namespace WelraVex.Tests
{
	/// <summary>
	/// The add-in's start as SSMS does it, through the stand-in host: it loads WelraVex.Connect, which runs the startup
	/// tasks and puts its menu items on Object Explorer nodes; closing the host runs the shutdown tasks. The start
	/// reloads settings and connections and hides toasts for the whole process, so this runs alone, after the other tests.
	/// </summary>
	[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
	[Collection(nameof(StartTests))]
	public class StartTests
	{
		private const string Server = "startsrv";

		private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(x => new[] { x }.Concat(All(x.Nodes)));

		[Fact]
		public void StartRunsTheStartupTasksPutsTheMenusOnNodesAndCloseShutsDown() => Ui.Run(async () =>
		{
			SqlServerStandIn.SampleServer.Create(serverName: Server);
			var settingsFile = Path.Combine(Common.SettingsDir, "settings.dat");
			var settingsBefore = File.ReadAllText(settingsFile);
			var telemetry = Path.Combine(Common.LogDir, "telemetry.log");
			int Exits() => File.Exists(telemetry) ? File.ReadAllLines(telemetry).Count(x => x.Contains("\tExit")) : 0;
			var exitsBefore = Exits();
			// A first run, with a connection an earlier version saved.
			File.Delete(settingsFile);
			var connectionFile = Path.Combine(Common.ConnectionsDir, Common.Base64Encode(Server + "SalesDb"));
			new Framework.Settings<ConnectionInfo>().Save(new ConnectionInfo
			{
				Server = Server, Database = "SalesDb", VersionControlUrl = "file:///nowhere.git", Type = VersionControlSystem.VCS_Type.Git,
			}, connectionFile);
			var shell = (ServiceCache.ServiceProvider, ServiceCache.ScriptFactory, ServiceCache.ExtensibilityModel, Common.SsmsWindowHandle);
			var host = new SsmsHost.MainWindow(new[] { Server });
			try
			{
				host.Show();
				var tools = host.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(x => x.Text == "&Tools");
				for (var i = 0; i < 400 && tools.DropDownItems.Count < 2; i++)
					await Task.Delay(50);
				Assert.Equal(new[] { "WelraVex Settings", "License" }, tools.DropDownItems.Cast<ToolStripItem>().Select(x => x.Text));

				// Startup tasks: settings written with the first run recorded, saved connections loaded.
				Assert.True(JObject.Parse(File.ReadAllText(settingsFile))["HadFirstRun"].Value<bool>());
				var connections = (List<ConnectionInfo>)typeof(ConnectionInfo).GetField("_connections", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				Assert.Contains(connections, x => x.Server == Server && x.Database == "SalesDb");

				// Selecting a database puts the configured items on its menu; the host shows what they give.
				var tree = Ui.Controls<TreeView>(host).Single();
				var database = (SsmsHost.OeNode)All(tree.Nodes).Single(x => x.Text == "SalesDb");
				tree.SelectedNode = database;
				var items = database.Menu.Items;
				Assert.Equal(new[] { typeof(DatabaseSetupMenuItem), typeof(CommitDatabaseMenuItem), typeof(HistoryMenuItem), typeof(WelraVexContextMenu) }, items.Select(x => x.GetType()));
				var shown = items.SelectMany(x => ((IWinformsMenuHandler)x).GetMenuItems()).Cast<ToolStripMenuItem>().ToList();
				string Describe(ToolStripMenuItem x) => x.Text.Replace("&", "") + (x.Enabled ? "" : " (disabled)") +
					(x.DropDownItems.Count > 0 ? " > " + string.Join(", ", x.DropDownItems.Cast<ToolStripItem>().Select(y => y.Text.Replace("&", ""))) : "");
				Assert.Equal(new[] { "Edit Version Control Connection", "Commit Entire Database", "View History", "WelraVex > Deploy Changes (experimental), Switch/Create Branch" },
					shown.Select(Describe));

				// Closing the host runs the shutdown tasks: the exit is recorded.
				host.Close();
				Assert.Equal(exitsBefore + 1, Exits());
			}
			finally
			{
				host.Dispose();
				(ServiceCache.ServiceProvider, ServiceCache.ScriptFactory, ServiceCache.ExtensibilityModel) = (shell.ServiceProvider, shell.ScriptFactory, shell.ExtensibilityModel);
				Common.SetSsmsWindowHandle(shell.SsmsWindowHandle);
				// Notify.Init runs once per process: its toast activation handler goes back for later tests.
				ToastNotificationManagerCompat.OnActivated += Logic.OnToastActivated;
				File.Delete(connectionFile);
				ConnectionInfo.Init();
				File.WriteAllText(settingsFile, settingsBefore);
				Settings.Load();
			}
		});
	}
}
