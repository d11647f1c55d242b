using Alphaleonis.Win32.Filesystem;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.VCS
{
    /// <summary>
    /// This class represents a single object in the database.
    /// Contains the information necessary to determine if it exists in the repo as well.
    /// </summary>
    internal class VCSFile
    {
        private readonly ConnectionInfo _connectionInfo;
        public string _relPath_FwdSlash;
        public System.Uri _relativeUri;

        // Additional properties for tracking
        private bool? _isInRepo;

        /// <summary>
        /// Data about this object as it exists within the database.
        /// </summary>
        public DBObject Data;

        private string _tempFilePath;
        private readonly string _workingDirectory;
        private string _repoScript;
        private bool _repoScriptLoaded;

        /// <summary>
        /// The path of this object within the repo
        /// </summary>
        public Uri VCSPath => _connectionInfo.GetPathToDepth_VCSPath(Data, CommitContext_Type.Item);

        /// <summary>
        /// The predicted filepath of this object within the repo.
        /// </summary>
        public string RelPath => _connectionInfo.GetPathToDepth_Relative(Data, CommitContext_Type.Item);

        /// <summary>
        /// The value is computed once. Backslashes become forward slashes, so a\b.sql becomes
        /// a/b.sql.
        /// </summary>
        public string RelPath_FwdSlash => _relPath_FwdSlash ?? (_relPath_FwdSlash = RelPath.Replace('\\', '/'));
        public Uri RelativeURI => _relativeUri ??= _connectionInfo.GetPathToDepth_RelativeUri(Data, CommitContext_Type.Item);

        /// <summary>
        /// Cached information about whether the file exists within the repo.
        /// </summary>
        public bool IsInRepo
        {
            get
            {
                // The existence check runs once and is cached. PerformanceOverride_IsInRepo
                // replaces the cached value, so later calls skip the disk.
                _isInRepo ??= File.Exists(TempFilePath);
                return _isInRepo ?? false;
            }
        }

        /// <summary>
        /// Internal method used in comparison of scripts to override the cached IsInRepo value to solely rely upon script comparison.
        /// </summary>
        /// <param name="isInRepo"></param>
        public void PerformanceOverride_IsInRepo(bool isInRepo)
        {
            // This also changes what GetRepoScript does next time, unless the script has already
            // been loaded.
            _isInRepo = isInRepo;
        }

        /// <summary>
        /// Information about whether the file exists within the DB.
        /// </summary>
        public bool IsInDB { get; init; } = true;

        /// <summary>
        /// File path of this object within the working directory.
        /// </summary>
        public string TempFilePath => _tempFilePath ?? (_tempFilePath = _connectionInfo.GetPathToDepth_WorkingDirectory(Data, CommitContext_Type.Item, _workingDirectory));

        /// <summary>
        /// Constructor for existing DB objects
        /// </summary>
        /// <param name="workingDirectory"></param>
        /// <param name="data"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public VCSFile(ConnectionInfo connectionInfo, DBObject data, string workingDirectory)
        {
            // Nulls are checked before any field is used. The path properties compute lazily from
            // these fields.
            _workingDirectory = workingDirectory ?? throw new ArgumentNullException(nameof(workingDirectory));
            _connectionInfo = connectionInfo ?? throw new ArgumentNullException(nameof(connectionInfo));
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// Constructor for non-existent DB objects
        /// </summary>
        /// <param name="workingDirectory"></param>
        /// <param name="identification"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public VCSFile(ConnectionInfo connectionInfo, SqlObjectIdentification identification, Uri path, string workingDirectory) : this(connectionInfo, new DBObject(
            identification.Type,
            "",
            connectionInfo.DatabaseContext,
            identification.Name,
            identification.Schema), workingDirectory)
        {
            IsInDB = false;
            // Only a non-existent database object can be flagged, and only when its repo file sits
            // somewhere other than the predicted working-directory path. The comparison is on
            // exact strings, so differences in case or separators also count as a mismatch.
            if (path.LocalPath != TempFilePath)
            {
                IsMismatchedPath = true;
            }
        }

        /// <summary>
        /// If true, this file was included because it is in the repo but does not match its appropriate location in the database. If false, no such mismatch was detected.
        /// </summary>
        public bool IsMismatchedPath { get; init; }

        /// <summary>
        /// Gets the script content of this object as it exists in the repo
        /// </summary>
        public string GetRepoScript()
        {
            // The existence check runs before any read. When the file is reported absent, the
            // method returns null without setting the loaded flag.
            if (!_repoScriptLoaded && IsInRepo)
            {
                try
                {
                    _repoScript = FileExtensions.ReadAllText(TempFilePath);
                }
                catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is System.IO.DirectoryNotFoundException)
                {
                    _repoScript = null;
                }
                // The flag is set even when the read found nothing. Later calls return the cached
                // null instead of touching the disk again. Cancellation cannot reset it.
                _repoScriptLoaded = true;
            }
            return _repoScript;
        }

        /// <summary>
        /// The script is read on a thread-pool thread and cached like the synchronous call.
        /// </summary>
        public Task<string> GetRepoScriptAsync() => Task.Run(() => GetRepoScript());

        public static async Task LoadAllRepoScriptsAsync(List<VCSFile> files, CancellationToken cancellationToken)
        {
            TaskFactory factory = new TaskFactory(cancellationToken);
            // Task.WhenAll faults if any read throws anything other than a missing file or
            // directory. A token cancelled before a task starts stops that task from running.
            // After the wait, the token is checked again so that a cancellation the await noticed
            // surfaces as OperationCanceledException.
            await Task.WhenAll(files.Select(file => factory.Run(() => file.GetRepoScript()))).AbortOnCancellation(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }

        internal string GetPathToDepth_Relative(CommitContext_Type context) => _connectionInfo.GetPathToDepth_Relative(Data, context);

        /// <summary>
        /// Returns true if the script in the repo differs from the provided script.
        /// </summary>
        /// <param name="dbScript">The script to compare against.</param>
        /// <returns></returns>
        public bool ScriptInRepoDiffersFrom(string dbScript)
        {
            // A script that cannot be read, whether the file is absent or the path has gone,
            // counts as differing. So does a null database script. Neither case reaches the
            // normalising step.
            if (GetRepoScript() is not string repo || dbScript is null)
            {
                return true;
            }

            // Both sides go through the same normalisation with this object's schema, name and
            // type, so only real content changes count. Ordinal-style invariant comparison then
            // decides equality.
            string repoScript = repo.PrepScriptForCompare(Data.Schema, Data.Name, Data.DataObjectType);
            string compareScript = dbScript.PrepScriptForCompare(Data.Schema, Data.Name, Data.DataObjectType);
            return !repoScript.Equals(compareScript, StringComparison.InvariantCulture);
        }
    }
}
