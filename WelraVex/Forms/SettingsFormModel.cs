/*
 * Backs the version control connection settings dialog for one database. It copies a stored
 * ConnectionInfo, or defaults when there is none, into bindable properties, and turns them back
 * into a ConnectionInfo when the user saves. Every setter that changes the folder layout goes
 * through ApprovePathChangeOnExistingConnection, which warns that history won't carry over and
 * reverts the bound control if the user declines. Save runs a fixed pipeline: redirect
 * working-copy paths, clean the URL, validate root folder and author, test the connection with
 * retry, build and persist the ConnectionInfo, and for Git offer an initial clone. Export reuses
 * Save in memory-only mode and writes a .vdc file. Import reads a .vdc file back without storing
 * it, while ClearCredentials and RemoveConnection act on the stored connection directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using WelraVex.VCS;
using LibGit2Sharp;
using static WelraVex.VCS.ConnectionInfo;
using SharpSvn;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Forms
{
    /// <summary>
    /// Raises change notifications through the inherited SetField and OnPropertyChanged, so the
    /// form's controls can bind to the public properties here. Read-only properties derived from a
    /// field are refreshed by passing their names to SetField when that field changes.
    /// </summary>
    internal class SettingsFormModel : PropertyChangedBase
    {
        /// <summary>
        /// True when the model was built from an existing ConnectionInfo. While it is false, path
        /// changes need no confirmation, and a RedGate.ssc marker found in the repository switches
        /// the layout to compatibility mode.
        /// </summary>
        private readonly bool _loaded;
        /// <summary>
        /// Kept so the stored connection can be reloaded when a path change is confirmed, when
        /// saving and when removing, and so it can be reported in telemetry.
        /// </summary>
        private readonly DatabaseContext _dbCtx;
        /// <summary>
        /// Started at the end of the constructor. Its elapsed time is included in the telemetry
        /// logged by Save and TestConnection.
        /// </summary>
        private readonly Stopwatch _userSetupTimer;
        /// <summary>
        /// Latches to true once a path change is approved, so after the first Yes the warning
        /// dialog isn't shown again for this model.
        /// </summary>
        private bool _pathChangeApproved;
        /// <summary>
        /// Copied once from the database context in the constructor, so these display values don't
        /// follow later changes to the context.
        /// </summary>
        private readonly string _server;
        private readonly string _database;
        private readonly string _serverEdition;
        private string _versionControlUrl;
        private string _branch;
        private VCS_Type _type;
        /// <summary>
        /// Holds one entry from AfterSavePresets, or null. Only its Args text is persisted, because
        /// Save passes ExecuteAfterCommit?.Args.
        /// </summary>
        private TextPreset _executeAfterCommit;
        private Protocol_Type _protocol;
        /// <summary>
        /// Raw text as entered. The RootDirectory getter returns it with whitespace removed, and
        /// IncludeRootDirectoryInPath is derived from whether it is blank.
        /// </summary>
        private string _rootDirectory;
        private bool _includeServerNameInPath;
        private bool _includeDatabaseNameInPath;
        private bool _putSchemaInFileName;
        private bool _autoCloseCommandWindow;
        private bool _authorAutodetect;
        private string _authorName;
        private string _authorEmail;
        private BindingList<CustomCommand> _customCommands;
        private bool _pathCombineFunctions;
        private bool _pathTypesFolder;
        private bool _pathTypesBothInDataTypeFolder;
        private bool _pathPluralizeFolderName;
        private bool _pathVariantFolderNameForProcedures;
        private bool _pathVariantFolderNameForAssemblies;
        private bool _pathVariantFolderNameForDdlTriggers;
        private bool _includeScriptHeader;
        /// <summary>
        /// Only tracks whether the advanced section is expanded. It is never written to the
        /// connection.
        /// </summary>
        private bool _isAdvancedShown;

        /// <summary>
        /// ThrowIfNull rejects a null dbCtx before anything else is read. A null connectionInfo
        /// means a new connection, and each setting then falls back to the default after its ??
        /// operator.
        /// </summary>
        public SettingsFormModel(DatabaseContext dbCtx, ConnectionInfo connectionInfo)
        {
            _server = dbCtx.ThrowIfNull(nameof(dbCtx)).BaseComponentName;
            _database = dbCtx.DatabaseName;
            _serverEdition = dbCtx.ServerEdition;
            _loaded = connectionInfo != null;
            _dbCtx = dbCtx;

            AfterSavePresets = new BindingList<TextPreset>();
            // Seeds the URL list with the URLs returned by GetUrls, then puts an empty entry at
            // index 0 so the list starts with a blank choice.
            VersionControlUrls = new BindingList<string>(GetUrls());
            VersionControlUrls.Insert(0, "");
            RootDirectories = new BindingList<string>();

            AfterSavePresets.Clear();
            // Built-in after-commit commands chained with cmd's & operator, with %dbpath and
            // %message appearing as tokens in the command text. The Subversion presets also run
            // svn delete on each path that svn status marks with ! before committing.
            AfterSavePresets.AddRange(new[]
            {
                new TextPreset {Name = "Git commit (local only)", Args = @"(git add %dbpath) & (git commit -o ""%dbpath"" -m ""%message"")"},
                new TextPreset {Name = "Mercurial commit (local only)", Args = @"hg commit %dbpath -A -m ""%message"""},
                new TextPreset {Name = "Subversion commit", Args = @"(svn add %dbpath --force) & (for /F ""tokens=* delims=! "" %A in ('svn status %dbpath ^| findstr /R ""^!""') do (svn delete ""%A"")) & (svn commit %dbpath -m ""%message"") & (svn update %dbpath)"},
                new TextPreset {Name = "Subversion commit and release my locks", Args = @"(svn add %dbpath --force) & (for /F ""tokens=* delims=! "" %A in ('svn status %dbpath ^| findstr /R ""^!""') do (svn delete ""%A"")) & (svn commit %dbpath -m ""%message"") & (svn update %dbpath) & powershell -command ""(svn status \""%dbpath\"" -u --quiet) | foreach{if($_ -match ' K '){ svn unlock $_.Split()[-1]}}""" },
                new TextPreset {Name = "Team Foundation Server check-in", Args = @"(tf reconcile %dbpath /recursive /noprompt /promote /adds /deletes) & (tf checkin %dbpath /recursive /noprompt /comment:""%message"")"},
            });

            // New connections default to Git over HTTPS, a WelraVex root folder with server and
            // database names in the path, and a script header. All the Path* layout switches
            // default to off.
            _versionControlUrl = connectionInfo?.VersionControlUrl ?? "";
            _branch = connectionInfo?.Branch ?? "";
            _type = connectionInfo?.Type ?? VCS_Type.Git;
            _protocol = connectionInfo?.Protocol ?? Protocol_Type.HTTPS;
            _rootDirectory = connectionInfo?.RootDirectory ?? "WelraVex";
            _includeServerNameInPath = connectionInfo?.IncludeServerNameInPath ?? true;
            _includeDatabaseNameInPath = connectionInfo?.IncludeDatabaseNameInPath ?? true;
            _putSchemaInFileName = connectionInfo?.PutSchemaInFileName ?? false;
            _autoCloseCommandWindow = connectionInfo?.AutoCloseCommandWindow ?? true;
            // Autodetect is off only when a stored Author exists and its Source is Manual. A
            // missing Author or any other source leaves it on, which matches Save storing a null
            // Author when autodetect is on.
            _authorAutodetect = connectionInfo == null || connectionInfo?.Author?.Source != Author.AuthorSource_Type.Manual || connectionInfo?.Author == null;
            _authorName = connectionInfo?.Author?.Name;
            _authorEmail = connectionInfo?.Author?.Email;
            // The BindingList constructor wraps the given list instead of copying it. As a result,
            // edits made through this binding list reach the list held by connectionInfo even
            // before Save runs.
            _customCommands = connectionInfo?.CustomCommands == null
                ? new BindingList<CustomCommand>()
                : new BindingList<CustomCommand>(connectionInfo.CustomCommands);
            _pathCombineFunctions = connectionInfo?.PathCombineFunctions ?? false;
            _pathTypesFolder = connectionInfo?.PathTypesFolder ?? false;
            _pathTypesBothInDataTypeFolder = connectionInfo?.PathTypesBothInDataTypeFolder ?? false;
            _pathPluralizeFolderName = connectionInfo?.PathPluralizeFolderName ?? false;
            _pathVariantFolderNameForProcedures = connectionInfo?.PathVariantFolderNameForProcedures ?? false;
            _pathVariantFolderNameForAssemblies = connectionInfo?.PathVariantFolderNameForAssemblies ?? false;
            _pathVariantFolderNameForDdlTriggers = connectionInfo?.PathVariantFolderNameForDdlTriggers ?? false;
            _includeScriptHeader = connectionInfo?.IncludeScriptHeader ?? true;

            // A stored command is matched to a preset by exact Args text. An unmatched command
            // such as dir %dbpath becomes a new preset whose Name and Args are both that text, and
            // it is appended so the list can show it as the selection.
            if (connectionInfo?.ExecuteAfterCommit != null)
            {
                _executeAfterCommit = AfterSavePresets.FirstOrDefault(p => p.Args == connectionInfo.ExecuteAfterCommit);
                if (_executeAfterCommit == null)
                {
                    _executeAfterCommit = new TextPreset { Name = connectionInfo.ExecuteAfterCommit, Args = connectionInfo.ExecuteAfterCommit };
                    AfterSavePresets.Add(_executeAfterCommit);
                }
            }

            // The stored root is appended when it isn't one of the three defaults. For example, a
            // stored Db gives SSMS, SQL, WelraVex, Db, and a stored empty root adds an empty
            // entry.
            RootDirectories.Clear();
            RootDirectories.AddRange(new[] { "SSMS", "SQL", "WelraVex" });
            if (!RootDirectories.Contains(_rootDirectory))
            {
                RootDirectories.Add(_rootDirectory);
            }

            _userSetupTimer = Stopwatch.StartNew();
        }

        public string Server => _server;

        public string Database => _database;

        public string ServerEdition => _serverEdition;

        public string VersionControlUrl
        {
            get => _versionControlUrl;
            // Passes IsSaveEnabled as a dependent name, so bindings on it are refreshed whenever
            // the URL text changes.
            set => SetField(ref _versionControlUrl, value, new[] {nameof(IsSaveEnabled)});
        }

        public string Branch
        {
            get => _branch;
            set => SetField(ref _branch, value);
        }

        public VCS_Type Type
        {
            get => _type;
            // Besides user edits, ForwardWorkingDirectoryPathIfNecessary switches this to Folder
            // when the path turns out to be a plain folder or a Git clone without remotes.
            set => SetField(ref _type, value);
        }

        public TextPreset ExecuteAfterCommit
        {
            get => _executeAfterCommit;
            // Also assigned by ForwardWorkingDirectoryPathIfNecessary, which picks the Git commit
            // preset or clears the command when it switches to Folder mode.
            set => SetField(ref _executeAfterCommit, value);
        }

        public Protocol_Type Protocol
        {
            get => _protocol;
            set => SetField(ref _protocol, value);
        }

        public string RootDirectory
        {
            // Returns the raw root with whitespace removed, so Save validates and stores that
            // form. The setter, however, compares against the raw text.
            get => !string.IsNullOrEmpty(_rootDirectory) ? _rootDirectory.RemoveWhitespace() : "";
            set
            {
                // A declined change is reverted by raising PropertyChanged for the unchanged
                // field, which makes the bound control read back the old value. Every guarded
                // setter below uses the same pattern.
                if (value != _rootDirectory &&
                    !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(RootDirectory));
                    return;
                }

                // Notifies WillBeText, whose message embeds the root folder, and hands SetField a
                // telemetry callback that receives the new value.
                SetField(ref _rootDirectory, value, new []{nameof(WillBeText)}, newValue => { Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRootDirectory, newValue); });
            }
        }

        public bool IncludeRootDirectoryInPath
        {
            // A blank or whitespace-only root means no root subfolder is used.
            get => !string.IsNullOrWhiteSpace(_rootDirectory);
            set
            {
                // Asks for approval only when the checked state actually changes. The nested
                // RootDirectory assignment then finds approval already latched, or needs none, so
                // the dialog isn't shown twice for one click.
                if (value != IncludeRootDirectoryInPath &&
                    !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(IncludeRootDirectoryInPath));
                    return;
                }
                
                // Turning the option on writes the literal WelraVex, which replaces any other root
                // such as SQL; turning it off writes an empty string. The explicit notification is
                // needed because RootDirectory's SetField call names only WillBeText.
                RootDirectory = value ? "WelraVex" : "";
                OnPropertyChanged(nameof(IncludeRootDirectoryInPath));
            }
        }

        public bool IncludeServerNameInPath
        {
            get => _includeServerNameInPath;
            set
            {
                if (value != _includeServerNameInPath
                    && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(IncludeServerNameInPath));
                    return;
                }

                SetField(ref _includeServerNameInPath, value);
            }
        }

        public bool IncludeDatabaseNameInPath
        {
            get => _includeDatabaseNameInPath;
            set
            {
                if (value != _includeDatabaseNameInPath
                    && !ApprovePathChangeOnExistingConnection())
                {
                    // Both outcomes are logged under the same event type: Cancel when the user
                    // declines, or True/False for an accepted value.
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvServerNameInPath, "Cancel");
                    OnPropertyChanged(nameof(IncludeDatabaseNameInPath));
                    return;
                }

                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvServerNameInPath, value.ToString());
                SetField(ref _includeDatabaseNameInPath, value);
            }
        }

        public bool PutSchemaInFileName
        {
            get => _putSchemaInFileName;
            set
            {
                if (value != _putSchemaInFileName
                    && !ApprovePathChangeOnExistingConnection())
                {
                    // Logs Cancel for a declined change, and the boolean text for an accepted one.
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvSchemaInFileName, "Cancel");
                    OnPropertyChanged(nameof(PutSchemaInFileName));
                    return;
                }

                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvSchemaInFileName, value.ToString());
                SetField(ref _putSchemaInFileName, value);
            }
        }

        public bool AutoCloseCommandWindow
        {
            get => _autoCloseCommandWindow;
            set => SetField(ref _autoCloseCommandWindow, value, newValue => { Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvCommandAutoClose, newValue.ToString()); });
        }

        public bool AuthorAutodetect
        {
            get => _authorAutodetect;
            set => SetField(ref _authorAutodetect, value);
        }

        public string AuthorName
        {
            get => _authorName;
            set => SetField(ref _authorName, value);
        }

        public string AuthorEmail
        {
            get => _authorEmail;
            set => SetField(ref _authorEmail, value);
        }

        public BindingList<CustomCommand> CustomCommands
        {
            get => _customCommands;
            set => SetField(ref _customCommands, value);
        }

        /// <summary>
        /// The Path* switches below change the file layout, so they use the same approval guard.
        /// SetPathCompatibilityToRgSsc sets all of them at once through these setters.
        /// </summary>
        public bool PathCombineFunctions
        {
            get => _pathCombineFunctions;
            set
            {
                if (value != _pathCombineFunctions && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathCombineFunctions));
                    return;
                }

                SetField(ref _pathCombineFunctions, value);
            }
        }

        public bool PathTypesFolder
        {
            get => _pathTypesFolder;
            set
            {
                if (value != _pathTypesFolder && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathTypesFolder));
                    return;
                }

                SetField(ref _pathTypesFolder, value);
            }
        }

        public bool PathTypesBothInDataTypeFolder
        {
            get => _pathTypesBothInDataTypeFolder;
            set
            {
                if (value != _pathTypesBothInDataTypeFolder && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathTypesBothInDataTypeFolder));
                    return;
                }

                SetField(ref _pathTypesBothInDataTypeFolder, value);
            }
        }

        public bool PathPluralizeFolderName
        {
            get => _pathPluralizeFolderName;
            set
            {
                if (value != _pathPluralizeFolderName && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathPluralizeFolderName));
                    return;
                }

                SetField(ref _pathPluralizeFolderName, value);
            }
        }

        public bool PathVariantFolderNameForProcedures
        {
            get => _pathVariantFolderNameForProcedures;
            set
            {
                if (value != _pathVariantFolderNameForProcedures && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathVariantFolderNameForProcedures));
                    return;
                }

                SetField(ref _pathVariantFolderNameForProcedures, value);
            }
        }

        public bool PathVariantFolderNameForAssemblies
        {
            get => _pathVariantFolderNameForAssemblies;
            set
            {
                if (value != _pathVariantFolderNameForAssemblies && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathVariantFolderNameForAssemblies));
                    return;
                }

                SetField(ref _pathVariantFolderNameForAssemblies, value);
            }
        }

        public bool PathVariantFolderNameForDdlTriggers
        {
            get => _pathVariantFolderNameForDdlTriggers;
            set
            {
                if (value != _pathVariantFolderNameForDdlTriggers && !ApprovePathChangeOnExistingConnection())
                {
                    OnPropertyChanged(nameof(PathVariantFolderNameForDdlTriggers));
                    return;
                }

                SetField(ref _pathVariantFolderNameForDdlTriggers, value);
            }
        }

        public bool IncludeScriptHeader
        {
            get => _includeScriptHeader;
            set => SetField(ref _includeScriptHeader, value);
        }

        /// <summary>
        /// Example text for the URL box, chosen by the current Type. Unknown and any other value
        /// give an empty hint.
        /// </summary>
        public string PathPlaceholder
        {
            get
            {
                switch (Type)
                {
                    case VCS_Type.Git: return "e.g. https://github.com/MyUsername/MyRepo.git";
                    case VCS_Type.Subversion: return @"e.g. https://MySvnServer/svn/MyRepo/trunk/";
                    case VCS_Type.Folder: return @"e.g. C:\MyFolder\";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Depends on both IncludeRootDirectoryInPath and the whitespace-stripped RootDirectory.
        /// For example, a root of SQL yields the /SQL/ subfolder message.
        /// </summary>
        public string WillBeText => IncludeRootDirectoryInPath
            ? $"Schema files will be saved to a /{RootDirectory}/ subfolder in the above path"
            : $"Schema files will be saved to the above path";

        public BindingList<string> VersionControlUrls { get; }
        public BindingList<string> RootDirectories { get; }
        public BindingList<TextPreset> AfterSavePresets { get; }
        /// <summary>
        /// For a null URL the ?. chain yields null, and null &gt; 0 is false. So null, empty and
        /// whitespace-only URLs all make this false.
        /// </summary>
        public bool IsSaveEnabled => VersionControlUrl?.Trim().Length > 0;
        public bool IsLoaded => _loaded;
        public bool IsAdvancedShown
        {
            get => _isAdvancedShown;
            // Logs Open or Close through the callback passed to SetField.
            set => SetField(ref _isAdvancedShown, value, newValue =>
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdv,
                    newValue ? "Open" : "Close");
            });
        }

        public string AdvancedButtonText => IsAdvancedShown == false ? "&Advanced Options >>" : "<< &Advanced Options";

        /// <summary>
        /// The right side short-circuits in order: a new model, an earlier approval, or no stored
        /// connection for the database each approve without a dialog. Otherwise a warning appears
        /// with No as the default button. The result is stored with |=, so a Yes stays approved for
        /// later setters, while a No leaves the flag false and the next change asks again.
        /// </summary>
        private bool ApprovePathChangeOnExistingConnection()
        {
            return _pathChangeApproved |= !_loaded || _pathChangeApproved || ConnectionInfo.Load(_dbCtx) == null ||
                                           DialogResult.Yes == MessageBox.Show(
                                               "Commit history will not transfer to the new folder structure.  Any existing folder structure will not be removed or renamed.  Continue?",
                                               "Confirm folder structure change", MessageBoxButtons.YesNo,
                                               MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        }

        /// <summary>
        /// Returns the built ConnectionInfo, or null when any step is cancelled or fails. With
        /// toMemoryOnly set, the connection is built and tested but connection.Save isn't called,
        /// which is how Export gets a connection without storing it.
        /// </summary>
        public async Task<ConnectionInfo> Save(IWin32Window window, bool toMemoryOnly = false)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsSaveStart,
                new ConnectionSetupProperties(_userSetupTimer.Elapsed, Type, _dbCtx));

            // Can rewrite VersionControlUrl, Type and ExecuteAfterCommit before later steps read
            // them. A false result means the user cancelled one of its prompts.
            if (!ForwardWorkingDirectoryPathIfNecessary())
            {
                return null;
            }

            // Writing through the property shows the cleaned URL in the form. If cleaning doesn't
            // produce an absolute URI, the entered text stays.
            VersionControlUrl = CleanRepoPath(VersionControlUrl, Type, Protocol, window);

            if (AuthorAutodetect)
            {
                // Only a stored connection whose author was entered manually triggers the clear.
                // New connections and stored autodetected authors skip it.
                var oldConnectionInfo = ConnectionInfo.Load(_dbCtx);
                if (oldConnectionInfo != null)
                {
                    if (oldConnectionInfo.Author?.Source == Author.AuthorSource_Type.Manual)
                    {
                        // we clear credentials stored by WelraVex because we may be about to write new credentials for the same repo
                        CredentialStore.ClearCredentials(VersionControlUrl);
                    }
                }
            }

            // Collects, once each, every character of the stripped root that is invalid in a path
            // or file name or is a directory separator. For example, on Windows a root of a/b:c
            // reports / and :.
            var unsafeRootDirChars = RootDirectory
                                      .Where(x => Path.GetInvalidPathChars().Contains(x) ||
                                             Path.GetInvalidFileNameChars().Contains(x) ||
                                             new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }.Contains(x)).Distinct()
                                      .ToArray();
            if (unsafeRootDirChars.Length > 0)
            {
                Common.ShowErrorMessageBox("Root directory contains characters that are not valid in a folder name: " + string.Join(" ", unsafeRootDirChars));
                return null;
            }

            // Manual author mode needs both name and email, and whitespace-only values count as
            // missing.
            if (!AuthorAutodetect)
            {
                if (string.IsNullOrWhiteSpace(AuthorName) || string.IsNullOrWhiteSpace(AuthorEmail))
                {
                    Common.ShowErrorMessageBox("Git Author Name and Email are required when Git Author Autodetect is disabled.");
                    return null;
                }
            }

            // Tests the cleaned URL with the possibly changed Type. The user can retry from the
            // error dialog, and a final failure makes Save return null.
            var testResponse = await TestConnection(VersionControlUrl, Type, Protocol, _dbCtx,
                                                     _userSetupTimer, window);
            if (!testResponse.Success)
            {
                return null;
            }

            // Applies only to a new connection whose test reported an RgSsc file. The layout
            // properties are switched here, before ConnectionInfo.Add reads them below, so these
            // two steps must stay in this order.
            if (!_loaded && testResponse.IsRgSscFileFound)
            {
                SetPathCompatibilityToRgSsc();
            }

            // Add builds the connection from the core settings. Branch, the remaining layout flags
            // and the author are assigned afterwards, so any new setting has to be copied here as
            // well.
            var connection = ConnectionInfo.Add(_dbCtx, VersionControlUrl, Type, Protocol,
                                                ExecuteAfterCommit?.Args, AutoCloseCommandWindow, RootDirectory, IncludeServerNameInPath, IncludeDatabaseNameInPath, PutSchemaInFileName,
                                                CustomCommands.ToList());

            connection.Branch = Branch;

            connection.PathCombineFunctions = PathCombineFunctions;
            connection.PathTypesFolder = PathTypesFolder;
            connection.PathPluralizeFolderName = PathPluralizeFolderName;
            connection.PathVariantFolderNameForProcedures = PathVariantFolderNameForProcedures;
            connection.PathTypesBothInDataTypeFolder = PathTypesBothInDataTypeFolder;
            connection.PathVariantFolderNameForAssemblies = PathVariantFolderNameForAssemblies;
            connection.PathVariantFolderNameForDdlTriggers = PathVariantFolderNameForDdlTriggers;
            connection.IncludeScriptHeader = IncludeScriptHeader;

            // Autodetect stores a null Author, which the constructor reads back as autodetect on.
            if (AuthorAutodetect)
            {
                connection.Author = null;
            }
            else
            {
                connection.Author = new Author
                {
                    Source = Author.AuthorSource_Type.Manual,
                    Name = AuthorName,
                    Email = AuthorEmail
                };
            }

            // The connection is persisted before the clone step. A cancelled or failed clone
            // therefore still leaves it stored, even though Save then returns null.
            if (!toMemoryOnly)
            {
                connection.Save(null, true);
            }

            // Only Git connections are offered an initial clone, and a false result from it makes
            // Save return null.
            if (Type == VCS_Type.Git)
            {
                if (!await AskUserToCloneRepoIfNeciessaryAsync(connection, window, toMemoryOnly))
                {
                    return null;
                }
            }

            return connection;
        }

        /// <summary>
        /// Switches to the compatibility layout: combined functions, types folders, pluralized and
        /// variant folder names, schema in the file name, and no root, server or database folder.
        /// Model properties change through their setters. A given connection is updated as well,
        /// because it was built before this call, and saveConnection then writes it.
        /// </summary>
        private void SetPathCompatibilityToRgSsc(ConnectionInfo connection = null, bool saveConnection = false)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentInfo, "SetPathCompatibilityToRgSsc");

            // These go through the guarded setters. Both callers run this only for a new model,
            // where approval needs no dialog.
            PathCombineFunctions = true;
            PathTypesFolder = true;
            PathPluralizeFolderName = true;
            PathVariantFolderNameForProcedures = true;
            PathTypesBothInDataTypeFolder = true;
            PathVariantFolderNameForAssemblies = true;
            PathVariantFolderNameForDdlTriggers = true;
            // Setting this to false empties RootDirectory.
            IncludeRootDirectoryInPath = false;
            IncludeServerNameInPath = false;
            IncludeDatabaseNameInPath = false;
            PutSchemaInFileName = true;

            if (connection != null)
            {
                connection.PathCombineFunctions = true;
                connection.PathTypesFolder = true;
                connection.PathPluralizeFolderName = true;
                connection.PathVariantFolderNameForProcedures = true;
                connection.PathTypesBothInDataTypeFolder = true;
                connection.PathVariantFolderNameForAssemblies = true;
                connection.PathVariantFolderNameForDdlTriggers = true;
                connection.RootDirectory = "";
                connection.IncludeServerNameInPath = false;
                connection.IncludeDatabaseNameInPath = false;
                connection.PutSchemaInFileName = true;

                if (saveConnection)
                {
                    connection.Save(null, true);
                }
            }
        }

        /// <summary>
        /// Returns false only when the user cancels a prompt in one of the helpers. Any exception
        /// is logged and treated as permission to continue with the save.
        /// </summary>
        private bool ForwardWorkingDirectoryPathIfNecessary()
        {
            try
            {
                switch (Type)
                {
                    case VCS_Type.Subversion:
                        return ForwardWDP_Svn();
                    case VCS_Type.Git:
                        return ForwardWDP_Git();
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "PathHelper");
                return true;
            }

            // A working copy with a remote offers to swap in the remote URL, and one without
            // remotes offers Folder mode with the Git commit preset. A path that isn't a
            // repository offers Folder mode with no after-commit command. Paths that IsWorkingDir
            // reports as not a working directory pass through unchanged.
            bool ForwardWDP_Git()
            {
                var sw = Stopwatch.StartNew();
                var path = VersionControlUrl;
                try
                {
                    var (isWorking, url) = LibGit2SharpRepo.IsWorkingDir(path);
                    if (!isWorking)
                    {
                        return true;
                    }

                    if (url != null)
                    {
                        var fwp = MessageBox.Show($"Path appears to be a working directory. Click OK to connect to the remote repository:{Environment.NewLine}{url}", "Non-Bare Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage,
                            new ConnHelperProperties(Type, sw.Elapsed, path, "IsWorkingDirectory", fwp));
                        if (fwp)
                        {
                            VersionControlUrl = url;
                        }

                        return fwp;
                    }
                    else
                    {
                        var pfp = MessageBox.Show("Path appears to be a local Git repository with no remotes, rather than a Git server as expected. Click OK to switch to a folder write operation with a post-write git.exe commit command.", "Non-Bare Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage,
                            new ConnHelperProperties(Type, sw.Elapsed, path, "IsWorkingDirectoryNoRemotes", pfp));
                        if (pfp)
                        {
                            Type = VCS_Type.Folder;
                            // First returns the built-in Git commit preset, because it is the
                            // first preset whose Args contain git commit and it precedes any
                            // custom preset appended in the constructor.
                            ExecuteAfterCommit = AfterSavePresets.First(x => x.Args.Contains("git commit"));
                        }

                        return pfp;
                    }
                }
                catch (RepositoryNotFoundException)
                {
                    var fwp = MessageBox.Show("Path does not appear to be a Git repository. Click OK to switch to a folder write operation.", "No Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage,
                        new ConnHelperProperties(Type, sw.Elapsed, path, "NonRepo", fwp));
                    if (fwp)
                    {
                        Type = VCS_Type.Folder;
                        ExecuteAfterCommit = null;
                    }

                    return fwp;
                }
            }

            // A path that isn't an existing local directory is taken as a URL and passes, as does
            // an existing directory that Subversion.IsServer accepts. Otherwise the directory is
            // treated as a possible working copy.
            bool ForwardWDP_Svn()
            {
                var sw = Stopwatch.StartNew();
                var path = VersionControlUrl;
                if (!Directory.Exists(path))
                {
                    return true;
                }

                if (Subversion.IsServer(path))
                {
                    return true;
                }

                // A null URI selects the Folder prompt below, while any other URI is offered as
                // the replacement URL.
                var uri = new SvnClient().GetUriFromWorkingCopy(path);
                if (uri != null)
                {
                    var newPath = MessageBox.Show($"Path appears to be a working directory. Click OK to connect to the remote repository:{Environment.NewLine}{uri}", "Non-Server Path Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage,
                        new ConnHelperProperties(Type, sw.Elapsed, path, "IsWorkingDirectory", newPath));
                    if (newPath)
                    {
                        VersionControlUrl = uri.ToString();
                    }

                    return newPath;
                }
                else
                {
                    var fwp = MessageBox.Show("Path does not appear to be a Subversion repository. Click OK to switch to a folder-based commit.", "No Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage,
                        new ConnHelperProperties(Type, sw.Elapsed, path, "NonRepo", fwp));
                    if (fwp)
                    {
                        Type = VCS_Type.Folder;
                        ExecuteAfterCommit = null;
                    }

                    return fwp;
                }
            }
        }

        /// <summary>
        /// Unknown types fail immediately without a dialog. On a failure the error dialog is shown,
        /// and choosing Retry reruns the same test with the same arguments.
        /// </summary>
        private static async Task<TestResponse> TestConnection(string url, VCS_Type vcsType, Protocol_Type protocol,
                                                               DatabaseContext dbCtx, Stopwatch userSetupTimer,
                                                               IWin32Window parentWindow)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestStart,
                new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx));

            if (vcsType == VCS_Type.Unknown)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestFail,
                    new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx) { Info = "rdo" });
                return new TestResponse(false, null);
            }

            bool retry;
            do
            {
                TestResponse testResponse;
                // The Subversion test runs synchronously, while the Git and Folder tests are
                // awaited. Any other type throws NotSupportedException, which is caught neither
                // here nor in Save.
                switch (vcsType)
                {
                    case VCS_Type.Subversion:
                        testResponse = Subversion.TestConnection(url, protocol, parentWindow);
                        break;
                    case VCS_Type.Git:
                        testResponse = await Git.TestConnection(url, protocol, parentWindow);
                        break;
                    case VCS_Type.Folder:
                        testResponse = await Folder.TestConnection(url, protocol, parentWindow);
                        break;
                    default:
                        throw new NotSupportedException("Version control type not supported");
                }

                if (testResponse.Success)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestSuccess,
                        new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx)
                        { Info = "RGSSC:" + testResponse.IsRgSscFileFound });
                    return testResponse;
                }
                else
                {
                    // The URL is anonymized before logging, and the test's exception is appended
                    // after msg:.
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestFail,
                        new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx)
                        { Info = $"{Telemetry.Telemetry.AnonymizeURL(url)}|msg:{testResponse.Exception}" });
                    // Any dialog result other than Retry ends the loop, and the method then
                    // returns a failed response.
                    retry = ErrorDialog.ShowDialog(new State(ErrorContext.VCS, null, testResponse.Exception,
                                                             new AdditionalInformation { VCS = new AdditionalInformation.VcsInfo(vcsType, url) })) == DialogResult.Retry;
                }
            } while (retry);

            return new TestResponse(false, null);
        }

        /// <summary>
        /// Returns true when a valid local clone already exists, when the clone finishes, or when
        /// the user cancels it. Only an exception reaching the general catch yields false, which
        /// makes Save return null.
        /// </summary>
        private async Task<bool> AskUserToCloneRepoIfNeciessaryAsync(ConnectionInfo connection, IWin32Window window, bool toMemoryOnly)
        {
            if (await Git.ValidLocalRepoExists(connection))
            {
                return true;
            }
            var result = true;
            System.Threading.CancellationToken cancellationToken;
            // The form hands out the cancellation token the clone uses. Progress<T> posts each
            // report to the synchronization context captured here, so LogMessage runs on the
            // thread that created it.
            var progressForm = new CommitProgressForm("Clone Repo", out cancellationToken);
            IProgress<CommitProgressForm.ProgressLog> progress = new Progress<CommitProgressForm.ProgressLog>(progressForm.LogMessage);
            progressForm.Show(window);
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CloneInitialAfterSetup);
                var additionalTroubleshootingInfo = new AdditionalInformation { VCS = new AdditionalInformation.VcsInfo(connection), Database = _dbCtx };
                await ErrorDialog.Try(async () =>
                {
                    using (var workload = await LibGit2SharpRepo.Open(connection, progress, cancellationToken, window))
                    {
                        // For new connections only, a RedGate.ssc file in the fresh clone switches
                        // the connection to the compatibility layout. The connection is written
                        // unless this is a memory-only save for Export.
                        if (!_loaded && workload.FileExists("RedGate.ssc"))
                        {
                            progress.Report(CommitProgressForm.ProgressLog.Info("RedGate.ssc file found in repo.  Setting path compatibility."));
                            SetPathCompatibilityToRgSsc(connection, !toMemoryOnly);
                        }
                    }
                }, ErrorContext.VCS, window, additionalTroubleshootingInfo);
                await progressForm.Done(CommitProgressForm.ProgressLog.Complete("Initial clone completed"));
            }
            catch (OperationCanceledException)
            {
                // Cancelling leaves result true, so Save still returns the connection.
                await progressForm.Done(CommitProgressForm.ProgressLog.Cancel("Clone canceled. Repo will be cloned at next commit."));
            }
            catch (Exception ex)
            {
                await progressForm.Done(CommitProgressForm.ProgressLog.Error(ex.Message));
                result = false;
            }

            // Polls every 250 ms until the progress form is closed, so the caller continues only
            // after the user has dismissed it.
            while (progressForm.Visible)
            {
                await Task.Delay(250);
            }
            progressForm = null;
            return result;
        }

        /// <summary>
        /// Runs the cleaner for the type and keeps the cleaned text only if it parses as an
        /// absolute URI. Otherwise the failure is logged and the original path is returned
        /// unchanged, and Unknown types pass through without cleaning.
        /// </summary>
        private static string CleanRepoPath(string path, VCS_Type type, Protocol_Type protocol, IWin32Window parentWindow)
        {
            var cleaned = type == VCS_Type.Subversion ? Subversion.CleanRepoPath(path, protocol, parentWindow)
                          : type == VCS_Type.Git ? Git.CleanRepoPath(path, protocol)
                          : type == VCS_Type.Folder ? Folder.CleanRepoPath(path, protocol)
                          : path;

            if (!ValidRepoPath(cleaned, type, protocol))
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CleanRepoPathFail,
                    $"{type.ToShortNameString()}: {Telemetry.Telemetry.AnonymizeURL(path)}=>{Telemetry.Telemetry.AnonymizeURL(cleaned)}");
                ExceptionHandler.Log(new Exception($"Clean failed ({type.ToShortNameString()}): {Telemetry.Telemetry.AnonymizeURL(path)}=>{Telemetry.Telemetry.AnonymizeURL(cleaned)}"), "SettingsForm.CleanRepoPath");
                return path;
            }

            // An unchanged result and a changed path are logged as different telemetry events.
            if (cleaned == path)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CleanRepoPathNop);
            }
            else
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CleanRepoPathSuccess,
                    $"{type.ToShortNameString()}: {Telemetry.Telemetry.AnonymizeURL(path)}=>{Telemetry.Telemetry.AnonymizeURL(cleaned)}");
            }

            return cleaned;
        }

        /// <summary>
        /// Asks for the target file first, so cancelling the dialog skips the connection test. It
        /// then runs Save in memory-only mode and writes the result to the chosen file.
        /// </summary>
        public async Task Export(IWin32Window window)
        {
            // replace characters that are not valid in a file name
            var suggestedFilename = new string((_dbCtx.BaseComponentName + "_" + _dbCtx.DatabaseName).Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x).ToArray()) + ".vdc";

            // Suggests a name built from server and database with invalid file name characters
            // replaced by _. For example, server srv\inst and database Sales suggest
            // srv_inst_Sales.vdc.
            var sfileDialog = new SaveFileDialog
            {
                Title = "Export Connection Settings",
                Filter = "WelraVex Database Connection (*.vdc)|*.vdc",
                FileName = suggestedFilename
            };

            // Show the dialog and get result. 
            if (sfileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // A null result means Save was cancelled or failed, so nothing is written.
            var connectionInfo = await Save(window, toMemoryOnly: true);
            if (connectionInfo == null)
            {
                return;
            }
            // The prompt appears only when the author's name or email is set. Cancel abandons the
            // export, and No writes the file without the author.
            if (!String.IsNullOrEmpty(connectionInfo.Author?.Name) || !String.IsNullOrEmpty(connectionInfo.Author?.Email))
            {
                var includeAuthor = MessageBox.Show($"Connection settings contain Git author information.{Environment.NewLine}{Environment.NewLine}  Name: {connectionInfo.Author?.Name}{Environment.NewLine}  Email: {connectionInfo.Author?.Email}{Environment.NewLine}{Environment.NewLine}  Do you want to include this in the export?",
                    "Include Git Author Information?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (includeAuthor == DialogResult.Cancel)
                {
                    return;
                }
                else if (includeAuthor == DialogResult.No)
                {
                    connectionInfo.Author = null;
                }
            }

            connectionInfo.Save(sfileDialog.FileName, false);
            // Save returned the stored connection itself, so it is read back from its file, undoing the author removal above.
            ConnectionInfo.Init();
            MessageBox.Show("Connection settings exported to:" + Environment.NewLine + sfileDialog.FileName, "Connection Settings Exported", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the file's ConnectionInfo without storing it or applying it to this model. The
        /// caller has to use it, and the user is told to confirm the dialog so the settings get
        /// saved.
        /// </summary>
        public ConnectionInfo Import()
        {
            // Create an instance of the open file dialog box.
            var openFileDialog1 = new OpenFileDialog
            {
                Title = "Import Connection Settings",
                Filter = "WelraVex Database Connection (*.vdc)|*.vdc"
            };

            // Show the dialog and get result. 
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            // A null result from Load is treated as a file that couldn't be read.
            var settings = new Framework.Settings<ConnectionInfo>();
            var connectionInfo = settings.Load(openFileDialog1.FileName);

            if (connectionInfo == null)
            {
                MessageBox.Show("Unable to load connection settings from:" + Environment.NewLine + openFileDialog1.FileName, "Connection Settings Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // A different database or a different server each count as a mismatch. Only an
            // explicit No stops the import.
            if (connectionInfo.Database != _dbCtx.DatabaseName || connectionInfo.Server != _dbCtx.BaseComponentName)
            {
                var proceedAnyway = MessageBox.Show($"The connection settings you are importing came from a different database than the one to which you are currently connected.{Environment.NewLine}{Environment.NewLine}  Current: {_dbCtx.BaseComponentName}\\{_dbCtx.DatabaseName}{Environment.NewLine}  Import from: {connectionInfo.Server}\\{connectionInfo.Database}{Environment.NewLine}{Environment.NewLine}Do you wish to proceed with the import?",
                    "Connection Settings Import Mismatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (proceedAnyway == DialogResult.No)
                {
                    return null;
                }
            }

            MessageBox.Show("Connection settings successfully imported from:" + Environment.NewLine + openFileDialog1.FileName + Environment.NewLine + Environment.NewLine + "Please click 'OK' on the connection dialog to save these settings.",
                "Connection Settings Imported", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return connectionInfo;
        }

        /// <summary>
        /// Validates the entered URL with the same absolute-URI check that CleanRepoPath uses. It
        /// then asks, with Cancel as the default button, before clearing credentials for the
        /// current URL and type.
        /// </summary>
        public void ClearCredentials(IWin32Window window)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvClearCredsStart);
            if (!ValidRepoPath(VersionControlUrl, Type, Protocol))
            {
                ExceptionHandler.Log(new Exception($"Repo path is not valid: {VersionControlUrl}"), "SettingsFormModel.ClearCredentials");
                Common.ShowErrorMessageBox("Please enter a valid repository path");
                return;
            }

            if (MessageBox.Show("Clear stored credentials for this connection?", "WelraVex", MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            {
                VersionControlSystem.ClearCredentials(VersionControlUrl, Type, window);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvClearCredsSuccess);
                Common.ShowInfoMessageBox("Credentials cleared");
            }
            else
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvClearCredsCancel);
            }
        }

        /// <summary>
        /// Only checks that the path parses as an absolute URI; type and protocol aren't consulted.
        /// A drive path such as C:\MyFolder\ parses as a file URI and passes, while a relative path
        /// such as repo fails.
        /// </summary>
        private static bool ValidRepoPath(string path, VCS_Type type, Protocol_Type protocol)
        {
            return Uri.TryCreate(path, UriKind.Absolute, out var _);
        }

        /// <summary>
        /// Works on the stored connection rather than on this model's fields, and doesn't reset the
        /// form. A database without a stored connection only gets a warning.
        /// </summary>
        public void RemoveConnection()
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRemoveConnStart);
            var connection = ConnectionInfo.Load(_dbCtx);
            if (connection == null)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRemoveConnFail);
                Common.ShowWarningMessageBox("No version control connection found for this database");
                return;
            }

            connection.Delete();
            Common.ShowInfoMessageBox("Connection removed");
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRemoveConnSuccess);
        }
    }
}
