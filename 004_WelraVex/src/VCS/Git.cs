/*
 * Connects the commit and file-reading flows to a Git remote over HTTPS only, handing repository
 * work to LibGit2SharpRepo. TestConnection runs an aborted clone, and when a 404 comes with a
 * GitHub organisation that blocks app access, it keeps asking the user to grant access and
 * retrying until access works or the user declines. CleanRepoPath rewrites pasted clone commands
 * and SSH-style addresses into HTTPS URLs. CommitAsync excludes items, checks out files, loads
 * database scripts, finds changes, resets, writes files and commits, in that order. It then reads
 * the committed scripts back from the branch, compares them with what was written and logs the
 * outcome to telemetry.
 */
#region Imports

using DiffPlex;
using DiffPlex.DiffBuilder.Model;
using LibGit2Sharp;
using Microsoft.Alm.Authentication;
using Newtonsoft.Json;
using Octokit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;

#endregion Imports

namespace WelraVex.VCS
{
    internal class Git: VersionControlSystem
    {
        #region Misc functions

        public async static Task<VersionControlSystem.TestResponse> TestConnection(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            ConnectionInfo conn = new ConnectionInfo(url, VCS_Type.Git, protocol);

            // Non-HTTPS protocols come back as a failed TestResponse rather than an exception,
            // unlike CleanRepoPath, which throws for them.
            if (conn.Protocol != ConnectionInfo.Protocol_Type.Https)
            {
                return new TestResponse(false, new NotImplementedException("Protocol not yet supported"));
            }

            TestResponse ret = await LibGit2SharpRepo.RunAbortedClone(parentWindow, conn);

            // Retries only while the clone fails with a LibGit2Sharp 404 and GitHub reports that
            // the organisation denies app access. If the user declines the prompt, the last failed
            // response is returned; any other result ends the loop.
            while (ret.Exception is LibGit2SharpException && ret.Exception.Message.Contains("404") && await IsGitHubOrgDenyingAppAccess(url))
            {
                if (!PromptForGitHubOrgAccess(url))
                    return ret;

                ret = await LibGit2SharpRepo.RunAbortedClone(parentWindow, conn);
            }

            return ret;
        }

        public Git(ConnectionInfo connectionInfo, Database.DatabaseContext dbCtx) : base (connectionInfo, dbCtx) {}

        public static Task<bool> ValidLocalRepoExists(ConnectionInfo connectionInfo) => LibGit2SharpRepo.ValidLocalRepoExists(connectionInfo);

        /// <summary>
        /// Applies the rewrites in sequence, so each step sees the output of the one before it. A
        /// non-HTTPS protocol throws before any rewriting.
        /// </summary>
        public static string CleanRepoPath(string url, ConnectionInfo.Protocol_Type protocol)
        {
            const string VisualStudioUrlSsh = "@vs-ssh.visualstudio.com:v3/";
            const string VisualStudioUrlGitSshg = "git@ssh.dev.azure.com:v3/";
            if (protocol != ConnectionInfo.Protocol_Type.Https)
            {
                throw new NotImplementedException("Protocol not yet supported");
            }

            //trim
            url = url.Trim();

            //Remove anything before
            if (url.StartsWith("git clone"))
                url = url.Substring("git clone".Length).Trim();

            //Shorten for svn link
            if (url.EndsWith("/trunk/"))
                url = url.Replace("/trunk/", "/");

            //GH for Win prefers \
            url = url.Replace("file:///", "");
            url = url.Replace("file://", "");

            //normalize website urls - some clients work poorly
            url = url.Replace("://www.github.com", "://github.com");

            //normalize git urls - some clients work poorly
            url = url.Replace("ssh+git://", "git://");
            url = url.Replace("ssh://", "https://");
            url = url.Replace("git://github.com", "https://github.com");

            //remove a colon directly before a path
            if (url.Length > 7)
            {
                int i = url.IndexOf(":/", 7);
                if (i > 0)
                    url = url.Substring(0, i) + url.Substring(i + 1);
            }


            if (url.Contains(VisualStudioUrlSsh))
            {
                int posUsernameStart = url.IndexOf(VisualStudioUrlSsh) + VisualStudioUrlSsh.Length;
                string username = url.Substring(posUsernameStart, url.IndexOf("/", posUsernameStart) - posUsernameStart);
                int posPathStart = posUsernameStart + username.Length + 1;
                string project = url.Substring(posPathStart, url.IndexOf("/", posPathStart) - posPathStart);
                int posRepoNameStart = posPathStart + project.Length + 1;
                string repo = url.Substring(posRepoNameStart);

                url = "https://" + username + ".visualstudio.com/" + project + "/_git/" + repo;
            }
            if (url.Contains(VisualStudioUrlGitSshg))
            {
                int posUsernameStart = url.IndexOf(VisualStudioUrlGitSshg) + VisualStudioUrlGitSshg.Length;
                string username = url.Substring(posUsernameStart, url.IndexOf("/", posUsernameStart) - posUsernameStart);
                int posPathStart = posUsernameStart + username.Length + 1;
                string project = url.Substring(posPathStart, url.IndexOf("/", posPathStart) - posPathStart);
                int posRepoNameStart = posPathStart + project.Length + 1;
                string repo = url.Substring(posRepoNameStart);

                url = "https://dev.azure.com/" + username + "/" + project + "/_git/" + repo;
            }

            url = ConvertSshColonUrlToHttps(url, "bitbucket.org");
            url = ConvertSshColonUrlToHttps(url, "gitlab.com");
            url = ConvertSshColonUrlToHttps(url, "github.com");

            int idxColon = url.IndexOf(":");
            if (!(idxColon > 0 && idxColon < 8) && !url.StartsWith(@"\") && !url.StartsWith(@"/"))
            {
                url = "https://" + url;
            }

            //trim spaces
            return url.Trim();

            // Needs a slash after the owner segment; everything after that slash, including any
            // ".git" suffix, is kept as the repo part.
            string ConvertSshColonUrlToHttps(string repoUrl, string domain)
            {
                string pattern = @"git@" + domain + ":";
                string newTemplate = @"https://" + domain + "/";
                if (repoUrl.Contains(pattern))
                {
                    int posUsernameStart = repoUrl.IndexOf(pattern) + pattern.Length;
                    string username = repoUrl.Substring(posUsernameStart, repoUrl.IndexOf("/", posUsernameStart) - posUsernameStart);
                    int posRepoNameStart = posUsernameStart + username.Length + 1;
                    string repo = repoUrl.Substring(posRepoNameStart);
                    repoUrl = newTemplate + username + "/" + repo;
                }
                return repoUrl;
            }
        }
        #endregion Misc functions

        #region Interface (Commit, GetFiles)

        /// <summary>
        /// The repository is opened with CancellationToken.None, so a commit can't be cancelled
        /// once started.
        /// </summary>
        internal override async Task CommitAsync(List<DBObject> data, CommitContext_Type context)
        {
            var window = new Helpers.WindowHelper(CommitExecutionForm.FormKey);
            var progress = new Progress<ProgressLog>();

            using (var repo = await LibGit2SharpRepo.Open(_connectionInfo, progress, CancellationToken.None, window, false))
            {

                string repoRoot = repo.WorkingDirectoryPath;

                //Parallel
                List<DBObject> selectedItems = await Task.Run(() => ApplyExclusions(data));

                // Checkout runs alongside the database script load and is awaited before VCS file
                // objects are built from the working directory.
                Task checkOut = repo.CheckOutFiles(selectedItems, context);

                await LoadScriptsFromDatabase(selectedItems);

                await checkOut;

                var selectedFiles = GetVcsFileObjects(selectedItems, repoRoot);

                selectedFiles = await FindChangesInDirectory(repoRoot, selectedFiles, context);

                // Reset happens after change detection and before the changed files are written
                // and committed.
                await repo.Reset();

                await ExecuteFileChanges(selectedFiles);

                try
                {
                    // The commit message is empty when no commit form is present.
                    await Task.Run(() => repo.CommitFiles(selectedFiles, CommitForm?.txtMessage.Text ?? ""));
                }
                catch (EmptyCommitException ex)
                {
                    // An empty commit is logged, reported to the progress log and rethrown, so
                    // VerifyCommit does not run.
                    ExceptionHandler.Warn(ex, "git-empty-commit", selectedFiles.Count.ToString(), true);
                    progress.Report(ex.Message, MessageType.Error);
                    throw;
                }

                // Only files that exist in the database are checked, and they are read back from
                // the checkout path on the configured branch.
                VerifyCommit(_connectionInfo.GetCheckoutPath(), _connectionInfo.Branch, selectedFiles.Where(x => x.IsInDB).ToList(), _connectionInfo);
            }
        }

        /// <summary>
        /// Checks out the requested items, builds one VCSFile per DBObject against the working
        /// directory and loads their scripts while a throbber reports progress. The repository is
        /// disposed after the list is returned.
        /// </summary>
        internal override async Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
        {
            LibGit2SharpRepo repo = await LibGit2SharpRepo.Open(_connectionInfo, progress, cancellationToken, parentWindow, false);

            using (repo)
            {
                await repo.CheckOutFiles(data, CommitContext_Type.Item);
                SteadyProgress sp = new SteadyProgress(progress, cancellationToken);

                using (var throbber = sp.GetConstantThrobber(new ProgressLog(MessageType.Reading,"Reading files... {0}")))
                {
                    List<VCSFile> files = new List<VCSFile>(data.Select(x => new VCSFile(_connectionInfo, x, repo.WorkingDirectoryPath)));
                    await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);
                    return files;
                }
            }
        }

        #endregion Interface (Commit, GetFiles)

        public override void Dispose()
        {
            //Nothing to do
        }

        /// <summary>
        /// Runs as a telemetry experiment, and every exception is caught and logged as a failure,
        /// so verification never fails the commit. An empty list returns after ExperimentStart
        /// without logging a success or failure.
        /// </summary>
        private void VerifyCommit(string bareRepoPath, string branchName, List<VCSFile> writtenFiles, ConnectionInfo connInfo)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentStart, "VerifyCommit");
            try
            {
                if (writtenFiles.Count() == 0)
                    return;
                var scripts = LibGit2SharpRepo.GetScriptsFromBareRepo(bareRepoPath, branchName, writtenFiles.Select(x => x.RelPath).ToList());

                int mismatchCount = 0;
                foreach ((string path, string script) in scripts)
                {
                    VCSFile file = writtenFiles.FirstOrDefault(x => x.RelPath == path);
                    if (file == null)
                    {
                        ExceptionHandler.Warn(new Exception("File not found for script"), "VerifyCommit-missing-file");
                    }
                    else
                    {
                        string savedScript = file.Data.Script;

                        // Both sides pass through PrepScriptForCompare before an ordinal
                        // invariant-culture comparison. Each mismatch is logged with the two hash
                        // codes and counted.
                        if (!script.PrepScriptForCompare().Equals(savedScript.PrepScriptForCompare(), StringComparison.InvariantCulture))
                        {
                            ExceptionHandler.Warn(new Exception("Script in index differs from file as written"), "VerifyCommit-mismatch", $"{savedScript.GetHashCode()}!={script.GetHashCode()}");
                            mismatchCount++;
                        }
                    }
                }

                if (mismatchCount > 0)
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentFail, $"Mismatched: {mismatchCount} Total: {writtenFiles.Count}");
                else
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentSuccess, $"Total: {writtenFiles.Count}");
            }
            catch (Exception ex)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentFail, ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a URL that isn't absolute, for hosts that aren't GitHub cloud, and on
        /// AuthorizationException, which is logged. Other exceptions reach the caller.
        /// </summary>
        internal static async Task<bool> IsGitHubOrgDenyingAppAccess(string url)
        {
            try
            {
                return Uri.TryCreate(url, UriKind.Absolute, out var uri) && GitHubTroubleshooter.IsGitHubCloud(uri) && await GitHubTroubleshooter.GetRepoAccessRestriction(uri).ConfigureAwait(false) == GitHubTroubleshooter.RepoAccessRestriction.OrgDeniedAppAccess;
            }
            catch (AuthorizationException aex)
            {
                ExceptionHandler.Log(aex, additionalInfo: "GitHubOrgCheck");
                return false;
            }
        }

        internal static bool PromptForGitHubOrgAccess(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && GitHubTroubleshooter.PromptForOrgAccess(uri);
        }
    }
}
