using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EnvDTE;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SqlWorkbench.Interfaces;

namespace Framework
{
	/// <summary>
	/// Hooks Object Explorer for an add-in: passes selection/context changes on through
	/// <see cref="ObjectExplorerCurrentContextChange"/> and puts the menu items configured for a node's type
	/// on that node's context menu.
	/// </summary>
	public class CommandManager
	{
		/// <summary>
		/// Raised on every Object Explorer selection/context change; the sender is SSMS's IContextProvider.
		/// </summary>
		public static event EventHandler ObjectExplorerCurrentContextChange;

		private readonly Assembly _assembly;
		private readonly CommandConfig _config;
		private readonly AddIn _addIn;
		private readonly IObjectExplorerService _objectExplorer;
		private readonly ConditionalWeakTable<INodeInformation, object> _nodesDone = new ConditionalWeakTable<INodeInformation, object>();

		public ILogger Logger { get; set; }

		/// <param name="assembly">Assembly holding the menu item classes named in the config.</param>
		/// <param name="config">Menu items per node type; null adds no menu items.</param>
		public CommandManager(Assembly assembly, CommandConfig config, AddIn addIn)
		{
			_assembly = assembly;
			_config = config;
			_addIn = addIn;
			_objectExplorer = ServiceCache.ServiceProvider?.GetService(typeof(IObjectExplorerService).GUID) as IObjectExplorerService
				?? throw new InvalidOperationException("Object Explorer service not available");
			_objectExplorer.CurrentContextChanged += OnCurrentContextChanged;
		}

		private void OnCurrentContextChanged(object sender, EventArgs e)
		{
			INodeInformation node = null;
			try
			{
				node = _objectExplorer.SelectedNode;
				if (node != null)
					AddMenuItems(node);
			}
			catch (Exception ex)
			{
				Log(ex, "CommandManager.AddMenuItems", node);
			}

			// Each handler runs even when an earlier one throws.
			foreach (EventHandler handler in ObjectExplorerCurrentContextChange?.GetInvocationList() ?? new Delegate[0])
			{
				try
				{
					handler(sender, e);
				}
				catch (Exception ex)
				{
					Log(ex, "CommandManager.ObjectExplorerCurrentContextChange", node);
				}
			}
		}

		/// <summary>
		/// Adds a new instance of each menu item class configured for the node's type, once per node.
		/// </summary>
		private void AddMenuItems(INodeInformation node)
		{
			if (_config == null || _nodesDone.TryGetValue(node, out _))
				return;
			_nodesDone.Add(node, null);

			var nodeType = GetNodeType(node);
			var menuHandler = _objectExplorer.GetMenuHandler(node);
			foreach (var className in _config.Menus.Where(m => m.NodeTypes.Contains(nodeType)).SelectMany(m => m.MenuItems))
			{
				try
				{
					menuHandler.AddChild((ToolsMenuItemBase)Activator.CreateInstance(_assembly.GetType(className, true)));
				}
				catch (Exception ex)
				{
					Log(ex, "CommandManager.AddMenuItems: " + className, node);
				}
			}
		}

		/// <summary>
		/// The Urn type of the node's NavigationContext; for a folder "Folder:" and its Type up to any '['.
		/// </summary>
		private static string GetNodeType(INodeInformation node)
		{
			var urn = new Urn(node.NavigationContext);
			return urn.Type == "Folder" ? "Folder:" + urn.GetAttribute("Type")?.Split('[')[0] : urn.Type;
		}

		private void Log(Exception ex, string context, INodeInformation node)
		{
			Logger?.WriteLog(ex, _addIn?.DTE, context, node?.Connection?.ConnectionString);
		}
	}
}
