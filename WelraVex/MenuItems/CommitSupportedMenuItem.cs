/*
 * Adds a Commit entry for one Object Explorer node, which is either a single object or a folder
 * whose objects of one type are committed together. GetMenuItems hides the entry for system
 * objects and picks a batch or single-item icon from the node's URN type. The Click handler awaits
 * item_Click_Execute and logs failures. The execute step reads the node URN and either maps a
 * folder's Type attribute to an object group and loads those objects, or wraps the node itself in
 * a one-element list. It then loads the version control system from the first object's database
 * context and commits with the Type or Item commit context.
 */
using Framework;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Properties;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
    public class CommitSupportedMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        public CommitSupportedMenuItem() : base()
        {
            try
            {
                Text = "&Commit";
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitSupportedMenuItem.constructor");
            }
        }

        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (var perf = new Telemetry.Performance("CommitSupportedMenuItem.GetMenuItems"))
                {
                    // System objects get an empty array, so no entry appears for them at all.
                    if (DBObject.IsSystemObject(this))
                        return new ToolStripItem[] { };

                    var item = new ToolStripMenuItem(Text);
                    item.Click += new EventHandler(item_Click);

                    Urn urn = new Urn(Parent.NavigationContext);
                    // Folder nodes get the batch icon because they commit many objects; any other
                    // URN type gets the single-item icon.
                    if (urn.Type.Equals("Folder"))
                        item.Image = IconProvider.ToScaledImage(WelraVex.Properties.Resources.ms_BatchCheckIn);
                    else
                        item.Image = IconProvider.ToScaledImage(WelraVex.Properties.Resources.ms_CheckInItem);

                    item.ToolTipText = "Save this object's script to version control";

                    return new ToolStripItem[] { item };
                }
            }
            catch (Exception ex)
            {
                // Failures yield one disabled placeholder entry instead of letting the exception
                // reach the menu host.
                ExceptionHandler.Log(ex, "CommitSupportedMenuItem.GetMenuItems", null, false);
                var item = new ToolStripMenuItem("Problem connecting; see WelraVex log");
                item.Enabled = false;
                return new ToolStripItem[] { item };
            }
        }

        private async void item_Click(object sender, EventArgs e)
        {
            try
            {
                await item_Click_Execute();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitSupportedMenuItem.item_Click", Parent.Connection.ConnectionString);
            }
        }

        private async System.Threading.Tasks.Task item_Click_Execute()
        {
            var urn = new Urn(Parent.NavigationContext);
            List<Database.DBObject> objects;
            VersionControlSystem.CommitContext_Type context;
            // A Folder URN marks a list node, and its Type attribute names the kind of child
            // object it holds.
            if (urn.Type.Equals("Folder"))
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitFolder, null);
                context = VersionControlSystem.CommitContext_Type.Type;
                // This starting value is always replaced: every case assigns its own group, and
                // the default branch either assigns one or throws.
                var group = ObjectContextMenuGroup.Tables_List;
                switch (urn.GetAttribute("Type"))
                {
                    case "Table":
                        group = ObjectContextMenuGroup.Tables_List;
                        break;
                    case "View":
                        group = ObjectContextMenuGroup.Views_List;
                        break;
                    case "StoredProcedure":
                        group = ObjectContextMenuGroup.StoredProcedures_List;
                        break;
                    case "Sequence":
                        group = ObjectContextMenuGroup.Sequences_List;
                        break;
                    case "Synonym":
                        group = ObjectContextMenuGroup.Synonyms_List;
                        break;
                    case "UserDefinedTableType":
                        group = ObjectContextMenuGroup.UserDefinedTableTypes_List;
                        break;
                    case "UserDefinedDataType":
                        group = ObjectContextMenuGroup.UserDefinedDataTypes_List;
                        break;
                    case "DdlTrigger":
                        group = ObjectContextMenuGroup.DatabaseTriggers_List;
                        break;
                    case "SqlAssembly":
                        group = ObjectContextMenuGroup.Assemblies_List;
                        break;
                    case "Job":
                        group = ObjectContextMenuGroup.Jobs_List;
                        break;
                    default:
                        // For function folders, the text before the first '[' of the Type
                        // attribute must be UserDefinedFunction. If the text after the last '['
                        // contains 1, scalar functions are chosen; if it contains 2, table-valued
                        // functions are chosen. When both digits appear, the scalar test runs
                        // first and wins. Any other value throws, and the Click handler catches
                        // and logs it.
                        if (urn.GetAttribute("Type") != null && urn.GetAttribute("Type").Split('[')[0] == "UserDefinedFunction" && urn.GetAttribute("Type").Split('[').Last().Contains("1"))
                            group = ObjectContextMenuGroup.ScalarValuedFunctions_List;
                        else if (urn.GetAttribute("Type") != null && urn.GetAttribute("Type").Split('[')[0] == "UserDefinedFunction" && urn.GetAttribute("Type").Split('[').Last().Contains("2"))
                            group = ObjectContextMenuGroup.TableValuedFunctions_List;
                        else
                            throw new NotImplementedException("Folder type not recognized: " + urn.GetAttribute("Type"));
                        break;
                }
                objects = await DBObject.LoadAsync(group, Parent.Connection.ConnectionString, Parent.GetDatabaseContext());
            }
            else
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitItem, null);
                context = VersionControlSystem.CommitContext_Type.Item;
                // The one object is built from the node's URN, its parent node's URN and the
                // database context taken from the navigation context.
                objects = new List<Database.DBObject> { new DBObject(urn, Parent.Connection.ConnectionString, new Urn(Parent.Parent.NavigationContext), Parent.GetDatabaseContext(DatabaseContext.Context_Type.NavigationContext)) };
            }

            // The item path always yields exactly one object, so this message can only appear for
            // an empty folder.
            if (objects.Count == 0)
            {
                Common.ShowInfoMessageBox("No objects found under selected folder");
                return;
            }


            // The version control system comes from the first object's context, so the list is
            // assumed to hold objects of one database; it is non-empty here.
            var vcs = VersionControlSystem.Load(objects.First().DatabaseContext, true);
            if (vcs != null)
            {
                await vcs.CommitAsync(objects, context);
            }
        }

        public override object Clone()
        {
            return new CommitSupportedMenuItem();
        }

        /// <summary>
        /// Empty: the work is done by the Click handler attached in GetMenuItems.
        /// </summary>
        protected override void Invoke()
        {

        }
    }
}
