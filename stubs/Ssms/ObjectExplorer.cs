// Stand-in for the Object Explorer types of the SSMS SDK (SqlWorkbench.Interfaces.dll, shipped only with SSMS):
// the node, menu item and menu handler members the add-in calls. The host (stubs/SsmsHost) fills them.
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
	/// <summary>A node of the Object Explorer tree.</summary>
	public interface INodeInformation
	{
		string Name { get; }

		/// <summary>The node's name independent of the display language (folders: e.g. "StoredProcedures").</summary>
		string InvariantName { get; }

		/// <summary>Urn of the object the node stands for.</summary>
		string Context { get; }

		/// <summary>Urn of the node's place in the tree, folders included.</summary>
		string NavigationContext { get; }

		SqlOlapConnectionInfoBase Connection { get; }

		INodeInformation Parent { get; }
	}

	/// <summary>What a context menu entry acts for.</summary>
	public interface IMenuHandler
	{
		object Target { get; }
	}

	/// <summary>A menu entry that supplies its own WinForms items when the menu opens.</summary>
	public interface IWinformsMenuHandler
	{
		ToolStripItem[] GetMenuItems();
	}

	/// <summary>
	/// An entry of a node's context menu. It belongs to the node it was added to (<see cref="Parent"/>);
	/// its handler's target is the entry itself.
	/// </summary>
	public abstract class ToolsMenuItemBase : IMenuHandler
	{
		public string Text { get; set; }

		public INodeInformation Parent { get; internal set; }

		public IMenuHandler MenuHandler => this;

		object IMenuHandler.Target => this;

		/// <summary>Runs when the entry is clicked (entries without their own WinForms items).</summary>
		protected internal abstract void Invoke();

		public abstract object Clone();
	}
}
