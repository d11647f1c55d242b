/*
 * Connects the program's database objects to a Git repository. It tests HTTPS connections with a
 * clone that is stopped early, and rewrites pasted repository addresses into HTTPS form. It
 * commits changed objects and reads object scripts back from a local clone. CommitAsync opens a
 * LibGit2SharpRepo and works out which files changed, then repeats prompt, reset, file write and
 * commit until no follow-up round is asked for. The two _commit fields carry the files left and
 * the follow-up flag between rounds. Any failure is sorted into a message type and reported once
 * at the end.
 */
using LibGit2Sharp;
using Newtonsoft.Json.Linq;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static WelraVex.Controller.VersionController;
using static WelraVex.Database.DatabaseContext;
using static WelraVex.Forms.CommitProgressForm;
using static WelraVex.Troubleshooting.GitHubTroubleshooter;
using static WelraVex.Utils.ErrorDialog;
using static WelraVex.Utils.SteadyProgress;
using Label = WelraVex.Troubleshooting.AdditionalInformation.Label;

namespace WelraVex.VCS
{
    class Git : VersionControlSystem
    {
        // The commit's progress window, opened when the commit asks for its parent window.
        private IWin32Window ParentWindow => StartCommitProgress().ParentWindow;
        /// <summary>
        /// Files still waiting to be committed; set after the changes are found and replaced after
        /// each round of the commit loop.
        /// </summary>
        private List<VCSFile> _commitChangedFiles;
        /// <summary>
        /// The flag returned by the last round; together with a non-empty _commitChangedFiles it
        /// starts another round.
        /// </summary>
        private bool _commitWarnOnCommit;

        /// <summary>
        /// Only HTTPS is tested. Other protocols get a failed TestResponse holding a
        /// NotImplementedException rather than a thrown exception.
        /// </summary>
        public static async Task<TestResponse> TestConnection(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            ConnectionInfo conn = new ConnectionInfo(url, VCS_Type.Git, protocol);

            if (conn.Protocol != ConnectionInfo.Protocol_Type.HTTPS)
            {
                return new TestResponse(false, new NotImplementedException("Protocol not yet supported"));
            }

            TestResponse ret = await LibGit2SharpRepo.RunAbortedClone(parentWindow, conn);
            // Retries only while the clone failed with a LibGit2SharpException whose message
            // contains "404" and GitHub reports that the organization denies the app access. Each
            // pass prompts the user. Declining returns the last failed response, and accepting
            // clones again, so the loop runs until the 404 clears or the user declines.
            while (ret.Exception is LibGit2SharpException && ret.Exception.Message.Contains("404") && await GitHubOrgCheck(url))
            {
                if (!GitHubOrgWarning(url))
                    return ret;
                ret = await LibGit2SharpRepo.RunAbortedClone(parentWindow, conn);
            }

            return ret;
        }

        /// <summary>
        /// True only for an absolute URL on GitHub cloud whose access restriction is
        /// OrgDeniedAppAccess. Because &amp;&amp; short-circuits, other hosts are never queried. An
        /// AuthorizationException is logged and counts as false; any other exception propagates to
        /// the caller.
        /// </summary>
        internal static async Task<bool> GitHubOrgCheck(string url)
        {
            try
            {
                return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && IsGitHubCloud(uri) &&
                    await GetRepoAccessRestriction(uri).ConfigureAwait(false) == RepoAccessRestriction.OrgDeniedAppAccess;
            }
            catch (Octokit.AuthorizationException ex)
            {
                ExceptionHandler.Log(ex, "GitHubOrgCheck");
                return false;
            }
        }

        /// <summary>
        /// An unparseable URL returns false without showing the prompt.
        /// </summary>
        internal static bool GitHubOrgWarning(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && PromptForOrgAccess(uri);
        }


        public Git(ConnectionInfo connectionInfo, DatabaseContext dbCtx) : base(connectionInfo, dbCtx)
        {
        }

        /// <summary>
        /// Checks to see if a valid local repo exists
        /// </summary>
        /// <param name="connectionInfo">The connection info.</param>
        public static Task<bool> ValidLocalRepoExists(ConnectionInfo connectionInfo)
        {
            return LibGit2SharpRepo.ValidLocalRepoExists(connectionInfo);
        }

        /// <summary>
        /// Cleans up a possibly raw-pasted repo URL
        /// </summary>
        /// <param name="url">The repo to clean.</param>
        public static string CleanRepoPath(string url, ConnectionInfo.Protocol_Type protocol)
        {
            string ConvertSshColonUrlToHttps(string value, string domain)
            {
                string sshPrefix = "git@" + domain + ":";
                if (value.Contains(sshPrefix))
                {
                    int startOfOwner = value.IndexOf(sshPrefix) + sshPrefix.Length;
                    string ownerName = value.Substring(startOfOwner, value.IndexOf("/", startOfOwner) - startOfOwner);

                    int startOfRepo = startOfOwner + ownerName.Length + 1;
                    string repoName = value.Substring(startOfRepo);

                    value = $"https://{domain}/{ownerName}/{repoName}";
                }
                return value;
            }

            // Unlike TestConnection, a non-HTTPS protocol throws here instead of returning a
            // result.
            if (protocol != ConnectionInfo.Protocol_Type.HTTPS)
            {
                throw new NotImplementedException("Protocol not yet supported");
            }

            url = url.Trim();

            // copied raw from GitHub or Bitbucket or GitLab
            if (url.StartsWith("git clone"))
            {
                url = url.Substring("git clone".Length).Trim();
            }

            if (url.EndsWith("/trunk/")) url = url.Replace("/trunk/", "/");

            url = url.Replace("file:///", Path.DirectorySeparatorChar == '/' ? "/" : ""); // without drive letters the root stays
            url = url.Replace("file://", "");
            url = url.Replace("://www.github.com", "://github.com");
            url = url.Replace("ssh+git://", "git://");
            url = url.Replace("ssh://", "https://");
            url = url.Replace("git://github.com", "https://github.com");

            if (url.Length > 7)
            {
                int index = url.IndexOf(":/", 7);
                if (index > 0)
                {
                    url = url.Substring(0, index) + url.Substring(index+1);
                }
            }

            // we can fix some URLs
            string prefix="@vs-ssh.visualstudio.com:v3/";
            if (url.Contains(prefix))
            {
                int startOfTeamName = url.IndexOf(prefix) + prefix.Length;
                string teamName = url.Substring(startOfTeamName, url.IndexOf("/", startOfTeamName) - startOfTeamName);

                int startOfCollection = startOfTeamName + teamName.Length + 1;
                string collectionName = url.Substring(startOfCollection, url.IndexOf("/", startOfCollection) - startOfCollection);

                int startOfProject = startOfCollection + collectionName.Length + 1;
                string projectName = url.Substring(startOfProject);

                url = $"https://{teamName}.visualstudio.com/{collectionName}/_git/{projectName}";
            }
            prefix = "git@ssh.dev.azure.com:v3/";
            if (url.Contains(prefix))
            {
                int startOfTenant = url.IndexOf(prefix) + prefix.Length;
                string tenant = url.Substring(startOfTenant, url.IndexOf("/", startOfTenant) - startOfTenant);

                int startOfCollection = startOfTenant + tenant.Length + 1;
                string collectionName = url.Substring(startOfCollection, url.IndexOf("/", startOfCollection) - startOfCollection);

                int startOfProject = startOfCollection + collectionName.Length + 1;
                string projectName = url.Substring(startOfProject);

                url = $"https://dev.azure.com/{tenant}/{collectionName}/_git/{projectName}";
            }

            // Each call changes the URL only when its host's "git@host:" prefix is present.
            url = ConvertSshColonUrlToHttps(url, "bitbucket.org");
            url = ConvertSshColonUrlToHttps(url, "gitlab.com");
            url = ConvertSshColonUrlToHttps(url, "github.com");

            int colonPosition = url.IndexOf(":");

            // if it has https: or C:/ at the front, don't change anything
            // Make sure it otherwise has https:// on the front
            if (colonPosition >= 1 && colonPosition <= 7)
            {
                // ok as is
            }
            else if (!url.StartsWith("\\") && !url.StartsWith("/"))
            {
                // file or UNC path is ok, leave it alone
                url = "https://" + url;
            }

            // The final Trim catches spaces left by the prefix removal and replacements.
            return url.Trim();
        }

        /// <summary>
        /// A successful commit reports completion inside CommitChangesAsync. A failure is caught
        /// below and reported once after the try. A LibGit2Sharp error with a recoverable inner
        /// exception is rethrown without that report.
        /// </summary>
        internal override async Task CommitAsync(List<DBObject> data, CommitContext_Type context)
        {
            // Progress<T> captures the current SynchronizationContext, so reports from background
            // work reach the log form through that context when one exists.
            IProgress<ProgressLog> progress = new Progress<ProgressLog>(value => { WriteProgress(value.MessageType, value.Message, value.Id); _progressForm.LogMessage(value); });
            // CancellationToken.None is never canceled, so the ThrowIfCancellationRequested checks
            // below always pass.
            CancellationToken cancellationToken = CancellationToken.None;
            // Each read of ParentWindow calls StartCommitProgress, so it is read once and the
            // handle is passed on to every dialog.
            IWin32Window window = ParentWindow;
            Performance perf = new Performance();
            perf.LogSegment("Open progress dialog", null);
            // Restarted after the message dialog, so the success telemetry excludes the time spent
            // typing the message.
            Stopwatch sw = Stopwatch.StartNew();
            bool fail = false;
            MessageType? caughtExceptionType = null;
            // Still null when handed to CommitChangesAsync; only the SQL and LibGit2Sharp handlers
            // fill it for the final report.
            AdditionalInformation troubleshootingInfo = null;
            // Kept outside the try so the general handler can put the found changes into its
            // diagnostic log. It stays null if the failure comes before they are found.
            List<VCSFile> changedFiles = null;

            async Task<LibGit2SharpRepo> OpenRepositoryAsync()
            {
                return await LibGit2SharpRepo.Open(_connectionInfo, progress, cancellationToken, window, false);
            }

            // Runs one commit round and returns the user's follow-up flag with the changed files
            // that were not selected. Its parameters shadow the outer locals.
            async Task<(bool, List<VCSFile>)> CommitChangesAsync(Stopwatch sw, Performance perf, IProgress<ProgressLog> progress, IWin32Window window, AdditionalInformation troubleshootingInfo, LibGit2SharpRepo repo, List<VCSFile> changedFiles, CancellationToken cancellationToken)
            {
                // No changes ends the whole commit. The round reports Info as done and returns
                // (false, empty list), which stops the loop.
                if (changedFiles.Count == 0)
                {
                    progress.Info("Object(s) unchanged; operation aborted");
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitNoChanges, new CommitProperties(changedFiles, sw.Elapsed));
                    await ReportProgressDone(MessageType.Info);
                    return (false, new List<VCSFile>());
                }

                cancellationToken.ThrowIfCancellationRequested();

                progress.Preparing("Opening message dialog...");
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitMessagePrompt, new CommitProperties(changedFiles, sw.Elapsed));
                (string logMessage, List<VCSFile> selectedFiles, bool warnOnCommit) = GetLogMessage(_dbCtx, changedFiles);
                sw.Restart();
                perf.LogSegment("Get message", changedFiles.Count);

                cancellationToken.ThrowIfCancellationRequested();

                await Try(async () =>
                {
                    // The reset runs before the selected files are written, so the writes and the
                    // commit start from the repository's state.
                    await repo.Reset();
                    await ExecuteFileChanges(selectedFiles);

                    // All file system changes must come before commit or FindChanges will be wrong and there will always
                    // be uncommitted changes. Also, if there are no changes at the end of all this work, the
                    // Commit() will throw a LibGit2Sharp.EmptyCommitException
                    try
                    {
                        // CommitFiles is synchronous and runs on the thread pool.
                        await Task.Run(() => repo.CommitFiles(selectedFiles, logMessage));
                    }
                    catch (EmptyCommitException ex)
                    {
                        // An empty commit is logged as a warning with the selected count and shown
                        // as an error. It is then rethrown for Try to handle.
                        ExceptionHandler.Warn(ex, "git-empty-commit", selectedFiles.Count.ToString());
                        progress.Report(ex.Message, MessageType.Error);
                        throw;
                    }
                }, ErrorContext.VCS, window, troubleshootingInfo).RunOnBackgroundThread();
                perf.LogSegment("Write", selectedFiles.Count);
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report("Commit successful", MessageType.Complete);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitSuccess, new CommitProperties(selectedFiles, sw.Elapsed));
                // For example, 5 changed files with 3 selected leave 2 for a possible next round.
                List<VCSFile> uncommittedFiles = changedFiles.Except(selectedFiles).ToList();
                // When another commit of the files left follows, the done report waits for the last one.
                if (warnOnCommit && uncommittedFiles.Count > 0)
                    return (warnOnCommit, uncommittedFiles);
                // Recorded after the done report, whose toast looks at the commit on record before this one.
                await ReportProgressDone(MessageType.Complete);
                // Runs only in the round that reports done, so a series of rounds records a single
                // commit.
                Settings.RecordCommit();
                return (warnOnCommit, uncommittedFiles);
            }

            try
            {
                // The using block disposes the repository after the last round or on any
                // exception.
                using (LibGit2SharpRepo repo = await OpenRepositoryAsync())
                {
                    async Task<List<VCSFile>> FindChangedFilesAsync()
                    {
                        string workingDirectoryPath = repo.WorkingDirectoryPath;
                        // Exclusions are applied on the thread pool before checkout, so excluded
                        // objects are neither checked out nor compared.
                        List<DBObject> objects = await Task.Run(() => ApplyExclusions(data));
                        // The checkout is started but not awaited, so it overlaps with loading
                        // scripts from the database. It is awaited before the working directory is
                        // read.
                        Task checkOut = repo.CheckOutFiles(objects, context);
                        await LoadScriptsFromDatabase(objects);
                        await checkOut;
                        List<VCSFile> files = GetVcsFileObjects(objects, workingDirectoryPath);
                        // Files are mapped to working-directory paths and compared there, and only
                        // the differing ones are returned.
                        return await FindChangesInDirectory(workingDirectoryPath, files, context);
                    }

                    changedFiles = await FindChangedFilesAsync();
                    _commitChangedFiles = changedFiles;
                    // With "Start another commit" ticked, the dialog opens again with the files left.
                    do
                    {
                        (bool warnOnCommit, List<VCSFile> uncommittedFiles) = await CommitChangesAsync(sw, perf, progress, window, troubleshootingInfo, repo, _commitChangedFiles, cancellationToken);
                        // For example, 4 changed files with 1 committed and the follow-up flag set
                        // start another round with the 3 left.
                        _commitChangedFiles = uncommittedFiles;
                        _commitWarnOnCommit = warnOnCommit;
                    }
                    while (_commitWarnOnCommit && _commitChangedFiles.Count > 0);
                }
            }
            catch (SqlException ex)
            {
                ExceptionHandler.Log(ex);
                fail = true;
                caughtExceptionType = MessageType.Error;
                // Only SQL errors get the SQL troubleshooting content in the final report.
                troubleshootingInfo = DialogSqlErrorTroubleshootingInfo;
            }
            catch (FileNotFoundException ex)
            {
                ExceptionHandler.Log(ex);
                fail = true;
                // A missing file ends as a warning, not an error, and adds no troubleshooting
                // content.
                caughtExceptionType = MessageType.Warning;
            }
            catch (InvalidScriptSyntaxException ex)
            {
                ExceptionHandler.Log(ex);
                fail = true;
                caughtExceptionType = MessageType.Warning;
            }
            catch (LibGit2SharpException ex)
            {
                // A recoverable inner exception goes up to the caller after logging, and the
                // progress window is not closed here.
                if (ex.InnerException is IRecoverableException iex)
                {
                    ExceptionHandler.Log(ex);
                    throw;
                }
                else
                {
                    ExceptionHandler.Log(ex);
                    fail = true;
                    caughtExceptionType = MessageType.Error;
                    // The button's caption depends on the connection type, and clicking it copies
                    // recent Git log entries to the clipboard.
                    Label logCopyButton = new Label(
                        "0312dde7763645b294119410de0e02be.png",
                        -1,
                        320 - 82,
                        110,
                        23,
                        _connectionInfo.Type == VCS_Type.Git ? "Copy Git Log" : "Copy Svn Log",
                        System.Drawing.ContentAlignment.MiddleLeft,
                        () =>
                        {
                            GitLogStreamReader lsr = null;
                            // Only a Git connection sets a reader; for any other type the click
                            // copies nothing.
                            if (_connectionInfo.Type == VCS_Type.Git)
                            {
                                using (StreamReader sr = new StreamReader(Settings.GetGitExceptionFilePath(_connectionInfo)))
                                    lsr = new GitLogStreamReader(sr, Settings.GitLogEntriesToCopy);
                            }

                            if (lsr != null)
                            {
                                string data = lsr.ReadAsString();
                                // The clipboard is left unchanged when the read log is empty.
                                if (!string.IsNullOrEmpty(data))
                                    Clipboard.SetDataObject(data);
                            }
                        },
                        "vcscopylogbutton");

                    // Shows the VCS troubleshooting content with a link to the commit log help and
                    // the copy button.
                    troubleshootingInfo = new AdditionalInformation(VCSTroubleshootingWindowContent).AddButton(OpenCommitLogTroubleshootingWindowHyperlink).Add(logCopyButton);
                }
            }
            catch (OperationCanceledException ex)
            {
                // A cancel is the user's choice: it is logged without an error dialog, and the
                // progress window ends as canceled.
                ExceptionHandler.Log(ex, alertUser: false);
                fail = true;
                caughtExceptionType = MessageType.Cancel;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
                // Any other failure opens a modal dialog with a diagnostic log built from the
                // connection, the exception and the changed files, which may be null. The final
                // error report follows only after the dialog closes.
                var f = new LogMessageForm(ctx: _dbCtx)
                {
                    Owner = window as Form,
                    CommitId = _connectionInfo.CommitId,
                    CommitUrl = _connectionInfo.CommitUrl,
                    ExceptionMessage = ex.Message,
                    SuccessMessage = null,
                    SuccessButtonClickCallback = null,
                    ErrorMessage = NotSupportedTroubleshooter.GetLogMessage(_connectionInfo, ex, changedFiles),
                    TopMessage = "Your repository may not be compatible with WelraVex. Copy the diagnostic log below and send to %SUPPORT_LINK%."
                };
                f.ShowDialog(window);
                fail = true;
                caughtExceptionType = MessageType.Error;
            }

            if (fail)
            {
                // Every handler that sets fail also sets a message type, so Value is safe to read.
                Debug.Assert(caughtExceptionType != null);
                await ReportProgressDone(caughtExceptionType.Value, troubleshootingInfo);
            }
        }

        /// <summary>
        /// Checks out the requested objects as single items, then shows a steady "Reading files"
        /// indicator while their scripts load. The repository is disposed on success or failure
        /// once Open has returned.
        /// </summary>
        internal override async Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
        {
            LibGit2SharpRepo repo = await LibGit2SharpRepo.Open(_connectionInfo, progress, cancellationToken, parentWindow, false);
            using (repo)
            {
                await repo.CheckOutFiles(data, CommitContext_Type.Item);
                using (var sp = new SteadyProgress(progress, cancellationToken))
                using (sp.GetConstantThrobber(new ProgressLog(MessageType.Reading, "Reading files... {0}")))
                {
                    // Builds one VCSFile per object, in input order, each rooted at the working
                    // directory.
                    List<VCSFile> files = new List<VCSFile>(data.Select(x => new VCSFile(_connectionInfo, x, repo.WorkingDirectoryPath)));
                    await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);
                    return files;
                }
            }
        }

        /// <summary>
        /// Holds nothing to release; each repository is disposed by the using block of the method
        /// that opened it.
        /// </summary>
        public override void Dispose()
        {
            return;
        }
    }
}
