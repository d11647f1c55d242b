/*
 * Adds a menu entry for setting up or editing a version control connection for the parent's
 * database context. GetMenuItems builds one menu item whose label depends on whether saved
 * connection info loads for that context, and attaches item_Click to it. A click shows the
 * settings dialog, asks whether to commit now, loads the database or job objects, and commits them
 * through the loaded version control client. Exceptions at each stage are logged rather than
 * rethrown.
 */
using Framework;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;
using WelraVex.Properties;

namespace WelraVex.MenuItems
{
    public class DatabaseSetupMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        public DatabaseSetupMenuItem()
        {
            try
            {
                Text = "Connect to &Version Control";
            }
            catch (Exception)
            {

            }
        }

        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (var p = new Performance("DatabaseSetupMenuItem.GetMenuItems"))
                {
                    // Reset on every call, because Text is instance state: once set to the edit
                    // label, it would otherwise stay even when no connection info loads.
                    Text = "Connect to &Version Control";

                    // If the database is already configured
                    if (ConnectionInfo.Load(Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context)) != null)
                    {
                        Text = "Edit &Version Control Connection";
                    }

                    // Created after the label is chosen, so the item shows the connect or edit
                    // wording.
                    var item = new ToolStripMenuItem(Text);
                    item.Click += item_Click;
                    item.Image = IconProvider.ToScaledImage(Resources.ms_SourceControlManager);

                    return new[]
                    {
                        item
                    };
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DatabaseSetupMenuItem.GetMenuItems", null, false, true, true);
                // On any failure the menu still gets exactly one entry, disabled so it cannot be
                // clicked.
                var item = new ToolStripMenuItem("Problem connecting; see WelraVex log");
                item.Enabled = false;
                return new []
                {
                    item
                };
            }
        }

        /// <summary>
        /// Exceptions from an async void handler cannot reach the caller, so they are caught and
        /// logged here.
        /// </summary>
        async void item_Click(object sender, EventArgs e)
        {
            try
            {
                await item_Click_Execute();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DatabaseSetupMenuItem.item_Click", null, true, true, true);
            }
        }

        async Task item_Click_Execute()
        {
            try
            {
                // Determine what type of connection we're making
                var context = Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context);

                // Do the user interface parts of setup
                if (!VersionControlSystem.ShowSettingsDialog(context))
                {
                    // When the dialog returns false, no prompt is shown and nothing is committed.
                    return;
                }

                var message = "Commit entire database now?";

                // Job contexts change both the prompt wording and, further down, the object group
                // that is loaded.
                if (Parent.IsSqlJob())
                {
                    message = "Commit jobs now?";
                }

                var result = MessageBox.Show($"Successfully configured version control for [{context.BaseComponentName}\\{context.DatabaseName}]\n{message}", "WelraVex", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);

                Telemetry.Telemetry.Log(result == DialogResult.Yes ? Telemetry.Telemetry.Type.VCSDBSetupCommitYes : Telemetry.Telemetry.Type.VCSDBSetupCommitNo);

                if (result == DialogResult.Yes)
                {
                    var groupType = ObjectContextMenuGroup.Database;

                    if (Parent.IsSqlJob())
                    {
                        groupType = ObjectContextMenuGroup.Jobs_List;
                    }

                    var dbItems = await DBObject.LoadAsync(groupType, Parent.Connection.ConnectionString, context);

                    // An empty result stops here with an info message, so no commit is attempted.
                    if (dbItems.Count == 0)
                    {
                        Common.ShowInfoMessageBox("No schema objects found in selected database");
                        return;
                    }

                    // Commit the database
                    var client = VersionControlSystem.Load(Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context), true);

                    // A null client skips the commit without any message.
                    if (client != null)
                    {
                        await client.CommitAsync(dbItems, VersionControlSystem.CommitContext_Type.Database);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DatabaseSetupMenuItem.item_Click", null, true, true, true);
            }
        }

        /// <summary>
        /// Returns a fresh instance with the default label rather than copying the current Text.
        /// </summary>
        public override object Clone()
        {
            return new DatabaseSetupMenuItem();
        }

        /// <summary>
        /// Clicks are handled by item_Click, attached in GetMenuItems, rather than here.
        /// </summary>
        protected override void Invoke()
        {
        }
    }
}
