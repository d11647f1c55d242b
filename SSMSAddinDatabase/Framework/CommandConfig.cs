using System.Collections.Generic;
using System.Xml.Serialization;

namespace Framework
{
	/// <summary>
	/// Which menu item classes go on which Object Explorer nodes (read from the add-in's menu.xml).
	/// </summary>
	public class CommandConfig
	{
		[XmlElement("Menu")]
		public List<Menu> Menus { get; set; } = new List<Menu>();

		/// <summary>
		/// Menu item classes (full type names, in menu order) for the node types listed. A node's type is the
		/// Urn type of its NavigationContext; for a folder it is "Folder:" and the folder's Type up to any '['.
		/// </summary>
		public class Menu
		{
			[XmlElement("NodeType")]
			public List<string> NodeTypes { get; set; } = new List<string>();

			[XmlElement("MenuItem")]
			public List<string> MenuItems { get; set; } = new List<string>();
		}
	}
}
