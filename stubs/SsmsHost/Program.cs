// Stand-in for SQL Server Management Studio, which can't run here: a small host that does SSMS's part for the add-in
// and no more. Object Explorer over the SQL Server stand-in (SSMS-shaped Urns, contexts and connection info), context
// menus from the entries the add-in put on a node, a Tools menu with the add-in's commands, query windows, the DTE
// automation objects the add-in touches, and the add-in itself (WelraVex.Connect) loaded and unloaded as SSMS does.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using SqlWorkbench.Interfaces;
using Database = Microsoft.SqlServer.Management.Smo.Database;
using Window = EnvDTE.Window;

namespace SsmsHost
{
	internal static class Program
	{
		/// <param name="args">Servers to connect Object Explorer to (default: localhost, the stand-in's sample server).</param>
		[STAThread]
		private static void Main(string[] args)
		{
			// The Windows programs the add-in starts (cmd.exe, notepad.exe) are found in stand-ins/.
			var standIns = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-ins");
			Environment.SetEnvironmentVariable("PATH", standIns + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

			Application.EnableVisualStyles();
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			ThreadHelper.JoinableTaskContext = new JoinableTaskContext();
			Application.Run(new MainWindow(args.Length > 0 ? args : new[] { "localhost" }));
		}
	}

	/// <summary>The main window: Object Explorer, query windows, Tools menu; it loads the add-in once shown.</summary>
	internal sealed class MainWindow : Form, IObjectExplorerService, IServiceProviderWithGuid, IScriptFactory, IExtensibilityModel
	{
		private const string AddInAssembly = "WelraVex", AddInClass = "WelraVex.Connect";

		private readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
		private readonly TabControl _documents = new TabControl { Dock = DockStyle.Fill };
		private readonly ToolStripMenuItem _tools = new ToolStripMenuItem("&Tools");
		private readonly ContextMenuStrip _nodeMenu = new ContextMenuStrip();
		private readonly DTE2 _dte;
		private IDTExtensibility2 _connect;
		private Array _custom = new object[0];
		private int _queryCount;

		public MainWindow(string[] servers)
		{
			Text = "SQL Server Management Studio (stand-in)";
			Size = new Size(1100, 720);
			var split = new SplitContainer { Dock = DockStyle.Fill };
			split.Panel1.Controls.Add(_tree);
			split.Panel1.Controls.Add(new Label { Text = "Object Explorer", Dock = DockStyle.Top, Height = 20 });
			split.Panel2.Controls.Add(_documents);
			var menu = new MenuStrip();
			menu.Items.Add(new ToolStripMenuItem("&File", null,
				new ToolStripMenuItem("&New Query", null, (s, e) => CreateNewBlankScript(ScriptType.Sql)),
				new ToolStripMenuItem("E&xit", null, (s, e) => Close())));
			menu.Items.Add(_tools);
			Controls.Add(split);
			Controls.Add(menu);
			MainMenuStrip = menu;
			split.SplitterDistance = 360;

			_tools.DropDownOpening += (s, e) => QueryCommandStatus();
			_tree.AfterSelect += (s, e) => CurrentContextChanged?.Invoke(e.Node, EventArgs.Empty);
			_tree.NodeMouseClick += (s, e) =>
			{
				if (e.Button != MouseButtons.Right)
					return;
				_tree.SelectedNode = e.Node;
				ShowNodeMenu((OeNode)e.Node, e.Location);
			};

			// Only the first four arguments of AddNamedCommand2 are read; the bitmap, status,
			// style and control-type arguments are ignored. The command is also put straight onto
			// the Tools menu here, whereas the DTE's AddNamedCommand2 only creates the command and
			// leaves placing menu controls to the add-in.
			var commands = Automation.Make<Commands2>(("AddNamedCommand2", a => AddCommand((AddIn)a[0], (string)a[1], (string)a[2], (string)a[3])));
			var mainWindow = Automation.Make<Window>(("get_HWnd", a => Handle));
			// This DTE answers only MainWindow, Commands and ActiveDocument. Every other DTE2
			// member throws NotImplementedException through the Automation proxy, unlike SSMS's
			// full automation object.
			_dte = Automation.Make<DTE2>(("get_MainWindow", a => mainWindow), ("get_Commands", a => commands), ("get_ActiveDocument", a => ActiveDocument()));

			ServiceCache.ServiceProvider = this;
			ServiceCache.ScriptFactory = this;
			ServiceCache.ExtensibilityModel = this;

			foreach (var server in servers)
				ConnectObjectExplorer(server);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			try
			{
				// As SSMS does for a registered add-in: make the class by name, connect it, then tell it start-up is done.
				_connect = (IDTExtensibility2)Activator.CreateInstance(AddInAssembly, AddInClass).Unwrap();
				var addIn = Automation.Make<AddIn>(("get_ProgID", a => AddInClass), ("get_Name", a => AddInAssembly), ("get_DTE", a => _dte), ("get_Object", a => _connect));
				_connect.OnConnection(_dte, ext_ConnectMode.ext_cm_Startup, addIn, ref _custom);
				_connect.OnStartupComplete(ref _custom);
			}
			catch (Exception ex)
			{
				_connect = null;
				MessageBox.Show(this, $"The add-in {AddInClass} failed to load:\n{ex}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			_connect?.OnBeginShutdown(ref _custom);
			base.OnFormClosing(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_connect?.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
			base.OnFormClosed(e);
		}

		// ---- Object Explorer ----

		public event EventHandler CurrentContextChanged;

		public INodeInformation SelectedNode => _tree.SelectedNode as OeNode;

		public NodeMenuHandler GetMenuHandler(INodeInformation node) => ((OeNode)node).Menu;

		/// <summary>
		/// Only the Object Explorer service's guid returns a service, and any other guid returns
		/// null, whereas SSMS's service provider serves many more services.
		/// </summary>
		public object GetService(Guid serviceGuid) => serviceGuid == typeof(IObjectExplorerService).GUID ? this : null;

		/// <summary>Connects Object Explorer to a server: its databases with their object folders, and SQL Server Agent.</summary>
		private void ConnectObjectExplorer(string serverName)
		{
			try
			{
				var info = new SqlConnectionInfoWithConnection(serverName);
				// As SSMS's Object Explorer: the server's connection stays open while it is connected.
				info.ServerConnection.Connect();
				var server = new Server(info.ServerConnection);
				var urn = $"Server[@Name='{Q(serverName)}']";
				var root = Add(_tree.Nodes, serverName, serverName, urn, urn, info);
				var databases = Folder(root, "Databases", "Databases", "Database");
				var systemDatabases = Folder(databases, "System Databases", "SystemDatabases", "SystemDatabase");
				foreach (var db in server.Databases)
					AddDatabase(db.IsSystemObject ? systemDatabases : databases, urn, db);
				try
				{
					var jobServer = server.JobServer;
					var agent = Add(root.Nodes, "SQL Server Agent", "JobServer", urn + "/JobServer", urn + "/JobServer", info);
					Objects(Folder(agent, "Jobs", "Jobs", "Job"), "Job", agent.Context, jobServer.Jobs.Select(j => (j.Name, (string)null)));
				}
				catch (UnsupportedFeatureException)
				{
					// Editions without SQL Server Agent (Express) show no Agent node.
				}
				root.Expand();
				databases.Expand();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, $"Cannot connect to {serverName}:\n{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void AddDatabase(OeNode parent, string serverUrn, Database db)
		{
			var urn = $"{serverUrn}/Database[@Name='{Q(db.Name)}']";
			var node = Add(parent.Nodes, db.Name, db.Name, urn, urn, parent.Connection);
			IEnumerable<(string, string)> Rows(string sql) =>
				db.ExecuteWithResults(sql).Tables[0].Rows.Cast<DataRow>().Select(r => ((string)r["name"], r.Table.Columns.Contains("schema_name") ? (string)r["schema_name"] : null));
			string ObjectsOfType(string types) =>
				"SELECT o.name, s.name AS schema_name FROM sys.objects o INNER JOIN sys.schemas s ON s.schema_id = o.schema_id " +
				$"WHERE o.is_ms_shipped = 0 AND o.type IN ({types}) ORDER BY s.name, o.name";
			string UserTypes(int tableTypes) =>
				"SELECT t.name, s.name AS schema_name FROM sys.types t INNER JOIN sys.schemas s ON s.schema_id = t.schema_id " +
				$"WHERE t.is_user_defined = 1 AND t.is_table_type = {tableTypes} ORDER BY s.name, t.name";

			Objects(Folder(node, "Tables", "Tables", "Table"), "Table", urn, Rows(ObjectsOfType("'U'")));
			Objects(Folder(node, "Views", "Views", "View"), "View", urn, Rows(ObjectsOfType("'V'")));
			Objects(Folder(node, "Synonyms", "Synonyms", "Synonym"), "Synonym", urn, Rows(ObjectsOfType("'SN'")));
			var programmability = Folder(node, "Programmability", "Programmability", "Programmability");
			Objects(Folder(programmability, "Stored Procedures", "StoredProcedures", "StoredProcedure"), "StoredProcedure", urn, Rows(ObjectsOfType("'P'")));
			var functions = Folder(programmability, "Functions", "Functions", "Functions");
			Objects(Folder(functions, "Table-valued Functions", "TableValuedFunctions", "UserDefinedFunction[@FunctionType='2']"), "UserDefinedFunction", urn, Rows(ObjectsOfType("'IF', 'TF'")));
			Objects(Folder(functions, "Scalar-valued Functions", "ScalarValuedFunctions", "UserDefinedFunction[@FunctionType='1']"), "UserDefinedFunction", urn, Rows(ObjectsOfType("'FN'")));
			Objects(Folder(programmability, "Database Triggers", "DatabaseTriggers", "DdlTrigger"), "DdlTrigger", urn,
				Rows("SELECT name FROM sys.triggers WHERE parent_class = 0 AND is_ms_shipped = 0 ORDER BY name"));
			Objects(Folder(programmability, "Assemblies", "Assemblies", "SqlAssembly"), "SqlAssembly", urn,
				Rows("SELECT name FROM sys.assemblies WHERE is_user_defined <> 0 ORDER BY name"));
			var types = Folder(programmability, "Types", "Types", "Types");
			Objects(Folder(types, "User-Defined Data Types", "UserDefinedDataTypes", "UserDefinedDataType"), "UserDefinedDataType", urn, Rows(UserTypes(0)));
			Objects(Folder(types, "User-Defined Table Types", "UserDefinedTableTypes", "UserDefinedTableType"), "UserDefinedTableType", urn, Rows(UserTypes(1)));
			Objects(Folder(programmability, "Sequences", "Sequences", "Sequence"), "Sequence", urn, Rows(ObjectsOfType("'SO'")));
		}

		/// <summary>Object nodes: NavigationContext goes through the folders, Context is the object's own Urn.</summary>
		private static void Objects(OeNode folder, string type, string ownerUrn, IEnumerable<(string name, string schema)> objects)
		{
			foreach (var (name, schema) in objects)
			{
				var segment = $"{type}[@Name='{Q(name)}'" + (schema == null ? "]" : $" and @Schema='{Q(schema)}']");
				Add(folder.Nodes, schema == null ? name : schema + "." + name, name, folder.NavigationContext + "/" + segment, ownerUrn + "/" + segment, folder.Connection);
			}
		}

		private static OeNode Folder(OeNode parent, string text, string name, string type)
		{
			var urn = $"{parent.NavigationContext}/Folder[@Name='{Q(name)}' and @Type='{Q(type)}']";
			return Add(parent.Nodes, text, name, urn, urn, parent.Connection);
		}

		private static OeNode Add(TreeNodeCollection nodes, string text, string name, string navigationContext, string context, SqlOlapConnectionInfoBase connection)
		{
			var node = new OeNode(text, name, navigationContext, context, connection);
			nodes.Add(node);
			return node;
		}

		private static string Q(string value) => value.Replace("'", "''");

		/// <summary>The node's context menu: the add-in's entries (their own WinForms items, or Text that runs Invoke).</summary>
		private void ShowNodeMenu(OeNode node, Point location)
		{
			_nodeMenu.Items.Clear();
			foreach (var item in node.Menu.Items)
			{
				try
				{
					if (item is IWinformsMenuHandler winforms)
						_nodeMenu.Items.AddRange(winforms.GetMenuItems());
					else
						_nodeMenu.Items.Add(item.Text, null, (s, e) => node.Menu.Invoke(item));
				}
				catch (Exception ex)
				{
					// An entry that fails to build is left out of the menu.
					Console.Error.WriteLine($"Menu entry {item.GetType().FullName} failed: {ex}");
				}
			}
			if (_nodeMenu.Items.Count > 0)
				_nodeMenu.Show(_tree, location);
		}

		// ---- Tools menu: the add-in's named commands, run through its IDTCommandTarget ----

		private object AddCommand(AddIn addIn, string name, string buttonText, string tooltip)
		{
			var fullName = addIn.ProgID + "." + name;
			if (_tools.DropDownItems.ContainsKey(fullName))
				throw new ArgumentException($"Command {fullName} already exists.");
			_tools.DropDownItems.Add(new ToolStripMenuItem(buttonText, null, (s, e) => ExecCommand(fullName)) { Name = fullName, ToolTipText = tooltip });
			return Automation.Make<Command>(("get_Name", a => fullName));
		}

		private void QueryCommandStatus()
		{
			foreach (ToolStripItem item in _tools.DropDownItems)
			{
				var status = vsCommandStatus.vsCommandStatusUnsupported;
				object text = null;
				(_connect as IDTCommandTarget)?.QueryStatus(item.Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
				item.Visible = (status & vsCommandStatus.vsCommandStatusSupported) != 0;
				item.Enabled = (status & vsCommandStatus.vsCommandStatusEnabled) != 0;
			}
		}

		private void ExecCommand(string fullName)
		{
			object varIn = null, varOut = null;
			var handled = false;
			(_connect as IDTCommandTarget)?.Exec(fullName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
		}

		// ---- Query windows ----

		public object CreateNewBlankScript(ScriptType scriptType)
		{
			// scriptType is ignored. Every call opens the same kind of plain text tab, numbered
			// SQLQuery1.sql, SQLQuery2.sql and so on, unlike SSMS, which opens an editor for the
			// requested script type.
			var window = new QueryWindow($"SQLQuery{++_queryCount}.sql");
			_documents.TabPages.Add(window);
			_documents.SelectedTab = window;
			return window;
		}

		object IExtensibilityModel.Application => _dte;

		/// <summary>DTE's ActiveDocument: the selected query window, whose text document inserts at its end point.</summary>
		private Document ActiveDocument()
		{
			if (!(_documents.SelectedTab is QueryWindow window))
				return null;
			var editPoint = Automation.Make<EditPoint>(("Insert", a => { window.Insert((string)a[0]); return null; }));
			var endPoint = Automation.Make<TextPoint>(("CreateEditPoint", a => editPoint));
			var textDocument = Automation.Make<TextDocument>(("get_EndPoint", a => endPoint));
			// Object ignores its model-kind argument and always returns the text document. Name is
			// the tab title, so it carries the " (SQLCMD)" suffix while that mode is on, unlike an
			// SSMS document name.
			return Automation.Make<Document>(("get_Name", a => window.Text), ("Object", a => textDocument));
		}
	}

	/// <summary>An Object Explorer node; its current context is what SSMS hands out on a selection change.</summary>
	internal sealed class OeNode : TreeNode, INodeInformation, IContextProvider
	{
		private NodeMenuHandler _menu;

		public OeNode(string text, string name, string navigationContext, string context, SqlOlapConnectionInfoBase connection) : base(text)
		{
			Name = name;
			InvariantName = name;
			NavigationContext = navigationContext;
			Context = context;
			Connection = connection;
		}

		public string InvariantName { get; }

		public string Context { get; }

		public string NavigationContext { get; }

		public SqlOlapConnectionInfoBase Connection { get; }

		INodeInformation INodeInformation.Parent => Parent as OeNode;

		public NodeMenuHandler Menu => _menu ??= new NodeMenuHandler(this);

		public IDictionary<string, object> CurrentContext => new Dictionary<string, object>
		{
			["ssms:ConnectionInfo"] = Connection,
			["ssms:UrnPath"] = Context,
			["ssms:UrnPathSkeleton"] = Skeleton(Context),
		};

		/// <summary>The Urn's types without their filters: Server[@Name='s']/Database[@Name='d'] gives Server/Database.</summary>
		private static string Skeleton(string urn)
		{
			var skeleton = new StringBuilder();
			int depth = 0;
			bool quoted = false;
			foreach (var c in urn)
			{
				if (depth > 0 && c == '\'')
					quoted = !quoted;
				else if (!quoted && c == '[')
					depth++;
				else if (!quoted && c == ']')
					depth--;
				else if (depth == 0)
					skeleton.Append(c);
			}
			return skeleton.ToString();
		}
	}

	/// <summary>
	/// A query window. SQLCMD mode and OLE SQL scripting are private settings that an add-in switches on by reflection.
	/// </summary>
	internal sealed class QueryWindow : TabPage
	{
		private readonly string _name;
		/// <summary>
		/// The editor is a plain TextBox that can neither execute its text nor show results, unlike
		/// an SSMS query window.
		/// </summary>
		private readonly TextBox _editor = new TextBox
		{
			Multiline = true, AcceptsReturn = true, AcceptsTab = true, WordWrap = false, ScrollBars = ScrollBars.Both,
			Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10),
		};
		private bool _sqlCmdMode;

		public QueryWindow(string name) : base(name)
		{
			_name = name;
			Controls.Add(_editor);
		}

		private bool IsWithOleSQLScripting { get; set; }

		/// <summary>
		/// Switching SQLCMD mode here only changes the tab title and has no effect on how the text
		/// is handled. IsWithOleSQLScripting is stored and has no effect at all.
		/// </summary>
		private bool IsSqlCmdMode
		{
			get => _sqlCmdMode;
			set
			{
				_sqlCmdMode = value;
				Text = value ? _name + " (SQLCMD)" : _name;
			}
		}

		public void Insert(string text) => _editor.AppendText(text);
	}
}
