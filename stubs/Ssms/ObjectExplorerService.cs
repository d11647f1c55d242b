// Stand-in for the part of SSMS's SqlWorkbench.Interfaces through which an add-in framework reaches Object Explorer:
// the selected node, the selection/context change, and each node's context menu. The host implements the service
// and answers it from ServiceCache.ServiceProvider under the interface's guid.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SqlWorkbench.Interfaces
{
	[Guid("5C2E4E5B-9E1D-4C47-8B8A-2B1E3F6A7D10")]
	public interface IObjectExplorerService
	{
		INodeInformation SelectedNode { get; }

		/// <summary>Raised when the selection or its context changes; the sender is an IContextProvider.</summary>
		event EventHandler CurrentContextChanged;

		NodeMenuHandler GetMenuHandler(INodeInformation node);
	}

	/// <summary>The context menu of one node: the entries added to it, in order.</summary>
	public sealed class NodeMenuHandler
	{
		private readonly List<ToolsMenuItemBase> _items = new List<ToolsMenuItemBase>();
		private readonly INodeInformation _node;

		public NodeMenuHandler(INodeInformation node) => _node = node;

		public IReadOnlyList<ToolsMenuItemBase> Items => _items;

		public void AddChild(ToolsMenuItemBase item)
		{
			item.Parent = _node;
			_items.Add(item);
		}

		/// <summary>Runs an entry that was clicked.</summary>
		public void Invoke(ToolsMenuItemBase item) => item.Invoke();
	}
}
