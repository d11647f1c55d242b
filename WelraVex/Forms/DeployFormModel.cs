/*
 * Holds the choices for a deploy form that builds a dacpac from one of three sources: a database,
 * a version-control connection at a chosen branch and revision, or a folder of scripts. Setting a
 * property raises change notifications, and the inputs also re-announce the derived IsValid flag.
 * A PropertyChanged handler reacts to a new connection by reloading its branches asynchronously,
 * using a counter so that results from an older load are thrown away. Choosing a branch resets the
 * revision. GetDacpac checks IsValid and then, based on Target, loads scripts from the database,
 * the repository at the chosen revision, or the folder.
 */
using LibGit2Sharp;
using Microsoft.SqlServer.Dac.Model;
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    class DeployFormModel : PropertyChangedBase
    {
        public enum Target_Type
        {
            Database,
            VersionControl,
            Folder
        }

        public record DatabaseItem
        {
            public DatabaseItem(DatabaseContext Value)
            {
                this.Value = Value;
            }

            public DatabaseContext Value { get; init; }
            /// <summary>
            /// Joins the two names with a backslash, so "Srv" and "Sales" become "Srv\Sales".
            /// </summary>
            public string Display => Value.BaseComponentName + "\\" + Value.DatabaseName;
        }
        public record ConnectionItem
        {
            public ConnectionItem(ConnectionInfo Value)
            {
                this.Value = Value;
            }

            public ConnectionInfo Value { get; init; }
            public string Display => Value.Server + "\\" + Value.Database;
        }
        public record Entry(string Display, string Value);

        /// <summary>
        /// GetScriptsAtRevision treats this value as a marker: it becomes "HEAD" for Git and a null
        /// revision for Subversion.
        /// </summary>
        const string REVISION_DEFAULT = "Latest";

        public BindingList<DatabaseItem> Databases { get; }
        public BindingList<ConnectionItem> VersionControlConnections { get; }
        public BindingList<Entry> Branches { get; } = new();
        private DatabaseItem _database;
        private Target_Type _target;
        private ConnectionItem _versionControlConnection;
        private readonly Progress<CommitProgressForm.ProgressLog> _progress;
        private readonly CancellationToken _cancellationToken;
        private readonly IWin32Window _parentWindow;
        private Entry _branch;
        private string _revision = REVISION_DEFAULT;
        private string _folder;
        private bool _dacpacValidationBypass;
        /// <summary>
        /// Goes up by one on each connection change. An async branch load compares its captured
        /// value with this one and drops its result if they no longer match.
        /// </summary>
        private int _branchLoadId;

        public DatabaseItem Database
        {
            get => _database;
            // Passing nameof(IsValid) also announces IsValid, because its value depends on this
            // field.
            set => SetField(ref _database, value, nameof(IsValid));
        }
        public ConnectionItem VersionControlConnection
        {
            get => _versionControlConnection;
            set => SetField(ref _versionControlConnection, value, nameof(IsValid));
        }
        public Entry Branch
        {
            get => _branch;
            set => SetField(ref _branch, value, nameof(IsValid));
        }
        public string Revision
        {
            get => _revision;
            set => SetField(ref _revision, value, nameof(IsValid));
        }
        public string Folder
        {
            get => _folder;
            set => SetField(ref _folder, value, nameof(IsValid));
        }
        public bool DacpacValidationBypass
        {
            get => _dacpacValidationBypass;
            // IsValid is not named here because the bypass flag does not affect validity.
            set => SetField(ref _dacpacValidationBypass, value);
        }
        public bool IsValid
        {
            get
            {
                // A Git connection also needs a branch, while other version-control types need
                // only the connection and a non-null revision. For Folder, an empty string counts
                // as unset.
                return Target switch
                {
                    Target_Type.Database => Database != null,
                    Target_Type.VersionControl => 
                        VersionControlConnection != null && 
                        (VersionControlConnection.Value.Type != VersionControlSystem.VCS_Type.Git || Branch != null) &&
                        Revision != null,
                    Target_Type.Folder => !string.IsNullOrEmpty(Folder),
                    _ => false,
                };
            }
        }
        public Target_Type Target
        {
            get => _target;
            // A new target changes the three TargetIs flags and the validity rule, so all of them
            // are announced.
            set => SetField(ref _target, value, nameof(TargetIsDatabase), nameof(TargetIsVersion), nameof(TargetIsFolder), nameof(IsValid));
        }
        public bool TargetIsDatabase => Target == Target_Type.Database;
        public bool TargetIsVersion => Target == Target_Type.VersionControl;
        public bool TargetIsFolder => Target == Target_Type.Folder;

        public DeployFormModel(
            List<DatabaseItem> databases, 
            List<ConnectionItem> connections, 
            DatabaseContext selectedDatabase, 
            Progress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow)
        {
            Databases = new(databases);
            // If the list is empty, the selected database is added so the list never starts empty.
            if (Databases.Count == 0)
                Databases.Add(new(selectedDatabase));
            VersionControlConnections = new(connections);
            _progress = progress;
            _cancellationToken = cancellationToken;
            _parentWindow = parentWindow;
            // The handler is attached before the two selections below, so setting
            // VersionControlConnection here already starts the first branch load.
            PropertyChanged += DeployFormModel_PropertyChanged;
            Database = Databases.FirstOrDefault(x => x.Value == selectedDatabase) ?? databases.FirstOrDefault();
            // Prefers the connection bound to the chosen database and otherwise takes the first
            // one. Database must already be non-null at this point.
            VersionControlConnection = VersionControlConnections.FirstOrDefault(x => x.Value.DatabaseContext == Database.Value) ?? VersionControlConnections.FirstOrDefault();
        }
        /// <summary>
        /// This is an async void handler that nothing awaits, so every exception is caught and
        /// logged here.
        /// </summary>
        private async void DeployFormModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(VersionControlConnection):
                        // The id is taken before the await. Clearing Branch fires the Branch case,
                        // which resets Revision while the load is still running.
                        var loadId = ++_branchLoadId;
                        Branches.Clear();
                        Branch = null;
                        if (VersionControlConnection?.Value.Type == VersionControlSystem.VCS_Type.Git)
                        {
                            var newEntries = await GetBranches(VersionControlConnection.Value, _progress, _cancellationToken, _parentWindow);
                            // If the connection changed during the await, a newer load owns
                            // Branches, so these entries are dropped.
                            if (loadId != _branchLoadId)
                                break;
                            // Entries with the value "[new]" or "[invalid]" are not offered as
                            // deploy sources.
                            newEntries.RemoveAll(x => x.Value == "[new]" || x.Value == "[invalid]");
                            Branches.AddRange(newEntries);
                            // Preselects the connection's configured branch. If that branch is not
                            // in the list, Branch stays null and a Git target remains invalid.
                            Branch = Branches.FirstOrDefault(x => x.Value == VersionControlConnection.Value.Branch);
                        }
                        // The revision goes back to Latest after every connection change,
                        // including non-Git ones.
                        Revision = REVISION_DEFAULT;
                        break;
                    case nameof(Branch):
                        Revision = REVISION_DEFAULT;
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }
        /// <summary>
        /// A lazy sequence: it queries only open server connections and wraps each database it
        /// finds in a DatabaseItem.
        /// </summary>
        public static IEnumerable<DatabaseItem> GetDatabases()
        {
            var serverConnections = DatabaseContext.ServerConnections.Select(x => x.Value);
            foreach (var server in serverConnections)
            {
                if (server.IsOpen)
                {
                    var databases = SMOOperations.GetDatabases(new(server));
                    foreach (var database in databases)
                        yield return new(DatabaseContext.Load(database.Urn, server.ConnectionString, server));
                }
            }
        }
        /// <summary>
        /// Drops databases that have no connection info, and connections whose type is Folder or
        /// Unknown.
        /// </summary>
        public static IEnumerable<ConnectionItem> GetConnections(List<DatabaseItem> databases)
        {
            return databases.Select(x => ConnectionInfo.Load(x.Value))
                .Where(x => x is not null && x.Type is not VersionControlSystem.VCS_Type.Folder and not VersionControlSystem.VCS_Type.Unknown)
                .Select(x => new ConnectionItem(x));
        }
        /// <summary>
        /// Uses SwitchBranchFormModel to load the branches, then copies each item's Display and
        /// Value into an Entry.
        /// </summary>
        public static async Task<List<Entry>> GetBranches(ConnectionInfo connection, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow)
        {
            var subModel = new SwitchBranchFormModel(connection);
            await subModel.LoadBranches(parentWindow, progress, cancellationToken);
            return subModel.Branches.Select(x => new Entry(x.Display, x.Value)).ToList();
        }
        public async Task<Dacpac> GetDacpac(IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken)
        {
            using var sp = new SteadyProgress(progress, cancellationToken);
            // The check comes after the progress wrapper is created, so the wrapper is still
            // disposed when the check throws.
            if (!IsValid)
                throw new InvalidOperationException("Model state is not valid");

            DatabaseContext dbContext;
            // The server version comes from the connection's database context. It falls back to
            // the selected database, then to the first listed one. Only the VersionControl and
            // Folder loads use it.
            dbContext = VersionControlConnection?.Value?.DatabaseContext;
            if (dbContext is null)
                dbContext = Database?.Value ?? Databases.FirstOrDefault()?.Value;
            var serverVersion = Dacpac.GetServerVersion(dbContext);

            return Target switch
            {
                Target_Type.Database => await Dacpac.LoadFromDatabase(Database.Value, sp, cancellationToken, DacpacValidationBypass),
                Target_Type.VersionControl => Dacpac.LoadFromScripts(await GetScriptsAtRevision(VersionControlConnection.Value, Branch?.Value, Revision, sp, cancellationToken, _parentWindow), serverVersion, sp, cancellationToken, DacpacValidationBypass),
                Target_Type.Folder => await Dacpac.LoadFromFolder(Folder.ThrowIfNull(), serverVersion, sp, cancellationToken, DacpacValidationBypass),
                _ => throw new InvalidOperationException("Unknown target type")
            };
        }
        private static async Task<List<(string, string)>> GetScriptsAtRevision(ConnectionInfo connection, string branch, string revision, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow)
        {
            // Works on a copy of the connection with the chosen branch. When no branch is given,
            // as for Subversion, it keeps the connection's own branch.
            var con = new ConnectionInfo(connection.VersionControlUrl, connection.Type, connection.Protocol)
            {
                Branch = branch ?? connection.Branch,
                Server = connection.Server,
                Database = connection.Database
            };
            VersionControlSystem.Load(con, connection.DatabaseContext);

            if (con.Type == VersionControlSystem.VCS_Type.Git)
            {
                var repoGit = await LibGit2SharpRepo.Open(con, progress, cancellationToken, parentWindow);
                // "Latest" means the current HEAD commit.
                if (revision == REVISION_DEFAULT)
                    revision = "HEAD";
                // Lists paths under the database-level folder, with backslashes changed to forward
                // slashes. It then reads each path's script at the revision, skips paths with no
                // script, and returns (script, filename) pairs.
                return repoGit.GetAllPathsAtCommit(revision, connection.RelPath_DatabaseLevel.Replace("\\", "/"))
                       .Select(x => new { Filename = x, Script = repoGit.GetScriptAtRevision(revision, x) })
                       .Where(x => x.Script is not null)
                       .Select(x => (x.Script ?? "", x.Filename))
                       .ToList();
            }
            else if (con.Type == VersionControlSystem.VCS_Type.Subversion)
            {
                // "Latest" leaves rev null. Any other value must parse as a long: "1520" gives
                // 1520, while "abc" throws.
                long? rev = null;
                if (revision != REVISION_DEFAULT)
                {
                    if (!long.TryParse(revision, out var l))
                        throw new InvalidCastException("Selected revision id is not numeric");
                    rev = l;
                }
                var repoSbn = new Subversion(con, connection.DatabaseContext);
                return repoSbn.GetAllScriptsAtRevision(rev, progress, cancellationToken);
            }
            else
            {
                // Other version-control types give an empty script list.
                return new();
            }
        }

        internal async Task SelectRevision()
        {
            // Opens the history picker for the current connection, so VersionControlConnection
            // must be set first.
            var result = await HistoryForm.GetRevision(VersionControlConnection.Value, HistoryFormModel.ContextType.Database, _parentWindow, _progress, _cancellationToken, () => { });
            // Revision changes only when the picker succeeds and returns a revision.
            if (result.IsSuccessful && result.Result is not null)
                Revision = result.Result.Id;
        }

        internal void SelectFolder()
        {
            var fdb = new VistaFolderBrowserDialog();
            // If the dialog is cancelled, Folder keeps its previous value.
            if (fdb.ShowDialog(_parentWindow) == DialogResult.OK)
                Folder = fdb.SelectedPath;
        }
    }
}
