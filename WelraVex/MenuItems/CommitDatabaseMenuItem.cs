/*
 * Adds a tools menu entry that commits every scripted object of the selected database to version
 * control, or every job when the node is a SQL Agent job node. GetMenuItems builds the entry and
 * wires its Click to item_Click. item_Click awaits item_Click_Execute and logs any failure. The
 * execute step loads the objects for the chosen group and stops with a message if none come back.
 * Otherwise it loads the version control system for the database context and commits the whole
 * list.
 */
using Framework;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Properties;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
    public class CommitDatabaseMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        public CommitDatabaseMenuItem() : base()
        {
            try
            {
                Text = "&Commit Entire Database";
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitDatabaseMenuItem.constructor");
            }
        }

        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (var perf = new Telemetry.Performance("CommitDatabaseMenuItem.GetMenuItems"))
                {
                    // The label is changed on the instance's Text before the menu item copies it,
                    // so job nodes show the jobs wording.
                    if (Parent.IsSqlJob())
                        Text = "&Commit All Jobs";

                    var item = new ToolStripMenuItem(Text);
                    item.ToolTipText = "Save everything to version control";
                    item.Click += new EventHandler(item_Click);
                    item.Image = IconProvider.ToScaledImage(WelraVex.Properties.Resources.ms_BatchCheckIn);
                    return new ToolStripItem[] { item };
                }
            }
            catch (Exception ex)
            {
                // If building the entry fails, a single disabled placeholder is returned instead,
                // so the menu still renders and points the user to the log.
                ExceptionHandler.Log(ex, "CommitDatabaseMenuItem.GetMenuItems", null, false);
                var item = new ToolStripMenuItem("Problem connecting; see WelraVex log");
                item.Enabled = false;
                return new ToolStripItem[] { item };
            }
        }

        /// <summary>
        /// async void is required by the EventHandler signature, and this try/catch is the only
        /// place where exceptions from the awaited work are caught.
        /// </summary>
        private async void item_Click(object sender, EventArgs e)
        {
            try
            {
                await item_Click_Execute();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitDatabaseMenuItem.item_Click", Parent.Connection.ConnectionString);
            }
        }

        private async System.Threading.Tasks.Task item_Click_Execute()
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitDB, null);
            ObjectContextMenuGroup group = ObjectContextMenuGroup.Database;
            VersionControlSystem.CommitContext_Type commitContext = VersionControlSystem.CommitContext_Type.Database;
            // For job nodes only the load group changes, to the jobs list; the commit context
            // stays Database in both cases.
            if (this.Parent.IsSqlJob())
            {
                group = ObjectContextMenuGroup.Jobs_List;
                commitContext = VersionControlSystem.CommitContext_Type.Database;
            }

            var objects = await DBObject.LoadAsync(group, Parent.Connection.ConnectionString, Parent.GetDatabaseContext());
            if (objects.Count == 0)
            {
                Common.ShowInfoMessageBox("No schema objects found in selected database");
                return;
            }

            // A null result means no version control system is available for this context, and
            // then nothing is committed.
            var vcs = VersionControlSystem.Load(Parent.GetDatabaseContext(), true);

            if (vcs != null)
            {
                await vcs.CommitAsync(objects, commitContext);
            }
        }

        public override object Clone()
        {
            return new CommitDatabaseMenuItem();
        }

        /// <summary>
        /// Empty: the action runs through the Click handler wired in GetMenuItems.
        /// </summary>
        protected override void Invoke()
        {

        }
    }
}
