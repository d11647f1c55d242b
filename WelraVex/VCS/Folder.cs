/*
 * Treats a plain local directory as the repository. CommitAsync filters the objects and loads
 * their scripts from the database, then compares them with the directory to find changed files. It
 * then loops over a message dialog, applying each selected batch of file changes and running the
 * configured after-save command for that batch. TestConnection checks that the directory exists
 * and is writable before use. GetFilesFromRepo reads the stored scripts back from disk. Every
 * operation works against _workingDirectoryPath, which is fixed from the connection URL in the
 * constructor.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Utils;

namespace WelraVex.VCS
{
    class Folder : VersionControlSystem
    {
        /// <summary>
        /// Taken from the connection's VersionControlUrl once; file changes, script reads and the
        /// after-save command's working directory all use it.
        /// </summary>
        private readonly string _workingDirectoryPath;

        public static async Task<TestResponse> TestConnection(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            var conInfo = new ConnectionInfo(url, VCS_Type.Folder, protocol);
            // Existence is checked first, so the write probe never runs against a missing path.
            if (!Directory.Exists(conInfo.VersionControlUrl))//could not find the directory.
                return new TestResponse(false, new System.IO.DirectoryNotFoundException("Directory not found"));
            // Passing false makes a failed probe return false instead of throwing, so it can be
            // reported as an access error.
            if (!CanWriteToDirectory(conInfo.VersionControlUrl,false))
                return new TestResponse(false, new UnauthorizedAccessException("Write access denied"));

            // A missing marker file does not fail the test; its presence is only passed back in
            // the response.
            var rgssCheck = File.Exists(Path.Combine(conInfo.VersionControlUrl, "RedGate.ssc"));

            // Every check above is synchronous; Task.FromResult only wraps the result to fit the
            // async signature.
            return await Task.FromResult(new TestResponse(true, null) { IsRgSscFileFound = rgssCheck }).ConfigureAwait(false);
        }

        public Folder(ConnectionInfo connectionInfo, Database.DatabaseContext dbCtx) : base(connectionInfo, dbCtx)
        {
            _workingDirectoryPath = _connectionInfo.VersionControlUrl;
        }

        /// <summary>
        /// The protocol argument is not used; null throws ArgumentNullException. For example,
        /// "C:/repo " becomes "C:/repo/", "C:\repo" becomes "C:\repo\", and "C:\repo\" is returned
        /// unchanged.
        /// </summary>
        public static string CleanRepoPath(string url, ConnectionInfo.Protocol_Type protocol)
        {
            string PathAddTrailingSlash(string path)
            {
                if (path == null)
                    throw new ArgumentNullException("path");

                // Trailing whitespace is removed first so that a path such as "C:\repo\ " is seen
                // as already ending in a separator.
                path = path.TrimEnd();
                
                if (PathEndsWithDirectorySeparator())
                    return path;

                return path + GetDirectorySeparatorUsedInPath();

                bool PathEndsWithDirectorySeparator()
                {
                    if (path.Length == 0)
                        return false;

                    char lastChar = path[path.Length - 1];
                    return lastChar == Path.DirectorySeparatorChar || lastChar == Path.AltDirectorySeparatorChar;
                }

                char GetDirectorySeparatorUsedInPath()
                {
                    // Keeps the path's own style: if any forward slash appears, the alternate
                    // separator is appended; otherwise the platform separator is.
                    return path.Contains(Path.AltDirectorySeparatorChar) ? Path.AltDirectorySeparatorChar : Path.DirectorySeparatorChar;
                }
            }

            return PathAddTrailingSlash(url);
        }

        [Obsolete("FIXME: Find a better way to pull scripts")]
        internal async Task<List<Database.DBObject>> LoadScripts(List<Database.DBObject> data)
        {
            // Scripts are loaded only for the filtered list. The returned list is built from the
            // full input, keeping objects that are not ignored and whose IsUnreadable is false or
            // null.
            var filteredData = await Task.Run(() => ApplyExclusions(data));
            
            await LoadScriptsFromDatabase(filteredData);
            var withDefinition = data.Where(x => !x.IsIgnored && x.IsUnreadable != true);
            return withDefinition.ToList();
        }

        internal override async Task CommitAsync(List<Database.DBObject> data, CommitContext_Type context)
        {
            // Supplies the progress sink and the cancellation token used by every later step; the
            // third value is not needed here.
            var (progress, cancellationToken, _) = StartCommitProgress();
            try
            {
                // Filtering, loading database scripts and comparing with the directory all run on
                // the thread pool, off the calling thread.
                List<VCSFile> changedFiles = await Task.Run(async () =>
                {
                    List<Database.DBObject> filteredData = ApplyExclusions(data);

                    await LoadScriptsFromDatabase(filteredData);

                    var changedObjects = GetVcsFileObjects(filteredData, _workingDirectoryPath);
                    var changes = await FindChangesInDirectory(_workingDirectoryPath, changedObjects, context);
                    
                    return changes;
                });
                // With no changes, the method returns before any dialog or command runs, and no
                // commit is recorded.
                if (changedFiles.Count == 0)
                {
                    progress.Info("Object(s) unchanged; operation aborted");
                    await ReportProgressDone(CommitProgressForm.MessageType.Info);
                    return;
                }

                var commandSucceeded = true;
                var startAnother = true;
                // With "Start another commit" ticked, the dialog opens again with the files left.
                while (startAnother && changedFiles.Count > 0)
                {
                    (var message, var selectedFiles, startAnother) = GetLogMessage(_dbCtx, changedFiles);
                    await ExecuteFileChanges(selectedFiles);
                    // The files are saved either way; a failed after-save command ends as a warning.
                    commandSucceeded &= await RunPostCommitCommandAsync(progress, message, cancellationToken);
                    changedFiles = changedFiles.Except(selectedFiles).ToList();
                }
                // Recorded after the done report, whose toast looks at the commit on record before this one.
                await ReportProgressDone(commandSucceeded ? CommitProgressForm.MessageType.Complete : CommitProgressForm.MessageType.Warning);
                Settings.RecordCommit();
            }
            catch (OperationCanceledException)
            {
                // This handler must come before the general one; otherwise cancellation would be
                // reported as an error. Neither handler records a commit.
                await ReportProgressDone(CommitProgressForm.MessageType.Cancel);
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "Folder.CommitAsync");
                progress.Error(e.Message);
                await ReportProgressDone(CommitProgressForm.MessageType.Error);
            }
        }

            /// <summary>
            /// With no command configured, this returns true, so the overall result stays Complete.
            /// </summary>
            private async Task<bool> RunPostCommitCommandAsync(IProgress<CommitProgressForm.ProgressLog> progress, string message, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(_connectionInfo.ExecuteAfterCommit))
            {
                progress.Report("No post-commit command found", CommitProgressForm.MessageType.Info, null);
                return true;
            }
            var sw = Stopwatch.StartNew();
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.PostCommitCommandStart);
            
            progress.Report("Running after-save command", CommitProgressForm.MessageType.Info, null);

            // Backslashes are doubled before substitution, so C:\db becomes C:\\db; an empty value
            // becomes "." instead.
            string root = _connectionInfo.RootDirectory.Replace("\\", "\\\\");
            string rel = _connectionInfo.RelPath_DatabaseLevel.Replace("\\", "\\\\");
            if (string.IsNullOrEmpty(root))
                root = ".";
            if (string.IsNullOrEmpty(rel))
                rel = ".";

            // In the message, each double quote becomes backslash-quote-backslash-quote, so a"b is
            // passed as a\"\"b.
            var result = await CommandExecute.RunCommandAsync(
                _workingDirectoryPath,
                _connectionInfo.ExecuteAfterCommit,
                new List<CommandExecute.Variable>
                {
                    new CommandExecute.Variable("%dbpath", rel),
                    new CommandExecute.Variable("%rootdir", root),
                    new CommandExecute.Variable("%message", message?.Replace("\"", "\\\"\\\"")),
                },
                progress,
                cancellationToken,
                _connectionInfo.AutoCloseCommandWindow
            );

            if (result.Success)
            {
                progress.Report("After-save command finished", CommitProgressForm.MessageType.Info, null);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.PostCommitCommandSuccess, new TimedProperties(sw.Elapsed, null));
            }
            else
            {
                // A failure here does not undo the file changes already made; it only produces a
                // warning and telemetry.
                progress.Report($"File changes were successful, but the after-save command finished with errors.", CommitProgressForm.MessageType.Warning, null);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.PostCommitCommandFail, new TimedProperties(sw.Elapsed, null) { Info = GetReportableExecutable() + GetReportableError(result.Error) });
                HelpUserWithError(result.Error, progress);
            }

            // This entry is logged in addition to the success or failure entry above, using the
            // same elapsed time.
            if (cancellationToken.IsCancellationRequested)
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.PostCommitCommandCancel, new TimedProperties(sw.Elapsed, null));

            // CommitAsync combines this result across batches, so one failed run turns the final
            // report into a warning.
            return result.Success;
        }

        private string GetReportableExecutable()
        {
            // Only the first space-separated token is reported: "git commit" gives "git", while a
            // token longer than ten characters is masked. A null command yields null.
            var s = _connectionInfo.ExecuteAfterCommit?.Split(' ').FirstOrDefault();
            return s?.Length > 10 ? "[>10char]" : s;
        }

        private string GetReportableError(string error)
        {
            // A null error matches no typed case and falls to the empty default. The leading bar
            // separates the tag from the executable name in the telemetry info.
            switch (error)
            {
                case string s when s.Contains("is not recognized"):
                    return "|[bad command]";
                case string s when s.Contains("empty commit message"):
                    return "|[empty message]";
                case string s when s.Contains("no username supplied"):
                    return "|[no username]";
                case string s when s.Contains("no repository found"):
                    return "|[no repo]";
                default:
                    return "";
            }
        }

        private void HelpUserWithError(string error, IProgress<CommitProgressForm.ProgressLog> progress)
        {
            if (error == null)
                return;

            // Only the not-recognized error gets an extra hint; other errors are already covered
            // by the warning the caller reported.
            if (error.Contains("is not recognized"))
                progress.Warn("If you just installed the program being called, try restarting SSMS and/or your computer to refresh environment variable paths");
        }

        internal override async Task<List<VCSFile>> GetFilesFromRepo(List<Database.DBObject> data, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
        {
            // The throbber shows a constant "Reading files" message until both using blocks end,
            // including on cancellation or exceptions.
            using (var sp = new SteadyProgress(progress, cancellationToken))
            using (var throbber = sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Reading files... {0}")))
            {
                // One VCSFile is built per object, with no exclusion filtering, all rooted at the
                // working directory.
                var files = new List<VCSFile>(data.Select(x => new VCSFile(_connectionInfo,x, _workingDirectoryPath)));
                await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);

                return files;
            }
        }

        public override void Dispose()
        {

        }

        internal static bool CanWriteToDirectory(string dirPath, bool throwIfFails)
        {
            try
            {
                // The randomly named file uses a one-byte buffer and DeleteOnClose, so a
                // successful probe leaves nothing behind. The exception filter lets any failure
                // propagate when throwIfFails is true and turns it into false otherwise.
                using (File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, System.IO.FileOptions.DeleteOnClose))
                    return true;
            }
            catch when (!throwIfFails)
            {
                return false;
            }
        }
    }
}
