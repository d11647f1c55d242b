/*
 * Adds a View History entry that opens the history form for a database, a job server or a single
 * object. It also hands the form a callback that commits the same scope to version control.
 * GetMenuItems enables the entry only when connection info exists for the database context and its
 * repository type is Git or Subversion. History_Click maps the node's URN type to a Database or
 * Item context and builds a DBObject for items. It then passes the connection info, context,
 * callback and object to HistoryForm.Show.
 */
using Framework;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
    public class HistoryMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        public HistoryMenuItem() : base()
        {
            try
            {
                Text = "View &History";
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "HistoryMenuItem.constructor");
            }
        }

        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (var perf = new Telemetry.Performance("HistoryMenuItem.GetMenuItems"))
                {
                    if (DBObject.IsSystemObject(this))
                        return new ToolStripItem[] { };

                    // Connection info is read through the menu handler's target rather than this
                    // instance; a null result means no repository is linked, which leaves the
                    // entry disabled.
                    var conInfo = ConnectionInfo.Load(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext());
                    var item = new ToolStripMenuItem(Text);
                    item.Click += new EventHandler(History_Click);
                    item.Image = IconProvider.ToScaledImage(WelraVex.Properties.Resources.ms_History);
                    item.Enabled = conInfo != null;
                    item.ToolTipText = "View a history of changes";
                    // Any other repository type keeps the entry disabled, with a tooltip that
                    // names the type.
                    if (conInfo != null && conInfo.Type != VersionControlSystem.VCS_Type.Git && conInfo.Type != VersionControlSystem.VCS_Type.Subversion)
                    {
                        item.Enabled = false;
                        item.ToolTipText = string.Format("History not available for the {0} repository type", conInfo.Type);
                    }
                    return new ToolStripItem[] { item };
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "HistoryMenuItem.GetMenuItems", null, false);
                var item = new ToolStripMenuItem("Problem connecting; see WelraVex log");
                item.Enabled = false;
                return new ToolStripItem[] { item };
            }
        }


        private void History_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MenuHistoryClick, null);
                var parent = ((ToolsMenuItemBase)MenuHandler.Target).Parent;

                Urn urn = new Urn(parent.NavigationContext);
                HistoryFormModel.ContextType context;
                // Database and JobServer nodes both get the whole-database history, and every
                // other node type is treated as a single item.
                switch (urn.Type)
                {
                    case "Database":
                        context = HistoryFormModel.ContextType.Database;
                        break;
                    case "JobServer":
                        context = HistoryFormModel.ContextType.Database;
                        break;
                    default:
                        context = HistoryFormModel.ContextType.Item;
                        break;
                }
                var dbCtx = parent.GetDatabaseContext();
                ConnectionInfo info = ConnectionInfo.Load(dbCtx);
                DBObject obj = null;
                // obj stays null in Database context, and the form receives that null as its last
                // argument.
                if (context == HistoryFormModel.ContextType.Item)
                {
                    obj = new DBObject(urn, parent.Connection.ConnectionString, new Urn(parent.Parent.NavigationContext), dbCtx);
                }

                // The callback is an async lambda passed as Action, so it runs as async void.
                // The try/catch around this call does not see its exceptions, so it logs its own.
                HistoryForm.Show(info, context, new Action(async () =>
                {
                  try
                  {
                    // The version control system is loaded when the form invokes the callback, not
                    // when the form opens; a null result means nothing is committed.
                    VersionControlSystem vcs = VersionControlSystem.Load(this.Parent.GetDatabaseContext(), true);
                    if (vcs != null)
                    {

                        // Item context commits just the one object. Database context loads the
                        // whole database, or the jobs list for job nodes, at the moment the
                        // callback runs.
                        if (context == HistoryFormModel.ContextType.Item && obj != null)
                        {
                            await vcs.CommitAsync(new System.Collections.Generic.List<DBObject>() { obj }, VersionControlSystem.CommitContext_Type.Item);
                        }
                        else if (context == HistoryFormModel.ContextType.Database)
                        {
                            ObjectContextMenuGroup group = ObjectContextMenuGroup.Database;
                            if (this.Parent.IsSqlJob())
                                group = ObjectContextMenuGroup.Jobs_List;
                            var objects = await DBObject.LoadAsync(group, parent.Connection.ConnectionString, dbCtx);
                            await vcs.CommitAsync(objects, VersionControlSystem.CommitContext_Type.Database);
                        }
                        else
                        {
                            // This is reached only in Item context with a null object; the throw
                            // goes to the catch below and is only logged.
                            throw new InvalidOperationException("Object information not found or unknown context");
                        }
                    }
                  }
                  catch (Exception ex)
                  {
                      ExceptionHandler.Log(ex, "HistoryMenuItem.History_Click");
                  }
                }), obj);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "WelraVexContextMenu.History_Click", Parent.Connection.ConnectionString);
            }
        }

        public override object Clone()
        {
            return new HistoryMenuItem();
        }

        /// <summary>
        /// Empty: the action runs through History_Click.
        /// </summary>
        protected override void Invoke()
        {

        }



    }
}
