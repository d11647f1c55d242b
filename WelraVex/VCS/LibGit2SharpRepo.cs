/*
 * Wraps a LibGit2Sharp repository for one connection profile. It opens the clone at the profile's
 * checkout path, cloning first when no valid clone exists. Each open gets its own throwaway index
 * file and working directory. It then fetches and resets to the remote branch. After that it
 * supports checking out selected paths, staging, committing and pushing files, switching and
 * creating branches, and reading history and file contents. Open is the entry point: it runs the
 * private constructor and then OpenRepoWithCloneIfNeeded, which fills _repo, _indexPath and
 * _wdPath that every instance method relies on. Network calls take credentials from
 * GetGitCredentialProvider and report login success only after the call returns. Dispose releases
 * the repository and deletes the temporary paths in the background.
 */
using Alphaleonis.Win32.Filesystem;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;
using FetchOptions = LibGit2Sharp.FetchOptions;
using ProgressHandler = LibGit2Sharp.Handlers.ProgressHandler;
using Repository = LibGit2Sharp.Repository;
using RepositoryNotFoundException = LibGit2Sharp.RepositoryNotFoundException;
using TransferProgressHandler = LibGit2Sharp.Handlers.TransferProgressHandler;
using UserCancelledException = LibGit2Sharp.UserCancelledException;
using WelraVex.Extensions;

namespace WelraVex.VCS
{
    internal partial class LibGit2SharpRepo : IDisposable
    {
        /// <summary>
        /// Pairs a short branch name (the text after the last '/') with its full canonical ref
        /// name. It has static helpers that build such lists from a remote URL or from an existing
        /// clone, and lookups over those lists.
        /// </summary>
        private record RemoteBranchReference(string Name, string CanonicalName)
        {
            /// <summary>
            /// https://stackoverflow.com/questions/20914911/git-list-remote-branches-and-checkout-a-branch-without-cloning-local-repo-in-c/20955171#20955171
            /// </summary>
            /// <param name="repoUrl"></param>
            /// <returns></returns>
            public static List<RemoteBranchReference> GetFromRemote(string repoUrl, CredentialsHandler? credentialsHandler)
            {
                // List all the remote heads for the winning remote
                return Repository
                    .ListRemoteReferences(repoUrl, credentialsHandler)
                    .Where(x => x.IsLocalBranch)
                    .Select(x => new RemoteBranchReference(x.CanonicalName.Split('/').Last(), x.CanonicalName))
                    .ToList();
            }

            /// <summary>
            /// Keeps only remote-tracking branches of the first configured remote; for example
            /// "origin/feature/x" becomes Name "x". GetRemoteName runs for each branch and throws
            /// InvalidOperationException when the clone has no remotes.
            /// </summary>
            public static List<RemoteBranchReference> GetFromClone(LibGit2Sharp.Repository repo)
            {
                return repo.Branches
                    .Where(x => x.IsRemote && x.RemoteName == GetRemoteName(repo))
                    .Select(x => new RemoteBranchReference(x.FriendlyName.Split('/').Last(), x.CanonicalName))
                    .ToList();
            }

            /// <summary>
            /// Returns the repository branch whose canonical name matches this record exactly, or
            /// null when none does.
            /// </summary>
            public LibGit2Sharp.Branch? GetMatchingBranch(Repository repo)
            {
                return repo.Branches.FirstOrDefault(x => x.CanonicalName == CanonicalName);
            }

            // https://stackoverflow.com/questions/5007898/switch-from-one-git-branch-to-another-like-svn-switch
            public static RemoteBranchReference? FindBranch_Fuzzy(List<RemoteBranchReference> branches, string name)
            {
                // Tries an exact match first, then repeats the whole search on upper-cased,
                // trimmed copies of both the list and the name. For example, " Main " misses
                // "main" exactly but matches as "MAIN" on the second pass. A second-pass hit
                // returns the upper-cased copy, not the original record.
                return FindBranch(branches, name) ??
                    FindBranch(branches.Select(x => new RemoteBranchReference(x.Name?.ToUpper().Trim()!, x.CanonicalName?.ToUpper().Trim()!)).ToList(), name?.ToUpper().Trim()!);
            }

            private static RemoteBranchReference? FindBranch(List<RemoteBranchReference> branches, string name)
            {
                // Checks in order: short name, canonical name, then the query's last path segment.
                // For example, "refs/heads/dev" matches on canonical name, while "origin/dev" only
                // matches on the third test via "dev".
                return  branches.FirstOrDefault(x => x.Name == name) ??
                        branches.FirstOrDefault(x => x.CanonicalName == name) ??
                        branches.FirstOrDefault(x => x.Name == name.Split('/').Last());
            }
        }

        /// <summary>
        /// Shared generator used to append one digit from 0 to 8 to temporary paths that already
        /// exist.
        /// </summary>
        private static readonly Random random = new();
        /// <summary>
        /// Null until OpenRepoWithCloneIfNeeded finishes; instance methods dereference it with ! on
        /// the assumption that Open completed.
        /// </summary>
        private Repository? _repo;
        /// <summary>
        /// Makes Dispose idempotent, so a second call does nothing.
        /// </summary>
        private bool disposedValue;
        private readonly ConnectionInfo _connInfo;
        private readonly IProgress<ProgressLog> _progress;
        /// <summary>
        /// The one token used by every operation on this instance; the network callbacks poll it to
        /// abort transfers.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly IWin32Window? _parentWindow;
        /// <summary>
        /// When true, Reset swallows missing-branch errors instead of failing the open.
        /// </summary>
        private readonly bool _ignoreMissingBranches;
        /// <summary>
        /// Per-instance index file outside the .git folder; deleted on dispose.
        /// </summary>
        private string? _indexPath;
        /// <summary>
        /// Per-instance working directory that checkouts write into and commits stage from; deleted
        /// on dispose.
        /// </summary>
        private string? _wdPath;

        public string? WorkingDirectoryPath => _wdPath;

        /// <summary>
        /// The constructor is private, so this is the way to get an instance. It awaits clone, open
        /// and reset before returning, so the returned object always has _repo set.
        /// </summary>
        public static async Task<LibGit2SharpRepo> Open(ConnectionInfo connInfo, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window? parentWindow = null, bool ignoreMissingBranches = false)
        {
            var r = new LibGit2SharpRepo(connInfo, progress, cancellationToken, parentWindow, ignoreMissingBranches);
            await r.OpenRepoWithCloneIfNeeded();
            return r;
        }

        /// <summary>
        /// The attribute asks the runtime to let this method catch corrupted-state exceptions such
        /// as AccessViolationException from native libgit2 code, which are then rethrown wrapped.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static LibGit2Sharp.ConfigurationEntry<T> GetSetting<T>(string key)
        {
            // Reading the global git configuration needs a Repository object, so a throwaway
            // repository is initialized just for that.
            static Repository GetTempRepo(string path)
            {
                Repository.Init(path);
                return new Repository(path);
            }
            // Tries the first delete helper, then the second only if the folder still exists.
            static void DeleteTempRepo(string path)
            {
                if (Directory.Exists(path)) Utils.DirectoryHelper.DeleteDirectory(path);
                if (Directory.Exists(path)) Utils.DirectoryHelper.DeleteDirectory2(path);
            }

            // The folder name comes from encoding the current local time string, placed under the
            // application temp directory.
            var tempPath = Path.Combine(Common.TempDir, "gitSettings-" + Common.Base64Encode(DateTime.Now.ToString()));
            try
            {
                using var r = GetTempRepo(tempPath);
                // Reads only the Global level, so the throwaway repository's own local config
                // cannot affect the result.
                return r.Config.Get<T>(key, ConfigurationLevel.Global);
            }
            catch (AccessViolationException e)
            {
                throw new Exception("Memory access violation", e);
            }
            finally
            {
                // The using declaration disposes the repository when the try block exits, before
                // this finally runs, so its files are released before deletion.
                DeleteTempRepo(tempPath);
            }
        }

        /// <summary>
        /// Only stores arguments; no repository or disk work happens until
        /// OpenRepoWithCloneIfNeeded.
        /// </summary>
        private LibGit2SharpRepo(ConnectionInfo connInfo, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window? parentWindow = null, bool ignoreMissingBranches = false)
        {
            _connInfo = connInfo;
            _progress = progress;
            _cancellationToken = cancellationToken;
            _parentWindow = parentWindow;
            _ignoreMissingBranches = ignoreMissingBranches;
        }

        /// <summary>
        /// Probes the clone by fully opening it, then disposes it and removes the probe's own
        /// temporary index and working directory. It returns false only on
        /// RepositoryNotFoundException. That includes the foreign-origin case, in which
        /// OpenLibGit2SharpRepo has already deleted the checkout directory. Other errors, including
        /// a timeout, propagate.
        /// </summary>
        public static async Task<bool> ValidLocalRepoExists(ConnectionInfo connInfo)
        {
            try
            {
                // Gives the probe 30 seconds.
                using var cts = new CancellationTokenSource(30000);
                var repo = await OpenLibGit2SharpRepo(connInfo, cts.Token);
                repo.repo.Dispose();
                DeleteTemporaryPaths(repo.indexPath, repo.wdPath);
                return true;
            }
            catch (RepositoryNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters: clone if needed, open with fresh temporary paths, then Reset so the
        /// branch and index match the remote before any checkout or commit.
        /// </summary>
        private async Task OpenRepoWithCloneIfNeeded()
        {
            if (!await ValidLocalRepoExists(_connInfo))
            {
                await Clone(_parentWindow, _connInfo, _progress, _cancellationToken, ignoreMissingBranches: _ignoreMissingBranches);
            }

            // Opens again even after a successful probe, because the probe's repository and
            // temporary paths were already discarded.
            var repo = await OpenLibGit2SharpRepo(_connInfo, _cancellationToken);
            _repo = repo.repo;
            _indexPath = repo.indexPath;
            _wdPath = repo.wdPath;

            await Reset();

            if (!IsRepoInitialized(_repo))
            {
                _progress.Info("Repository appears to be empty and will be initialized upon commit");
            }
        }

        /// <summary>
        /// Note: Method is expected to fail if the profile is using a branch that doesn't exist
        /// </summary>
        public async Task Reset()
        {
            // Fetch runs first so the remote-tracking ref used by the reset below is current.
            await Fetch(_repo!, _progress, _connInfo, _parentWindow, _cancellationToken);

            // When _ignoreMissingBranches is set, NotFoundException from the reset and
            // BranchNotFoundException from the branch switch are swallowed and the head stays
            // where it is. Otherwise they propagate.
            try
            {
                if (IsRepoInitialized(_repo!))
                {
                    // A mixed reset moves the current branch and the index to the remote branch of
                    // the same name and leaves the working directory alone. For example, head
                    // "main" on remote "origin" resets to "origin/main". Local commits not on the
                    // remote drop out of the branch.
                    _repo!.Reset(ResetMode.Mixed, $"{GetRemoteName(_repo!)}/{_repo!.Head.FriendlyName}");
                }
                // A profile with no branch adopts the branch the clone is currently on.
                SetBranchIfNone(_repo!, _connInfo);
                // UpdateHead only runs when remote branches exist; it switches to the profile's
                // branch if the head differs.
                if (IsRepoInitialized(_repo!)) UpdateHead();
            }
            catch (LibGit2Sharp.NotFoundException) when (_ignoreMissingBranches)
            {

            }
            catch (BranchNotFoundException) when (_ignoreMissingBranches)
            {

            }
        }

        /// <summary>
        /// Opens the existing clone at the checkout path, but points its index and working
        /// directory at fresh paths derived from that path. For example, checkout path ".../db"
        /// gives ".../db_index" and ".../db_wd", or a digit-suffixed variant when those already
        /// exist.
        /// </summary>
        private static async Task<(Repository repo, string indexPath, string wdPath)> OpenLibGit2SharpRepo(ConnectionInfo connInfo, CancellationToken cancellationToken)
        {
            var repositoryOptions = new RepositoryOptions()
            {
                IndexPath = GetNonexistantFile(connInfo.GetCheckoutPath() + "_index"),
                WorkingDirectoryPath = GetNonexistantFolder(connInfo.GetCheckoutPath() + "_wd"),
            };
            // Only the working directory is created here; the index file is left for libgit2 to
            // write.
            Directory.CreateDirectory(repositoryOptions.WorkingDirectoryPath!);
            try
            {
                // The constructor runs on the thread pool, and the task is wrapped with
                // AbortOnCancellation on the same token.
                var repo = await Task.Run(() =>
                {
                    return new Repository(connInfo.GetCheckoutPath(), repositoryOptions);
                }, cancellationToken).AbortOnCancellation(cancellationToken);

                // Accepts the clone only if some remote URL equals the profile URL. For UNC URLs
                // starting with \\, a remote using forward slashes also counts, e.g.
                // \\srv\share\repo matches //srv/share/repo.
                if (!repo.Network.Remotes.Any(x => (x.Url == connInfo.VersionControlUrl) ||
                    (connInfo.VersionControlUrl.StartsWith(@"\\") && x.Url == connInfo.VersionControlUrl.Replace(@"\", @"/"))
                ))
                {
                    // the 'git' directory inside checkout folder matches a head in our database
                    // but it is pointing to a foreign origin and should be overwritten
                    connInfo.DeleteCheckoutDirectory();
                    // Thrown so callers treat a foreign-origin clone as absent;
                    // ValidLocalRepoExists then returns false and a fresh clone is made.
                    throw new RepositoryNotFoundException();
                }
                return (repo, repositoryOptions.IndexPath!, repositoryOptions.WorkingDirectoryPath!);
            }
            catch (Exception)
            {
                // Any failure removes the working directory created above before the exception is
                // rethrown.
                Directory.Delete(repositoryOptions.WorkingDirectoryPath!);
                throw;
            }
        }

        /// <summary>
        /// Each retry appends one random digit, e.g. "db_wd" to "db_wd3" to "db_wd37". After five
        /// retries it logs an error and returns the last path even if that folder exists.
        /// </summary>
        private static string GetNonexistantFolder(string path, int retries = 5)
        {
            if (retries <= 0) Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, "GetNonexistantFolder exceeded retries");
            return Directory.Exists(path) && retries > 0 ? GetNonexistantFolder(path + random.Next(9), retries - 1) : path;
        }

        /// <summary>
        /// Same retry scheme as GetNonexistantFolder, but tests for an existing file.
        /// </summary>
        private static string GetNonexistantFile(string path, int retries = 5)
        {
            if (retries <= 0) Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, "GetNonexistantFile exceeded retries");
            return File.Exists(path) && retries > 0 ? GetNonexistantFile(path + random.Next(9), retries - 1) : path;
        }

        /// <summary>
        /// Uses the first configured remote and never returns null; with no remotes it throws
        /// InvalidOperationException.
        /// </summary>
        private static string? GetRemoteName(Repository repo)
        {
            return repo.Network.Remotes.FirstOrDefault()?.Name ?? throw new InvalidOperationException("No remotes found");
        }

        /// <summary>
        /// Only fills an empty branch; the profile is saved right away so the choice persists.
        /// </summary>
        private static void SetBranchIfNone(Repository repo, ConnectionInfo connInfo)
        {
            if (string.IsNullOrEmpty(connInfo.Branch))
            {
                connInfo.Branch = repo.Head.FriendlyName;
                connInfo.Save(null, true);
            }
        }

        /// <summary>
        /// "Initialized" means at least one remote-tracking branch exists; a remote with no commits
        /// yields none after a fetch.
        /// </summary>
        private static bool IsRepoInitialized(Repository repo)
        {
            return repo.Branches.Any(x => x.IsRemote);
        }

        /// <summary>
        /// Static, so only one fetch runs at a time across all instances.
        /// </summary>
        private static readonly SemaphoreSlim _fetchLock = new(1, 1);
        private static async Task Fetch(Repository repo, IProgress<ProgressLog> progress, ConnectionInfo connInfo, IWin32Window? parentWindow, CancellationToken cancellationToken)
        {
            using var steadyProgress = new SteadyProgress(progress, cancellationToken);

            // Prune removes remote-tracking branches that were deleted on the server. The
            // credentials provider also hands back RegisterLoginSuccess for use after the fetch
            // succeeds.
            var fetchOptions = new FetchOptions()
            {
                CredentialsProvider = GetGitCredentialProvider(parentWindow, connInfo, out var RegisterLoginSuccess),
                OnProgress = serverProgressOutput =>
                {
                    // the server output uses carriage-return as a separator to overwrite the previous line, so it's far easier to split
                    var longestOutput = serverProgressOutput.Split('\r').Aggregate((max, cur) => max.Length > cur.Length ? max : cur);
                    // Picks the longest carriage-return segment, with ties going to the later one.
                    // For example, "Counting 9%\rCounting 10%" reports "Counting 10%". Blank
                    // output is not reported.
                    if (!string.IsNullOrWhiteSpace(longestOutput))
                    {
                        steadyProgress.Report(longestOutput, MessageType.Progress);
                    }
                    // Returning false asks LibGit2Sharp to stop the transfer, which is how
                    // cancellation reaches a running fetch.
                    return !cancellationToken.IsCancellationRequested;
                },
                OnTransferProgress = p =>
                {
                    // The fixed id string keys this progress line, so each report replaces the
                    // previous transfer message.
                    steadyProgress.Progress($"{p.ReceivedBytes} bytes received ({p.ReceivedObjects}/{p.TotalObjects} objects)", "E202FCA2-DB0B-4977-9F17-C88F18570D0D");
                    return !cancellationToken.IsCancellationRequested;
                },
                CertificateCheck = CertificateChecker.LibGit2SharpHandler,
                Prune = true,
            };

            try
            {
                // The throbber covers the whole fetch, including any wait for the lock.
                using (steadyProgress.GetConstantThrobber(new ProgressLog(MessageType.Preparing, "Fetching latest from remote... {0}", null)))
                {
                    await _fetchLock.WaitAsync();
                    // An empty refspec list fetches with the remote's configured refspecs. The
                    // token passed to Task.Run only stops the work if it has not yet started; a
                    // running fetch is cancelled through the callbacks.
                    await Task.Run(() => LibGit2Sharp.Commands.Fetch(repo, GetRemoteName(repo), Array.Empty<string>(), fetchOptions, null), cancellationToken);
                    // Records the credentials as good only after the fetch returns without
                    // throwing.
                    RegisterLoginSuccess();
                };
            }
            catch (UserCancelledException e)
            {
                // A rejected certificate surfaces as a UserCancelledException carrying
                // CertificateRejectedException's message. It is recognized by comparing the
                // message text and rethrown as the typed exception.
                if (e.Message == new CertificateRejectedException().Message)
                {
                    throw new CertificateRejectedException();
                }
                else
                {
                    throw;
                }
            }
            catch (InvalidOperationException)
            {
                // Includes the InvalidOperationException that GetRemoteName throws when there is
                // no remote.
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, "ioe");
                throw new Exception("Unable to connect");
            }
            finally
            {
                _fetchLock.Release();
            }

            // A fetch can complete even though cancellation was requested after its last callback,
            // so the token is checked once more here.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Returns false for a missing folder or a bare repository. Otherwise it returns the first
        /// remote's URL, or null when there are no remotes. An existing folder that is not a
        /// repository makes the Repository constructor throw rather than return false.
        /// </summary>
        public static (bool isRepo, string? remote) IsWorkingDir(string path)
        {
            if (!Directory.Exists(path)) return (false, null);

            using var repo = new Repository(path);
            if (repo.Info.IsBare) return (false, null);

            return (true, repo.Network.Remotes.FirstOrDefault()?.Url);
        }

        /// <summary>
        /// Tests connectivity and credentials by starting a bare clone into a throwaway folder and
        /// aborting it immediately. OnTransferProgress always returns false, and OnProgress returns
        /// false on the first server message containing "%". The resulting UserCancelledException
        /// counts as success unless it signals a certificate rejection.
        /// </summary>
        public static async Task<VersionControlSystem.TestResponse> RunAbortedClone(IWin32Window? parentWindow, ConnectionInfo connInfo)
        {
            try
            {
                using var p = new Performance(nameof(LibGit2SharpRepo) + "." + nameof(RunAbortedClone));
                // A cancellation after 30 seconds is reported as a timeout response rather than
                // thrown.
                var cts = new CancellationTokenSource(new TimeSpan(0, 0, 30));

                var tempFolderSuffix = "_con_test_" + Guid.NewGuid().ToString();
                // Clears any folder with this suffix before cloning into it.
                connInfo.DeleteCheckoutDirectory(tempFolderSuffix);

                var options = new LibGit2Sharp.CloneOptions()
                {
                    IsBare = true,
                    Checkout = false,
                    BranchName = string.IsNullOrEmpty(connInfo.Branch) ? null : connInfo.Branch,
                    FetchOptions = {
                    CredentialsProvider = GetGitCredentialProvider(parentWindow, connInfo, out var RegisterLoginSuccess),
                    OnTransferProgress = progress => false,
                    OnProgress = serverProgressOutput => !(serverProgressOutput?.Contains("%") ?? false),
                    CertificateCheck = CertificateChecker.LibGit2SharpHandler,
                    },
                };

                try
                {
                    await Task.Run(() => LibGit2Sharp.Repository.Clone(connInfo.VersionControlUrl, connInfo.GetCheckoutPath(tempFolderSuffix), options), cts.Token);
                }
                catch (UserCancelledException e)
                {
                    if (e.Message == new CertificateRejectedException().Message)
                    {
                        throw new CertificateRejectedException();
                    }
                }

                // Reaching here means the server answered, so the login is recorded and the
                // throwaway folder is removed.
                RegisterLoginSuccess();
                connInfo.DeleteCheckoutDirectory(tempFolderSuffix);
                return new VersionControlSystem.TestResponse(true, null);
            }
            catch (OperationCanceledException)
            {
                return new VersionControlSystem.TestResponse(false, new TimeoutException("Wait operation timed out"));
            }
            catch (Exception e)
            {
                // Any other failure is logged and returned in the response instead of being
                // thrown.
                ExceptionHandler.Log(e, nameof(RunAbortedClone), null, false, true, true);
                return new VersionControlSystem.TestResponse(false, e);
            }
        }

        /// <summary>
        /// Checks out only the files needed for the given objects into the temporary working
        /// directory. An empty repository has nothing to check out.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public async Task CheckOutFiles(List<DBObject> data, VersionControlSystem.CommitContext_Type commitContext)
        {
            // Returns early when no remote branches exist, since there is nothing to check out
            // yet.
            if (!IsRepoInitialized(_repo!)) return;
            using (new Performance(nameof(LibGit2SharpRepo) + "." + nameof(CheckOutFiles), data.Count))
            using (var sp = new SteadyProgress(_progress, _cancellationToken))
            {
                sp.Report($"Checking out files...", MessageType.Reading, "ABD3694D-CB48-4C0E-9B1A-B60F63481C68");

                var filePaths = await Task.Run(() =>
                {
                    // Maps each object to its relative folder for the commit context and removes
                    // duplicates; an empty string stands for the repository root.
                    return data.Select(x => _connInfo.GetPathToDepth_Relative(x, commitContext)).Distinct().ToList();
                });

                _cancellationToken.ThrowIfCancellationRequested();

                // Sets core.autocrlf in the local config before checkout, so the files written
                // below get normalized line endings.
                if (Settings.CurrentSettings.GitAlwaysNormalizeLineEndings)
                {
                    try
                    {
                        _repo!.Config.Set("core.autocrlf", true, ConfigurationLevel.Local);
                    }
                    catch (AccessViolationException e)
                    {
                        throw new Exception("Memory access violation", e);
                    }
                }

                // Force overwrites existing working-directory files. Returning false from the
                // notify callback stops the checkout on cancellation.
                var checkoutOptions = new CheckoutOptions()
                {
                    CheckoutModifiers = CheckoutModifiers.Force,
                    OnCheckoutProgress = (path, completedSteps, totalSteps) =>
                    {
                        sp.Report($"Checking out files... {completedSteps}/{totalSteps}", MessageType.Reading, "ABD3694D-CB48-4C0E-9B1A-B60F63481C68");
                    },
                    OnCheckoutNotify = (_, _) => !_cancellationToken.IsCancellationRequested,
                };

                await Task.Run(() =>
                {
                    // Distinct above leaves at most one empty path, so SingleOrDefault sees no
                    // duplicates. A root path checks out the full tree of the profile branch's
                    // commit.
                    if (filePaths.SingleOrDefault(x => x == "") != null)
                    {
                        // check out the whole database head
                        var tree = (_repo!.Lookup(_connInfo.Branch) as Commit)?.Tree;
                        _repo.Checkout(tree, null, checkoutOptions);
                    }
                    else
                    {
                        // Otherwise only the listed paths are checked out from the profile branch.
                        _repo!.CheckoutPaths(_connInfo.Branch, filePaths, checkoutOptions);
                    }
                }, _cancellationToken);


                // The recursive call uses the Type context, so this condition cannot trigger a
                // second time.
                if (commitContext == VersionControlSystem.CommitContext_Type.Item &&
                    !Directory.EnumerateFiles(WorkingDirectoryPath!, DirectoryEnumerationOptions.Recursive).Any())
                {
                    // since this is an item-level checkout, and they don't exactly mirror the repository structure,
                    // there is some recursion needed to make sure all the necessary files get included in the upcoming commit
                    // i.e., if we want to commit a single sproc, but it's in a subdirectory, the connInfo.GetPathToDepth will only return the subdirectory,
                    // and only the subdirectory will be checked out. Then, the intent is to check out the scripts in the sproc's dependency tree...
                    // but if the sproc is the only script in its tree, the primary working directory will still be empty, and will cause git to error out with 'nothing to commit'
                    await CheckOutFiles(data, VersionControlSystem.CommitContext_Type.Type);
                }

                _cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Stages the given files in the temporary index, commits them, stores the new commit's SHA
        /// in the profile, and pushes the profile branch.
        /// </summary>
        public void CommitFiles(List<VCSFile> files, string logMessage)
        {
            using (var p = new Performance(nameof(LibGit2SharpRepo) + "." + nameof(CommitFiles), files.Count))
            using (var sp = new SteadyProgress(_progress, _cancellationToken))
            {
                {
                    using (var c = sp.GetCounter(new ProgressLog(MessageType.Preparing, "Staging changes... {0}", null), files.Count))
                    {
                        // Finds index entries whose path differs from an incoming file only by
                        // letter case. For example, index "Dbo/Proc.sql" versus file
                        // "dbo/Proc.sql" is removed, then re-added with the new casing below.
                        var indexEntriesToRemove = _repo!.Index.Where(x =>
                            files.Any(f => x.Path.Equals(f.RelPath_FwdSlash, StringComparison.OrdinalIgnoreCase) && !x.Path.Equals(f.RelPath_FwdSlash, StringComparison.Ordinal))
                        ).ToList();
                        if (indexEntriesToRemove.Count > 0) Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MoveForCaseChange, indexEntriesToRemove.Count.ToString());
                        indexEntriesToRemove.ForEach(x => _repo.Index.Remove(x.Path));

                        // Files that still exist in the database are added from the working
                        // directory.
                        foreach (var file in files
                            .Where(x => x.IsInDB).ToList())
                        {
                            _repo.Index.Add(file.RelPath_FwdSlash);
                            c.Increment();

                            _cancellationToken.ThrowIfCancellationRequested();
                        }

                        // Files no longer in the database are removed from the index, so the
                        // commit records their deletion.
                        foreach (var file in files
                            .Where(x => !x.IsInDB).ToList())
                        {
                            _repo.Index.Remove(file.RelPath_FwdSlash); //removes a previously tracked file
                            c.Increment();

                            _cancellationToken.ThrowIfCancellationRequested();
                        }

                        // Persists staged changes to this instance's own index file before the
                        // commit reads it.
                        _repo.Index.Write();
                    }
                }
                p.LogSegment("Stage", files.Count);
                _cancellationToken.ThrowIfCancellationRequested();

                {
                    using var throbber = sp.GetConstantThrobber(new ProgressLog(MessageType.Preparing, "Building commit... {0}", null));

                    var sig = GetSignature();

                    // With AllowEmptyCommit false, LibGit2Sharp throws when the staged tree
                    // matches the parent, so nothing is committed or pushed.
                    _connInfo.CommitId = _repo.Commit(logMessage, sig, sig, new CommitOptions()
                    {
                        AllowEmptyCommit = false
                    }).Sha;

                    _cancellationToken.ThrowIfCancellationRequested();
                }
                p.LogSegment("Commit", files.Count);
                _cancellationToken.ThrowIfCancellationRequested();

                // Pushes the branch named in the profile, which Reset and SwitchBranch keep
                // aligned with HEAD.
                Push(sp, _repo.Branches[_connInfo.Branch]);
                p.LogSegment("Push", files.Count);
            }
        }

        /// <summary>
        /// Pushes one branch, reporting pack and transfer progress. Every callback returns false
        /// once cancellation is requested.
        /// </summary>
        private void Push(SteadyProgress sp, Branch headBranch)
        {
            using (sp.GetConstantThrobber(new ProgressLog(MessageType.Sending, "Pushing to remote... {0}", null)))
            {
                var options = new PushOptions()
                {
                    CredentialsProvider = GetGitCredentialProvider(_parentWindow, _connInfo, out var RegisterLoginSuccess),
                    OnPushStatusError = pushStatusErrors =>
                    {
                        // Throwing from this callback turns a per-reference rejection from the
                        // server into an exception from Push.
                        throw new Exception("Error pushing: " + pushStatusErrors.Message + " (" + pushStatusErrors.Reference + ")");
                    },
                    OnPackBuilderProgress = (stage, current, total) =>
                    {
                        sp.Progress($"{stage} ({current}/{total})", "AD00FDBD-F9F7-4D98-A9AE-2DC4F2B29C49");
                        return !_cancellationToken.IsCancellationRequested;
                    },
                    OnNegotiationCompletedBeforePush = _ =>
                    {
                        return !_cancellationToken.IsCancellationRequested;
                    },
                    OnPushTransferProgress = (current, total, bytes) =>
                    {
                        sp.Progress($"Sent {bytes} bytes ({current}/{total} objects)", "58960094-64C7-4E5E-991D-0C412346A3DA");
                        return !_cancellationToken.IsCancellationRequested;
                    },
                    CertificateCheck = CertificateChecker.LibGit2SharpHandler,
                };
                try
                {
                    // Login success is recorded only after the push returns.
                    _repo!.Network.Push(headBranch, options);
                    RegisterLoginSuccess();
                }
                catch (InvalidOperationException e)
                {
                    // Logged, then replaced by a generic connection error.
                    ExceptionHandler.Log(e, "repo.Network.Push", null, false, true, true);
                    throw new Exception("Unable to connect");
                }
                catch (UserCancelledException e)
                {
                    // Certificate rejections are identified by message text, as in Fetch; other
                    // cancellations are rethrown unchanged.
                    if (e.Message == new CertificateRejectedException().Message)
                    {
                        throw new CertificateRejectedException();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Picks the commit identity from several sources in a fixed priority. If all fail, it
        /// falls back to "unknown".
        /// </summary>
        private Signature GetSignature()
        {
            Signature? GetConnectionManualSignature(Author? author)
            {
                // Accepts only a valid author whose source is Manual.
                if (author?.Source != Author.AuthorSource_Type.Manual || !author.IsValid()) return null;
                return new Signature(author.Name, author.Email, DateTimeOffset.Now);
            }

            Signature? GetConnectionAutoOAuthSignature(Author? author)
            {
                // Accepts only a valid author whose source is Auto_OAuth.
                if (author?.Source != Author.AuthorSource_Type.Auto_OAuth || !author.IsValid()) return null;
                return new Signature(author.Name, author.Email, DateTimeOffset.Now);
            }

            Signature? GetGitGlobalSignature(string checkoutPath)
            {
                // Tries configuration built from the checkout path first, then the default
                // configuration with no repository path.
                return Configuration.BuildFrom(checkoutPath).BuildSignature(DateTimeOffset.Now) ??
                    Configuration.BuildFrom(null).BuildSignature(DateTimeOffset.Now);
            }

            Signature? GetSignatureFromPreviousCommit(Repository repo, string? username)
            {
                if (string.IsNullOrEmpty(username)) return null;

                // Looks for a commit whose author name matches the username case-insensitively and
                // whose email is present and not "unknown"; the last match in the Commits
                // enumeration wins.
                var prevCommitAuth = repo.Commits.LastOrDefault(x => string.Equals(x.Author.Name, username, StringComparison.OrdinalIgnoreCase) && x.Author.Email != "unknown" && !string.IsNullOrEmpty(x.Author.Email))?.Author;
                if (prevCommitAuth != null) return new Signature(prevCommitAuth.Name, prevCommitAuth.Email, DateTimeOffset.Now);

                // If no author matches, the same search runs over committer names.
                var prevCommitCom = repo.Commits.LastOrDefault(x => string.Equals(x.Committer.Name, username, StringComparison.OrdinalIgnoreCase) && x.Committer.Email != "unknown" && !string.IsNullOrEmpty(x.Committer.Email))?.Committer;
                if (prevCommitCom != null) return new Signature(prevCommitCom.Name, prevCommitCom.Email, DateTimeOffset.Now);

                return null;
            }

            // Order: manual profile author, repository-local user.name/email, OAuth profile
            // author, git config, a previous commit by the credential username, then the
            // credential username (or "unknown") with email "unknown".
            Signature sig = GetConnectionManualSignature(_connInfo.Author) ??
                GetRepositorySignature(_repo!) ??
                GetConnectionAutoOAuthSignature(_connInfo.Author) ??
                GetGitGlobalSignature(_connInfo.GetCheckoutPath()) ??
                GetSignatureFromPreviousCommit(_repo!, GetNameFromAuth(_connInfo.VersionControlUrl)) ??
                new Signature(GetNameFromAuth(_connInfo.VersionControlUrl) ?? "unknown", "unknown", DateTimeOffset.Now);

            // Only the final fallback produces email "unknown". The warning tells apart whether a
            // username was found.
            if (sig.Email == "unknown")
            {
                if (sig.Name == "unknown")
                    ExceptionHandler.Warn(new Exception("Signature name and email unknown"), "git-sig-all-unknown", null, false);
                else
                    ExceptionHandler.Warn(new Exception("Signature email unknown"), "git-sig-email-unknown", null, false);
            }
            return sig;
        }

        /// <summary>
        /// Prefers the stored credential's username and otherwise the last username GitAuth
        /// recorded as successful for this URL. Blank results become null.
        /// </summary>
        private static string? GetNameFromAuth(string versionControlURL)
        {
            var cred = CredentialStore.Load(versionControlURL);
            string? username = null;
            if (cred != null)
            {
                username = cred.Username;
            }
            else
            {
                username = GitAuth.GetLastSuccessfulUsernameForURL(versionControlURL);
            }
            if (string.IsNullOrWhiteSpace(username))
            {
                username = null;
            }

            return username;
        }

        /// <summary>
        /// When a password is obtained from the version-control URI, it returns no handler and a
        /// no-op success action. Otherwise a GitAuth instance supplies credentials, using
        /// parentWindow for prompts, and records success.
        /// </summary>
        public static CredentialsHandler? GetGitCredentialProvider(IWin32Window? parentWindow, ConnectionInfo connInfo, out Action RegisterLoginSuccess)
        {
            Extensions.Extensions.GetUsernamePassword(connInfo.GetVersionControlUri(), out string login, out var pass);

            if (!string.IsNullOrEmpty(pass))
            {
                RegisterLoginSuccess = () => { };
                return null;
            }

            var git = new GitAuth(connInfo, parentWindow);
            RegisterLoginSuccess = git.RegisterLoginSuccess;
            return git.GetCredentials;
        }

        /// <summary>
        /// Releases the repository, then deletes the temporary paths on a background task, so
        /// Dispose returns before they are gone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _repo!.Dispose();
                    Task.Run(() => DeleteTemporaryPaths(_indexPath, _wdPath)).FireAndForget("LibGit2SharpRepo Dispose", false, false, true);
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Deletes the instance's index file and working directory; either path may be null or
        /// already gone.
        /// </summary>
        private static void DeleteTemporaryPaths(string? indexPath, string? wdPath)
        {
            if ((indexPath != null) && File.Exists(indexPath)) File.Delete(indexPath);
            if ((wdPath != null) && Directory.Exists(wdPath))
            {
                // multiple attempts are needed to delete the wd
                Utils.DirectoryHelper.DeleteDirectory(wdPath);
                // The second helper runs only if the first left the folder in place; a remaining
                // folder is logged.
                if (Directory.Exists(wdPath)) Utils.DirectoryHelper.DeleteDirectory2(wdPath);

                if (Directory.Exists(wdPath)) Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, "g wd del fail");
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds an in-memory index by cherry-picking the branch tip onto HEAD's tip, then reads
        /// each requested path from it. A path missing from the index yields null content.
        /// Enumeration is lazy, and the repository and index are disposed only when enumeration
        /// ends.
        /// </summary>
        public static IEnumerable<(string Directory, string FileContent)> GetScriptsFromBareRepo(string bareRepoPath, string branchName, List<string> paths)
        {
            using var repo = new Repository(bareRepoPath);
            var branch = repo.Branches[branchName];
            using var index = repo.ObjectDatabase.CherryPickCommitIntoIndex(branch.Tip, repo.Head.Tip, 0, null);
            foreach (var path in paths)
            {
                // Paths are converted to forward slashes to match index entry names.
                var sha = index[path.Replace("\\", "/")]?.Id?.Sha;
                if (sha == null)
                {
                    yield return (path, null!);
                    continue;
                }
                var blob = repo.Lookup<Blob>(sha);
                yield return (path, blob?.GetContentText()!);
            }
        }

        /// <summary>
        /// Lists branch name pairs. With removeRemoteName, the remote prefix is stripped everywhere
        /// it appears: "origin/main" becomes "main" and "refs/remotes/origin/main" becomes
        /// "refs/remotes/main". excludeHead drops the name "HEAD", which only matches after the
        /// prefix is removed.
        /// </summary>
        public List<(string name, string canonicalName)> GetBranches(bool remoteOnly = true, bool removeRemoteName = true, bool excludeHead = true)
        {
            var remoteName = GetRemoteName(_repo!);
            var results = _repo!.Branches
                .Select(x => new
                {
                    x.IsRemote,
                    Value = removeRemoteName ?
                        (name:           x.FriendlyName.Replace(remoteName + "/", ""),
                         canonicalName:  x.CanonicalName.Replace(remoteName + "/", "")) :
                        (name:           x.FriendlyName,
                         canonicalName:  x.CanonicalName)
                });
            if (remoteOnly) results = results.Where(x => x.IsRemote);
            if (excludeHead) results = results.Where(x => x.Value.name != "HEAD");
            return results.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Changes the currently checked-out branch, and always check out
        /// </summary>
        /// <param name="toBranchName"></param>
        /// <exception cref="Exception"></exception>
        public void SwitchBranch(string toBranchName)
        {
            // Telemetry records only anonymized names of the form m or x.
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.BranchSwitch, anonymizeBranchName(_repo!.Head.FriendlyName) + "=>" + anonymizeBranchName(toBranchName));
            using (var sp = new SteadyProgress(_progress, _cancellationToken))
            using (sp.GetConstantThrobber(new ProgressLog(MessageType.Preparing, $"Switching branch from {_repo!.Head.FriendlyName} to {toBranchName}... {{0}}", null)))
            {
                // Fuzzy matching throws BranchNotFoundException when no remote branch matches, so
                // the result is never null here.
                var remoteBranch = GetBranch_FuzzyMatching(toBranchName)!;
                // Reuses a local branch found through the remote branch's upstream name. Otherwise
                // it creates one named after the last segment at the remote tip; for example
                // "origin/feature/x" gives local "x".
                var localBranch = (_repo!.Branches[remoteBranch.UpstreamBranchCanonicalName ?? "placeholderBranchNameToAvoidException86415318646513616565187654321WelraVex"]) ??
                    _repo!.CreateBranch(remoteBranch.FriendlyName.Split('/').Last(), remoteBranch.Tip);

                // Sets tracking on a branch that has no remote, so later pushes and resets target
                // the matching remote branch.
                if (localBranch.RemoteName == null)
                {
                    _repo!.Branches.Update(localBranch,
                        b => b.Remote = GetRemoteName(_repo!),
                        b => b.TrackedBranch = remoteBranch.CanonicalName,
                        b => b.UpstreamBranch = localBranch.CanonicalName);
                }

                // Only repoints HEAD at the branch; no files in the working directory are
                // rewritten here.
                _repo!.Refs.UpdateTarget("HEAD", localBranch.CanonicalName);

                // The profile is saved so later opens and commits use the new branch.
                _connInfo.Branch = localBranch.FriendlyName;
                _connInfo.Save(null, true);
            }
        }

        /// <summary>
        /// Six attempts, in order: exact "remote/name", exact friendly name, exact canonical name,
        /// then the same three upper-cased and trimmed. For example, "Main " misses the exact tests
        /// and matches "origin/main" as "ORIGIN/MAIN". If nothing matches, it throws with the list
        /// of remote branch names.
        /// </summary>
        private Branch GetBranch_FuzzyMatching(string name)
            => _repo!.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName == GetRemoteName(_repo!) + "/" + name) ??              // origin/master
               _repo!.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName! == name) ??                                          // master
               _repo!.Branches.FirstOrDefault(x => x.IsRemote && x.CanonicalName! == name) ??                                         // remotes/master
               _repo!.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName?.ToUpper().Trim() == (GetRemoteName(_repo!) + "/" + name?.Trim()).ToUpper().Trim()) ?? // ORIGIN/MASTER
               _repo!.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName?.ToUpper().Trim() == name?.ToUpper().Trim()) ??       // MASTER
               _repo!.Branches.FirstOrDefault(x => x.IsRemote && x.CanonicalName?.ToUpper().Trim() == name?.ToUpper().Trim()) ??      // REMOTES/MASTER
               throw new BranchNotFoundException(_connInfo, name, string.Join(", ", _repo!.Branches.Where(x => x.IsRemote).Select(x => x.FriendlyName)));

        /// <summary>
        /// Carries the profile and the available remote branches, so callers can report which
        /// branch was missing.
        /// </summary>
        public class BranchNotFoundException : Exception
        {
            public string? BranchName { get; init; }
            public ConnectionInfo Connection { get; }
            public string? AvailableBranches { get; }

            /// <summary>
            /// The list of available branches is appended to the message only when it is given.
            /// </summary>
            public BranchNotFoundException(ConnectionInfo connInfo, string branchName, string? availableBranches) : base($"Unable to find remote branch '{branchName}'." + (availableBranches != null ? $" Available branches: {availableBranches}" : ""))
            {
                BranchName = branchName;
                Connection = connInfo;
                AvailableBranches = availableBranches;
            }
        }

        /// <summary>
        /// Creates a new branch from the specified branch's tip, publishes it to the remote, and returns the new branch name
        /// </summary>
        /// <param name="newBranchName"></param>
        /// <param name="fromBranchName"></param>
        public string CreateBranch(string newBranchName, string fromBranchName)
        {
            // Branch names reach telemetry only in anonymized form.
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.BranchCreate, anonymizeBranchName(_repo!.Head.FriendlyName) + "=>" + anonymizeBranchName(newBranchName));
            using (var sp = new SteadyProgress(_progress, _cancellationToken))
            using (sp.GetConstantThrobber(new ProgressLog(MessageType.Preparing, $"Creating new branch " + newBranchName + $" based on {_repo!.Head.FriendlyName}..." + "{0}", null)))
            {
                // The new branch starts at the tip commit of the fuzzily matched source branch.
                var fromBranch = GetBranch_FuzzyMatching(fromBranchName).Tip;
                var createdBranch = _repo!.CreateBranch(newBranchName, fromBranch);

                // The new branch's remote and upstream are set to its own canonical name, so the
                // push below creates a same-named branch on the server.
                createdBranch = _repo!.Branches.Update(createdBranch, b => b.Remote = GetRemoteName(_repo!), b => b.UpstreamBranch = createdBranch.CanonicalName);

                // Publishing happens immediately, so the new branch exists remotely when this
                // returns.
                Push(sp, createdBranch);

                return createdBranch.FriendlyName;
            }
        }

        /// <summary>
        /// Only "master" and "main" (in any case) map to "m"; every other name maps to "x".
        /// </summary>
        private static string anonymizeBranchName(string branch) => branch.ToLower() switch
        {
            "master" => "m",
            "main" => "m",
            _ => "x"
        };

        /// <summary>
        /// Yields commits in topological order. An empty path means the whole repository; otherwise
        /// only commits touching that path. Each result carries a 7-character SHA and
        /// space-separated 7-character parent SHAs, so a merge commit lists two.
        /// </summary>
        public IEnumerable<(string Sha, DateTimeOffset Time, string Author, string Message, string Parents)> GetHistory(string path, int? count, string? startingAfterSha = null)
        {
            var filter = new CommitFilter()
            {
                SortBy = CommitSortStrategies.Topological
            };
            // The query starts from this commit, which is then dropped by the Skip(1) below.
            if (startingAfterSha != null)
            {
                filter.IncludeReachableFrom = startingAfterSha;
            }

            IEnumerable<Commit> commits = (path == "" ? _repo!.Commits.QueryBy(filter) : _repo!.Commits.QueryBy(path.Replace("\\", "/"), filter).Select(x => x.Commit));
            if (startingAfterSha != null)
            {
                // this should exclude the specified commit from the results since it's apparently inclusive
                commits = commits.Skip(1);
            }
            if (count != null)
            {
                // count limits results after any skip, so count 10 with a starting SHA returns up
                // to ten older commits.
                commits = commits.Take((int)count);
            }

            foreach (var commit in commits)
            {
                yield return (commit.Id.ToString(7), commit.Author.When, commit.Author.Name ?? "", commit.Message!, string.Join(" ", commit.Parents.Select(p => p.Id.Sha.Substring(0, 7)).ToArray()));
            }
        }

        /// <summary>
        /// For a root commit, every file is reported as Added. Otherwise the commit is diffed
        /// against its first parent only. An unknown SHA yields nothing.
        /// </summary>
        public IEnumerable<(string FilePath, string ChangeKind)> GetHistoryFiles(string sha)
        {
            var commitToSearch = _repo!.Lookup<Commit>(sha);
            var earlierCommit = commitToSearch?.Parents.FirstOrDefault();
            if (commitToSearch != null)
            {
                if (earlierCommit == null)
                {
                    foreach (var file in RecurseTree(commitToSearch.Tree))
                        yield return (file, ChangeKind.Added.ToString());
                } else {
                    var diffChanges = _repo!.Diff.Compare<LibGit2Sharp.TreeChanges>(earlierCommit.Tree, commitToSearch.Tree);
                    foreach (var change in diffChanges)
                    {
                        yield return (change.Path, change.Status.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Looks in HEAD's committed tree, not the working directory, so uncommitted files report
        /// false.
        /// </summary>
        public bool FileExists(string path)
        {
            var entry = _repo!.Head[path];
            return entry != null;
        }

        /// <summary>
        /// Lists every file path under rootPath at the given commit. An empty rootPath means the
        /// whole tree, and a missing commit or folder yields nothing.
        /// </summary>
        public IEnumerable<string> GetAllPathsAtCommit(string sha, string rootPath)
        {
            var commit = _repo!.Lookup<Commit>(sha);
            if (commit == null) yield break;

            var tree = rootPath == "" ? commit.Tree : commit[rootPath]?.Target as Tree;
            if (tree == null) yield break;  // the path may have changed since the beginning of time, we will just ignore this case for now
            foreach (var item in RecurseTreePaths(tree))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Uses only the repository-local user.name and user.email and returns null unless both are
        /// set. Native access violations are wrapped as in GetSetting.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        internal static Signature? GetRepositorySignature(Repository repo)
        {
            try
            {
                var name = repo.Config.GetValueOrDefault<string?>("user.name", ConfigurationLevel.Local);
                var email = repo.Config.GetValueOrDefault<string?>("user.email", ConfigurationLevel.Local);

                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email)) return null;

                return new Signature(name, email, DateTimeOffset.Now);
            }
            catch (AccessViolationException e)
            {
                throw new Exception("Memory access violation", e);
            }
        }

        /// <summary>
        /// Checks out the branch indicated in the ConnectionInfo, if it exists.
        /// </summary>
        private void UpdateHead()
        {
            // Switches only when the head differs from the profile branch; SwitchBranch throws if
            // no remote branch matches.
            if (_repo!.Head.FriendlyName != _connInfo.Branch)
            {
                SwitchBranch(_connInfo.Branch);
            }
        }

        /// <summary>
        /// Returns null for an unknown commit, a missing path, or a path that is not a file, such
        /// as a folder.
        /// </summary>
        public string? GetScriptAtRevision(string sha, string path)
        {
            var revision = _repo!.Lookup<Commit>(sha);
            if (revision is null) return null;
            var file = revision[path];
            if (file is null || file.TargetType != TreeEntryTargetType.Blob) return null;
            var content = file?.Target as Blob;
            return content?.GetContentText();
        }

        /// <summary>
        /// Descends into subtrees depth-first and yields the full path of every non-tree entry. The
        /// exact-type check means only plain TreeEntry instances are descended into.
        /// </summary>
        internal static IEnumerable<string> RecurseTree(Tree tree)
        {
            foreach (var entry in tree)
            {
                if (entry.GetType() == typeof(TreeEntry) && entry.Target as Tree != null)
                {
                    foreach (var child in RecurseTree((Tree)entry.Target))
                    {
                        yield return child;
                    }
                }
                else
                {
                    yield return entry.Path;
                }
            }
        }

        /// <summary>
        /// Same walk and output as RecurseTree: full paths of every non-tree entry, depth-first.
        /// </summary>
        internal static IEnumerable<string> RecurseTreePaths(Tree tree)
        {
            foreach (var entry in tree)
            {
                if (entry.GetType() == typeof(TreeEntry) && entry.Target as Tree != null)
                {
                    foreach (var child in RecurseTreePaths((Tree)entry.Target))
                    {
                        yield return child;
                    }
                }
                else
                {
                    yield return entry.Path;
                }
            }
        }
    }
}
