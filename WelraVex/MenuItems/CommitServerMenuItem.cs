/*
 * Adds a tools-menu entry that commits every version-controlled database on a SQL Server instance,
 * plus its Job Server, in one run. A click asks for confirmation, connects an SMO Server with the
 * parent node's connection string, and opens a progress form whose cancellation token governs the
 * rest of the run. A background pass (moo) collects (version control system, objects) pairs,
 * leaving out targets with no version control or no objects. Those pairs feed concurrent
 * CommitAsync calls, and afterwards each system's FinalLogType picks both its own line on the form
 * and the overall result.
 */
using Framework;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems {
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Naming style is fighting against Microsoft's component instantiation.")]
    public class CommitServerMenuItem : ToolsMenuItemBase, IWinformsMenuHandler {
        /// <summary>
        /// Only sets the caption, with the ampersand marking C as the access key; a failure is
        /// logged rather than thrown.
        /// </summary>
        public CommitServerMenuItem() {
            try {
                Text = "&Commit Entire Instance";
            } catch (Exception e) {
                ExceptionHandler.Log(e, "CommitServerMenuItem.constructor", null, true, true, true);
            }
        }

        /// <summary>
        /// Builds one menu entry wired to item_Click; if building it throws, a disabled placeholder
        /// entry is returned so the menu still gets an item instead of an exception.
        /// </summary>
        public ToolStripItem[] GetMenuItems() {
            try {
                using var p = new Performance("CommitServerMenuItem.GetMenuItems");
                var menuItems = new ToolStripMenuItem(Text);
                menuItems.Click += item_Click;
                menuItems.Image = IconProvider.ToScaledImage(Properties.Resources.ms_BatchCheckIn);
                menuItems.ToolTipText = "Start a full-database commit for every database on this server";
                return new[] { menuItems };
            } catch (Exception e) {
                ExceptionHandler.Log(e, "CommitServerMenuItem.GetMenuItems", null, false, true, true);
                ToolStripMenuItem menuItems = new ToolStripMenuItem("Problem connecting; see WelraVex log");
                menuItems.Enabled = false;
                return new[] { menuItems };
            }
        }

        /// <summary>
        /// Event handlers must return void, so nothing awaits this method; this catch is the only
        /// place exceptions from item_Click_Execute are seen and logged.
        /// </summary>
        private async void item_Click(object sender, EventArgs e) {
            try {
                await item_Click_Execute();
            } catch (Exception exception) {
                ExceptionHandler.Log(exception, "CommitServerMenuItem.item_Click", null, true, true, true);
            }
        }

        private async Task item_Click_Execute() {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitDB, "Server");
            // Any answer other than OK, including closing the box, stops here before any
            // connection is made.
            if (MessageBox.Show("Scanning every database in this SQL Server instance simultaneously will increase server load.  Continue?", "Prepare to unleash the hydra", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.OK) {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentInfo, "CommitServer-No");
                return;
            }
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentInfo, "CommitServer-Yes");

            // The server is named by Parent.Name but connects with Parent's connection string;
            // Connect runs outside the try below, so a connection failure reaches item_Click's log
            // before any progress window exists.
            Server server = new Server(Parent.Name);
            server.ConnectionContext.ConnectionString = Parent.Connection.ConnectionString;
            server.ConnectionContext.Connect();


            // The form hands out the cancellation token through an out parameter, and every
            // cancellation check below uses that token.
            CommitProgressForm progressWindow = new CommitProgressForm($"Full Server Instance Commit - {Parent.Name}", out CancellationToken cancellationToken);
            // Progress<T> captures the synchronization context current when it is created, so
            // reports made from the Task.Run worker are delivered to LogMessage on the UI thread.
            IProgress<CommitProgressForm.ProgressLog> progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            progressWindow.Show();
            SteadyProgress steadyProgress = new SteadyProgress(progress, cancellationToken);
            progress.Report(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Initializing..."));

            try {
                async Task<List<(VersionControlSystem vcs, List<DBObject> data)>> moo() {
                    #region Moo
                    var connections = new List<(VersionControlSystem vcs, List<DBObject> data)>();

                    // Returns null when the target has no version control (no connect prompt is
                    // shown) or when it loads zero objects, so connections only ever holds pairs
                    // with a non-null vcs and at least one object.
                    async Task<(VersionControlSystem vcs, List<DBObject> data)?> activitiyWaiter(Urn urn, ObjectContextMenuGroup objectType) {
                        using var databaseContext = DatabaseContext.Load(urn, Parent.Connection.ConnectionString);
                        // Not disposed here: the commit below still uses it (a Subversion session).
                        var vcs = VersionControlSystem.Load(databaseContext, promptForConnectIfNone: false);
                        if (vcs == null)
                            return null;
                        List<DBObject> listObjects = await DBObject.LoadAsync(objectType, Parent.Connection.ConnectionString, databaseContext);
                        if (listObjects.Count == 0)
                            return null;
                        return (vcs, listObjects);
                    }

                    foreach (Microsoft.SqlServer.Management.Smo.Database db in server.Databases) {
                        // System databases are skipped, as is any database whose state is not
                        // Existing or whose status is not Normal.
                        if (db.IsSystemObject || db.State != SqlSmoState.Existing || db.Status != DatabaseStatus.Normal)
                            continue;
                        // Cancellation is checked once per database before its load starts; a load
                        // already underway runs to completion.
                        cancellationToken.ThrowIfCancellationRequested();
                        // The doubled braces leave a literal {0} in the message text, the same
                        // placeholder the other throbber messages pass to GetConstantThrobber.
                        using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, $"Loading {db.Name}... {{0}}"))) {
                            (VersionControlSystem vcs, List<DBObject> data)? connection = await activitiyWaiter(db.Urn, ObjectContextMenuGroup.Database);
                            if (connection != null)
                                connections.Add(connection.Value);
                        }
                    }

                    // The Job Server has its own try, so an UnsupportedFeatureException there
                    // drops only the Job Server and keeps every database pair already collected.
                    try {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (server.JobServer != null) {
                            using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Loading Job Server... {0}"))) {
                                (VersionControlSystem vcs, List<DBObject> data)? connection = await activitiyWaiter(server.JobServer.Urn, ObjectContextMenuGroup.JobServer);
                                if (connection != null)
                                    connections.Add(connection.Value);
                            }
                        }
                    } catch (UnsupportedFeatureException) {
                        //I don't know why it bothers throwing a fit about jobs here since we're not accessing any properties, so ignoring it here
                        //That said, my best results at capturing an unpublished database with issues have been through the Job Server's submenu
                    }
                    return connections;
                    #endregion
                }
                // Running moo through Task.Run keeps the database scan off the UI thread.
                var connections = await Task.Run(moo);
                // With nothing to commit, the user gets an error box and the form is closed with
                // an Error entry.
                if (connections.Count == 0) {
                    Common.ShowErrorMessageBox("No databases in this instance are connected to version control. Please right-click on a database and select \"Connect to Version Control\" to begin.");
                    await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Error, "No configured databases"));
                    return;
                }

                // Returns false without committing when data is empty or vcs is null;
                // activitiyWaiter already filters out both cases, so every collected pair reaches
                // CommitAsync.
                async Task<bool> Moo2(VersionControlSystem vcs, List<DBObject> data) {
                    if (data.Count == 0 || vcs == null)
                        return false;
                    await vcs.CommitAsync(data, WelraVex.VCS.VersionControlSystem.CommitContext_Type.Database);
                    return true;
                }
                List<Task<bool>> commitTasks;
                using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Starting full-database commits... {0}"))) {
                    // ToList calls Moo2 for every pair right away, so all commits start together;
                    // this throbber covers only the start, not the completion.
                    commitTasks = connections.Select(x => Moo2(x.vcs, x.data)).ToList();
                }
                using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Waiting for commits to complete... {0}"))) {
                    // If a commit throws, awaiting Task.WhenAll rethrows its exception, which
                    // reaches the general catch at the end.
                    await Task.WhenAll(commitTasks).AbortOnCancellation(cancellationToken);
                }

                bool warnings = false;
                bool errors = false;
                foreach ((VersionControlSystem vcs, List<DBObject> data) in connections) {
                    // A pair whose vcs has no FinalLogType gets no line on the form and has no
                    // effect on the overall result.
                    if (!(vcs.FinalLogType.HasValue && data.Count > 0))
                        continue;
                    if (vcs.FinalLogType.HasValue && vcs.FinalLogType.GetValueOrDefault() == CommitProgressForm.MessageType.Warning)
                        warnings = true;
                    if (vcs.FinalLogType.HasValue && vcs.FinalLogType.GetValueOrDefault() == CommitProgressForm.MessageType.Error)
                        errors = true;
                    // For example, a database named Sales whose FinalLogType is Warning is
                    // reported as "Sales finished with warning(s)" with Warning type and sets
                    // warnings; an unlisted type gives an empty verb. The name comes from the
                    // first loaded object.
                    string verb = vcs.FinalLogType switch {
                        CommitProgressForm.MessageType.Warning => "finished with warning(s)",
                        CommitProgressForm.MessageType.Error => "finished with error(s)",
                        CommitProgressForm.MessageType.Complete => "finished successfully",
                        CommitProgressForm.MessageType.Info => "displayed a message",
                        CommitProgressForm.MessageType.Cancel => "was canceled",
                        _ => ""
                    };
                    progress.Report(new CommitProgressForm.ProgressLog(vcs.FinalLogType.Value, $"{data[0].Database} {verb}"));
                }
                // Errors outrank warnings: if one database has an error and another a warning, the
                // summary is Error.
                if (errors) {
                    await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Error, "One or more databases finished with error(s)"));
                } else if (warnings) {
                    await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Warning, "One or more databases finished with warning(s)"));
                } else {
                    await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Complete, "All databases report complete"));
                }
            } catch (OperationCanceledException) {
                // Cancellation is shown on the form and goes no further, so item_Click logs
                // nothing.
                await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Cancel, "Operation canceled"));
                return;
            } catch (Exception exc) {
                // Any other failure is shown on the form and then rethrown, so item_Click also
                // logs it.
                await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Error, exc.Message));
                throw;
            }
        }
        /// <summary>
        /// Returns a fresh instance whose constructor sets the caption again; no state is copied.
        /// </summary>
        public override object Clone() {
            return new CommitServerMenuItem();
        }

        /// <summary>
        /// Left empty because the click is handled by the Click handler attached in GetMenuItems.
        /// </summary>
        protected override void Invoke() {
        }
    }
}
