/*
 * Builds a WelraVex submenu for SQL Server Management Studio Object Explorer nodes and runs the
 * repository actions it offers. GetMenuItems reads the node's URN and the database's saved
 * version-control connection, then chooses items by node type and repository kind. Diff, Undo,
 * Merge, Open, Lock and custom-command clicks log a start event and pass a lambda to
 * RepoOperationSingle or RepoOperation. Those open a progress window, load database objects and
 * their repository files, run the lambda, and close the window as complete, error, warning or
 * canceled. Script results open in a new query window through CreateNewScriptWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SSMSAddin.Utilities;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Properties;

namespace WelraVex.MenuItems
{
    /// <summary>
    /// Menu item shown in the Object Explorer context menu. Its real commands are the dropdown
    /// items built in GetMenuItems.
    /// </summary>
    public class WelraVexContextMenu : ToolsMenuItemBase, IWinformsMenuHandler
    {
        /// <summary>
        /// The ampersand marks W as the menu mnemonic. The same Text becomes the submenu caption in
        /// GetMenuItems.
        /// </summary>
        public WelraVexContextMenu() { try { Text = "&WelraVex"; } catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.constructor", null); } }

        /// <summary>
        /// Returns one top-level item holding the dropdown, or an empty array for system objects.
        /// For example, a table in a Subversion database yields Lock, separator, Undo, Diff,
        /// separator, Open Latest and Merge Latest. Any exception is logged and replaced by a
        /// single disabled "Problem connecting" item, so the context menu still opens.
        /// </summary>
        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                // The using block disposes the timing scope on every exit, including the early
                // return for system objects.
                using (new Telemetry.Performance("WelraVexContextMenu.GetMenuItems", null))
                {
                if (DBObject.IsSystemObject(this)) return new ToolStripItem[] { }; // don't show WelraVex menu stuff for system-level objects

                var welraVexMenu = new ToolStripMenuItem(Text) { Image = Utils.IconProvider.ToScaledImage(Resources.welravex) };

                // get info from this node
                var navigationContext = new Urn(Parent.NavigationContext);
                // The database context comes from the menu handler's target node. It is used only
                // to look up the saved connection info.
                var dbContext = ((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context);

                // get WelraVex info from this DB
                var connection = VCS.ConnectionInfo.Load(dbContext);

                bool connectedToVersionControl = (connection != null); // this may be null here

                // database-level things to do
                if (navigationContext.Type == "Database")
                {
                    // Deploy is offered on every database node, even without a loaded connection.
                    // The deploy form receives the database context directly.
                    welraVexMenu.DropDownItems.Add(new ToolStripMenuItem("&Deploy Changes (experimental)", Utils.IconProvider.ToScaledImage(Resources.ms_StoredPackage), Deploy_Click));
                    // Branch switching is Git-only. The null-conditional makes a missing
                    // connection compare unequal, so the item is hidden.
                    if (connection?.Type == VCS.VersionControlSystem.VCS_Type.Git)
                    {
                        welraVexMenu.DropDownItems.Add(new ToolStripMenuItem("&Switch/Create Branch", Utils.IconProvider.ToScaledImage(Resources.ms_Branch), Switch_Click));
                    }
                }
                // individual object things to do
                else
                {
                    // Show custom commands for folders
                    if (connection?.Type == VCS.VersionControlSystem.VCS_Type.Folder)
                    {
                        // Each configured command gets its own item. The lambda captures the
                        // connection and that command, so a click runs the matching command.
                        // CustomCommand_Click catches its own exceptions, which keeps this async
                        // event handler from throwing.
                        connection.CustomCommands.ForEach(cmd => welraVexMenu.DropDownItems.Add(new ToolStripMenuItem(cmd.Name, Utils.IconProvider.ToScaledImage(Resources.ms_BatchFile), async (sender, e) => await CustomCommand_Click(connection, cmd))));
                        welraVexMenu.DropDownItems.Add(new ToolStripSeparator());
                    }
                    // Lock is added only for Subversion. Lock_Click_Execute rejects any other
                    // repository kind.
                    if (connection?.Type == VCS.VersionControlSystem.VCS_Type.Subversion)
                    {
                        welraVexMenu.DropDownItems.Add(new ToolStripMenuItem("&Lock", Utils.IconProvider.ToScaledImage(Resources.ms_Lock), Lock_Click) { ToolTipText = "Toggle the SVN lock for this object" });
                        welraVexMenu.DropDownItems.Add(new ToolStripSeparator());
                    }

                    // These items are built as a list so Undo can be prepended and all of them can
                    // be disabled together below.
                    var repoItems = new List<ToolStripItem>()
                    {
                        new ToolStripMenuItem("&Diff", Utils.IconProvider.ToScaledImage(Resources.ms_Compare), Diff_Click) { ToolTipText = "Compare this object's current database script with the most recent script in the repository" },
                        new ToolStripSeparator(),
                        new ToolStripMenuItem("&Open Latest from Repo", Utils.IconProvider.ToScaledImage(Resources.ms_OpenTopic), Open_Click) { ToolTipText = "Fetch the most recently-committed script for this object from the repository" },
                        new ToolStripMenuItem("&Merge Latest from Repo", Utils.IconProvider.ToScaledImage(Resources.ms_InsertClause), Merge_Click) { ToolTipText = "Open an external merge tool to combine the most recently committed script for this object with the current state of the object in the database" },
                    };
                    // SQL Agent jobs get no Undo item. The remaining repository items are still
                    // shown.
                    if (!Common.IsSqlJob(new Urn(Parent.NavigationContext))) // no undo in sql jobs
                    {
                        repoItems.Insert(0, new ToolStripMenuItem("&Undo Changes", Utils.IconProvider.ToScaledImage(Resources.ms_Undo), Undo_Click) { ToolTipText = "Revert this object to a previous revision" });
                    }

                    // Without a connection the items stay visible but disabled, and their tooltip
                    // tells the user how to enable them. This replaces the per-item tooltips set
                    // above.
                    if (!connectedToVersionControl)
                    {
                        repoItems.ForEach(x =>
                        {
                            x.Enabled = false;
                            x.ToolTipText = "Connect to version control to enable this operation";
                        });
                    }

                    welraVexMenu.DropDownItems.AddRange(repoItems.ToArray());
                }

                return new ToolStripItem[] { welraVexMenu };
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.GetMenuItems", null, false); var item = new ToolStripMenuItem("Problem connecting; see WelraVex log") { Enabled = false }; return new ToolStripItem[] { item }; }
        }

        /// <summary>
        /// An async void handler returns no task to observe, so this try/catch is the only place
        /// its exceptions are handled. DiffStart is logged before any work, and success, cancel and
        /// error are logged inside the operation.
        /// </summary>
        private async void Diff_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffStart);
                await Diff_Click_Execute();
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Diff_Click", Parent.Connection.ConnectionString); }
        }

        private async Task Diff_Click_Execute()
        {
            // Diff scripts the live object through SMO, using the object's connection string,
            // server and database, and compares it with the repository file. Cancellation is tied
            // to the progress window's token.
            await RepoOperationSingle("Diff", Parent, async (vcs, datum, vcsFile, progress, cancellationToken, parentWindow) => {
                await Utils.DiffViewer.DiffAsync(vcsFile, new SMOOperations(datum.ConnectionString, datum.Server, datum.Database, cancellationToken), progress, parentWindow).AbortOnCancellation(cancellationToken);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffSuccess);
                return true;
            },
            cancelTelemetry: () => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffCancel),
            errorTelemetry: ex => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffError, ex.Message));
        }

        /// <summary>
        /// Deploy bypasses RepoOperation and its progress window. The deploy form is opened for the
        /// current database context. A successful result's script opens in a SQLCMD-mode window. An
        /// unsuccessful result does nothing further.
        /// </summary>
        private async void Deploy_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MenuDeployClick);
                var result = await Forms.DeployForm.Open(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context));
                if (result.IsSuccessful)
                {
                    CreateNewScriptWindow(result.Result, true);
                }
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Deploy_Click", Parent.Connection.ConnectionString); }
        }

        /// <summary>
        /// Logs the menu click, then runs the undo flow. Any exception ends in the catch.
        /// </summary>
        private async void Undo_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MenuUndoClick);
                await Undo_Click_Execute();
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Undo_Click", Parent.Connection.ConnectionString); }
        }

        private async Task Undo_Click_Execute()
        {
            // UndoAsync returns script text. It is converted with
            // ConvertCreateToCreateOrAlter(false) and opened in a SQLCMD-mode window.
            await RepoOperationSingle("Undo", Parent, async (vcs, datum, vcsFile, progress, cancellationToken, parentWindow) => {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UndoStart);
                CreateNewScriptWindow((await Utils.Undo.UndoAsync(vcsFile, datum, progress, cancellationToken, async () => {
                    // The callback given to UndoAsync reloads version control for the current
                    // database. If that load returns an instance, it commits just this object with
                    // the Item commit context. A null load skips the commit without error.
                    var reloadedVcs = VCS.VersionControlSystem.Load(Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context), true);
                    if (reloadedVcs != null)
                    {
                        await reloadedVcs.CommitAsync(new List<DBObject>() { datum }, VCS.VersionControlSystem.CommitContext_Type.Item);
                    }
                }, parentWindow).AbortOnCancellation(cancellationToken)).ConvertCreateToCreateOrAlter(false), true);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UndoSuccess);
                return true;
            }, 
            cancelTelemetry: () => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UndoCancel),
            errorTelemetry: ex => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UndoError, ex.Message));
        }

        /// <summary>
        /// Logs MergeStart, then runs the merge flow. Any exception ends in the catch.
        /// </summary>
        private async void Merge_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeStart);
                await Merge_Click_Execute();
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Merge_Click", Parent.Connection.ConnectionString); }
        }

        private async Task Merge_Click_Execute()
        {
            await RepoOperationSingle("Merge", Parent, async (vcs, datum, vcsFile, progress, cancellationToken, parentWindow) => { 
                // A null result from the merge tool counts as failure. The operation reports an
                // error and returns false, so RepoOperation closes the window in the Error state.
                var mergePath = await Utils.MergeTool.MergeAsync(vcsFile, cancellationToken, new SMOOperations(datum.ConnectionString, datum.Server, datum.Database, cancellationToken), progress, parentWindow).AbortOnCancellation(cancellationToken);
                if (mergePath == null)
                {
                    progress.Error("Unable to read merge output");
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeError, "Unable to read merge output");
                    return false;
                }

                CreateNewScriptWindow(mergePath);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeSuccess);
                return true;
            },
            cancelTelemetry: () => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeCancel),
            errorTelemetry: ex => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeError, ex.Message));
        }

        /// <summary>
        /// Logs OpenStart, then runs the open flow. Any exception ends in the catch.
        /// </summary>
        private async void Open_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.OpenStart);
                await Open_Click_Execute();
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Open_Click", Parent.Connection.ConnectionString); }
        }

        private async Task Open_Click_Execute()
        {
            await RepoOperationSingle("Open", Parent, async (vcs, datum, vcsFile, progress, cancellationToken, parentWindow) => {
                progress.Report("Loading script", Forms.CommitProgressForm.MessageType.Preparing);

                // A missing repository script is raised as a plain exception. RepoOperation's
                // general catch logs it as an error and shows its message in the progress window.
                if (vcsFile.GetRepoScript() == null)
                {
                    throw new Exception("Object is not present in repository. Has it been committed?");
                }

                CreateNewScriptWindow(vcsFile.GetRepoScript());
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.OpenSuccess);
                return true;
            },
            cancelTelemetry: () => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.OpenCancel),
            errorTelemetry: ex => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.OpenError, ex.Message));
        }

        /// <summary>
        /// Logs LockStart, then runs the lock flow. Any exception ends in the catch.
        /// </summary>
        private async void Lock_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LockStart);
                await Lock_Click_Execute();
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Lock_Click", Parent.Connection.ConnectionString); }
        }

        private async Task Lock_Click_Execute()
        {
            await RepoOperationSingle("Lock", Parent, async (vcs, datum, vcsFile, progress, cancellationToken, parentWindow) => {
                // ToggleLock returning false is recorded as a LockError but shown as a normal
                // failure, not an exception. Non-Subversion repositories throw
                // InvalidOperationException, which lands in RepoOperation's general error path.
                if (vcs is VCS.Subversion svn)
                {
                    if (svn.ToggleLock(datum, vcsFile, cancellationToken, progress, parentWindow))
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LockSuccess);
                        return true;
                    }

                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LockError, "Lock operation returned false");
                    return false;
                }
                else throw new InvalidOperationException("File locking only available in Subversion repositories");
            },
            cancelTelemetry: () => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LockCancel),
            errorTelemetry: ex => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LockError, ex.Message));
        }

        /// <summary>
        /// Returns a Task because the menu's async lambda awaits it. Failures of the whole
        /// operation are logged here, and the method does not rethrow.
        /// </summary>
        private async Task CustomCommand_Click(VCS.ConnectionInfo connection, VCS.ConnectionInfo.CustomCommand cmd)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CustomCommandStart, cmd.DisplayName);
                // A command that commits its output loads every object in the database, so that
                // output lines can match any of them. Otherwise only the clicked object is loaded.
                // %filepath always comes from the clicked object's file.
                await RepoOperation(
                    cmd.CommitOutput ? OperationContextType.Database : OperationContextType.Item,
                    cmd.DisplayName,
                    Parent,
                    async (vcs, vcsFiles, progress, cancellationToken, parentWindow) => {
                        progress.Report("Running command", Forms.CommitProgressForm.MessageType.Preparing);
                        // Backslashes are doubled before substitution. A root of C:\Repo becomes
                        // C:\\Repo. A null or empty root or database-level path becomes "." below.
                        var path = connection.RootDirectory?.Replace("\\", "\\\\");
                        var dbPath = connection.RelPath_DatabaseLevel?.Replace("\\", "\\\\");

                        if (string.IsNullOrEmpty(path))
                        {
                            path = ".";
                        }

                        if (string.IsNullOrEmpty(dbPath))
                        {
                            dbPath = ".";
                        }

                        // With CommitOutput set, vcsFiles holds every database object, so the
                        // clicked object's file is fetched again on its own. Otherwise vcsFiles
                        // holds only the clicked object, and First returns it.
                        var itemFile = cmd.CommitOutput ? (await vcs.GetFilesFromRepo(new List<DBObject>() { new DBObject(new Urn(Parent.NavigationContext), Parent.Connection.ConnectionString, new Urn(Parent.Parent.NavigationContext), Parent.GetDatabaseContext(DatabaseContext.Context_Type.NavigationContext)) }, progress, cancellationToken, parentWindow)).First() : vcsFiles.First();

                        // execute cmd
                        var result = await Utils.CommandExecute.RunCommandAsync(connection.VersionControlUrl, cmd.Command, new List<Utils.CommandExecute.Variable> { new Utils.CommandExecute.Variable("%filepath", itemFile.RelPath.Replace("\\", "\\\\")), new Utils.CommandExecute.Variable("%dbpath", dbPath), new Utils.CommandExecute.Variable("%rootdir", path), new Utils.CommandExecute.Variable("%message", "", "Please enter a message:") }, progress: progress, cancellationToken, autoClose: cmd.AutoClose, cmd.CommitOutput);

                        // read output
                        if (result.Success)
                        {
                            // Output is read only when the command succeeded and CommitOutput is
                            // set. In every other successful case the command is just reported as
                            // finished.
                            if (cmd.CommitOutput)
                            {
                                progress.Report("Reading command output", Forms.CommitProgressForm.MessageType.Reading);

                                // A null Output and an empty Output both take the "No output"
                                // warning branch. The command is still reported as successful.
                                if (result.Output?.Count > 0)
                                {
                                    progress.Report($"Processing {result.Output.Count} lines", Forms.CommitProgressForm.MessageType.Reading);
                                    var vcsFilesA = new List<VCS.VCSFile>();
                                    foreach (var line in result.Output)
                                    {
                                        // Each output line is matched case-insensitively against
                                        // the end of every repository file path. The line
                                        // Tables\dbo.Foo.sql matches DB\Tables\dbo.Foo.sql. A
                                        // short line such as Foo.sql can match several files, and
                                        // each match is kept.
                                        var vcsFileA = vcsFiles.Where(x => x.RelPath.EndsWith(line, StringComparison.OrdinalIgnoreCase)).ToList();
                                        if (vcsFileA.Count == 0)
                                        {
                                            progress.Warn("No match found for " + line);
                                        }

                                        // Lines with no match only produce a warning. Processing
                                        // continues with the remaining lines.
                                        vcsFilesA.AddRange(vcsFileA);
                                    }

                                    // If no line matched anything, nothing is committed. An error
                                    // is reported, but the method still returns result.Success, so
                                    // the window can close as Complete.
                                    if (vcsFilesA.Count == 0)
                                    {
                                        progress.Error("Unable to match command output to any database objects");
                                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CustomCommandError, "Unable to match command output to any database objects");
                                    }
                                    else
                                    {
                                        progress.Report("Starting commit", Forms.CommitProgressForm.MessageType.Preparing);
                                        // Distinct drops the same file when several lines match
                                        // it, so each object is committed once under the Custom
                                        // commit context.
                                        await vcs.CommitAsync(vcsFilesA.Distinct().Select(x => x.Data).ToList(), VCS.VersionControlSystem.CommitContext_Type.Custom);
                                    }
                                }
                                else
                                {
                                    progress.Warn("No output from command");
                                }
                            }

                            progress.Report("Command finished", Forms.CommitProgressForm.MessageType.Complete);
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CustomCommandSuccess);
                        }
                        else
                        {
                            progress.Report("Command finished with errors.", Forms.CommitProgressForm.MessageType.Warning);
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CustomCommandError, result.Error);
                        }

                        // The command's own success flag decides whether RepoOperation closes the
                        // window as Complete or Error.
                        return result.Success;
                    },
                    cancelTelemetry: () => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CustomCommandCancel),
                    errorTelemetry: ex => Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CustomCommandError, ex.Message)
                );
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.CustomCommand_Click", Parent.Connection.ConnectionString); }
        }

        /// <summary>
        /// Loads the connection info for the current database and opens the branch switch form on
        /// it. No progress window is shown.
        /// </summary>
        private async void Switch_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MenuSwitchClick);
                var switchForm = new Forms.SwitchBranchFormModel(VCS.ConnectionInfo.Load(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context)));
                await Forms.SwitchBranchForm.Open(switchForm);
            }
            catch (Exception ex) { ExceptionHandler.Log(ex, "WelraVexContextMenu.Switch_Click", Parent.Connection.ConnectionString); }
        }

        /// <summary>
        /// Adapts a single-object operation to RepoOperation in Item context. Single throws if the
        /// repository lookup does not return exactly one file. That exception is caught by
        /// RepoOperation and reported as an error.
        /// </summary>
        static private Task RepoOperationSingle(string operationName, Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.INodeInformation parent, Func<VCS.VersionControlSystem, DBObject, VCS.VCSFile, IProgress<Forms.CommitProgressForm.ProgressLog>, CancellationToken, System.Windows.Forms.IWin32Window, Task<bool>> operation, Action cancelTelemetry, Action<Exception> errorTelemetry)
        {
            return RepoOperation(OperationContextType.Item,
                operationName,
                parent,
                async (vcs, vcsFiles, progress, cancellationToken, parentWindow) => {
                    return await operation(vcs, vcsFiles.Single().Data, vcsFiles.Single(), progress, cancellationToken, parentWindow);
                },
                cancelTelemetry,
                errorTelemetry);
        }


        /// <summary>
        /// Chooses which database objects RepoOperation loads. Database loads every object in the
        /// database, and Item loads only the clicked node.
        /// </summary>
        private enum OperationContextType
        {
            Database,
            Item
        }

        static private Task RepoOperation(OperationContextType context, string operationName, Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.INodeInformation parent, Func<VCS.VersionControlSystem, List<VCS.VCSFile>, IProgress<Forms.CommitProgressForm.ProgressLog>, CancellationToken, System.Windows.Forms.IWin32Window, Task<bool>> operation, Action cancelTelemetry, Action<Exception> errorTelemetry)
        {
            // Captures the node's URN, parent URN, connection string and navigation database
            // context before any await. The core overload then works only with these values.
            return RepoOperation(context, operationName, new Urn(parent.NavigationContext), new Urn(parent.Parent.NavigationContext), parent.Connection.ConnectionString, parent.GetDatabaseContext(DatabaseContext.Context_Type.NavigationContext), operation, cancelTelemetry, errorTelemetry);
        }

        /// <summary>
        /// The progress window is shown before any work and closed through Done on every path:
        /// version control not loaded, operation result, cancellation, abort, or any other
        /// exception. Telemetry is always logged before Done is awaited.
        /// </summary>
        static private async Task RepoOperation(OperationContextType context, string operationName, Urn urn, Urn parentContextUrn, string connectionString, DatabaseContext dbCtx, Func<VCS.VersionControlSystem, List<VCS.VCSFile>, IProgress<Forms.CommitProgressForm.ProgressLog>, CancellationToken, System.Windows.Forms.IWin32Window, Task<bool>> operation, Action cancelTelemetry, Action<Exception> errorTelemetry)
        {
            // The window supplies the cancellation token, so cancelling in the window reaches
            // every awaited step below.
            var progressWindow = new Forms.CommitProgressForm(operationName + " Progress", out CancellationToken cancellationToken);
            // Progress<T> captures the current synchronization context when it is created. Reports
            // from later continuations therefore reach LogMessage on that context.
            IProgress<Forms.CommitProgressForm.ProgressLog> progress = new Progress<Forms.CommitProgressForm.ProgressLog>(progressWindow.LogMessage);

            progressWindow.Show();

            try
            {
                progress.Preparing("Reading from database");
                // In Database context every object is loaded from the database. Otherwise a single
                // DBObject is built from the node's URN, parent URN and context.
                var dbObjects = context == OperationContextType.Database ? await DBObject.LoadAsync(Framework.ObjectContextMenuGroup.Database, connectionString, dbCtx) : new List<DBObject>() { new DBObject(urn, connectionString, parentContextUrn, dbCtx) };

                progress.Preparing("Reading from repository");

                using (var vcs = VCS.VersionControlSystem.Load(dbCtx, true))
                {
                    // Version control that cannot be loaded is treated as a user cancel, not an
                    // error. It logs cancel telemetry and closes with a cancel message.
                    if (vcs == null)
                    {
                        cancelTelemetry();
                        await progressWindow.Done(Forms.CommitProgressForm.ProgressLog.Cancel("Operation canceled"));
                        return;
                    }

                    var vcsFiles = await vcs.GetFilesFromRepo(dbObjects, progress, cancellationToken, progressWindow);

                    // The operation's boolean picks the final window state. False shows Error even
                    // if the operation already reported its own message.
                    var success = await operation(vcs, vcsFiles, progress, cancellationToken, progressWindow);
                    await progressWindow.Done(success ? Forms.CommitProgressForm.MessageType.Complete : Forms.CommitProgressForm.MessageType.Error);
                }
            }
            catch (OperationCanceledException)
            {
                cancelTelemetry();
                await progressWindow.Done(Forms.CommitProgressForm.ProgressLog.Cancel("Operation canceled"));
            }
            catch (VCS.OperationAbortedException ex)
            {
                // Only Cancel and Error abort types trigger telemetry. Other types close the
                // window without logging.
                if (ex.AbortType == Forms.CommitProgressForm.MessageType.Cancel)
                {
                    cancelTelemetry();
                }

                if (ex.AbortType == Forms.CommitProgressForm.MessageType.Error)
                {
                    errorTelemetry(ex);
                }

                // With an empty message, the window is closed with just the abort type, so no
                // blank log line is added.
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(ex.AbortType, ex.Message));
                }
                else
                {
                    await progressWindow.Done(ex.AbortType);
                }
            }
            catch (Exception ex)
            {
                errorTelemetry(ex);
                // Any non-null IsWarning entry in the exception's Data shows the message as a
                // warning instead of an error. Error telemetry is logged either way.
                if (ex.Data["IsWarning"] != null)
                {
                    await progressWindow.Done(Forms.CommitProgressForm.ProgressLog.Warn(ex.Message));
                }
                else
                {
                    await progressWindow.Done(Forms.CommitProgressForm.ProgressLog.Error(ex.Message));
                }
            }
        }

        /// <summary>
        /// Opens a blank SQL script and writes the text into it. With sqlCmd set,
        /// IsWithOleSQLScripting and IsSqlCmdMode are turned on for the new window before the text
        /// is inserted.
        /// </summary>
        static public void CreateNewScriptWindow(string text, bool sqlCmd = false)
        {
            // The text is inserted into the IDE's active document, so this relies on the new blank
            // script being the active one at that moment.
            var newWindow = ServiceCache.ScriptFactory.CreateNewBlankScript(Microsoft.SqlServer.Management.UI.VSIntegration.Editors.ScriptType.Sql);
            if (sqlCmd)
            {
                newWindow.SetPrivatePropertyValue("IsWithOleSQLScripting", true);
                newWindow.SetPrivatePropertyValue("IsSqlCmdMode", true);
            }
            ((EnvDTE.TextDocument)((EnvDTE._DTE)ServiceCache.ExtensibilityModel.Application).ActiveDocument.Object(null)).EndPoint.CreateEditPoint().Insert(text);
        }

        /// <summary>
        /// All actions run from the dropdown items' click handlers, so invoking the top-level item
        /// itself does nothing.
        /// </summary>
        protected override void Invoke()
        {

        }

        /// <summary>
        /// Clone builds a new instance through the constructor, so only what the constructor sets
        /// is carried over.
        /// </summary>
        public override object Clone()
        {
            return new WelraVexContextMenu();
        }
    }
}
