/*
 * Commits database object scripts to a Subversion repository and reads their locks, history and
 * past contents. Static helpers probe a URL, test an HTTPS connection and normalize a repository
 * path before any instance exists. The constructor opens one remote session that the instance
 * reuses until Dispose. CommitAsync checks out a temporary working copy, finds changed scripts and
 * asks for a log message; CommitWithoutCheckout then clears locks and queues folder creation plus
 * file updates, creates and deletes in one repository operation. Cancellation reaches Subversion
 * operations through _commitCancellationTokenForSubversion, which CommitAsync must assign before
 * they run, and history calls fill _cachedPaths so GetHistoryFiles can often skip a log request.
 */
using Alphaleonis.Win32.Filesystem;
using Microsoft.VisualStudio.Threading;
using Ookii.Dialogs.WinForms;
using SharpSvn;
using SharpSvn.Remote;
using SharpSvn.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace WelraVex.VCS
{
    /// <summary>
    /// Each instance owns one open remote session and a revision-keyed cache of changed paths, both
    /// living until Dispose.
    /// </summary>
    internal class Subversion : VersionControlSystem
    {
        /// <summary>
        /// Detect if the url path is a subversion version control system.
        /// </summary>
        /// <param name="url">The uri.</param>
        /// <returns>True if able to connect to the destination.</returns>
        internal static bool IsServer(string url)
        {
            // Opening a remote session is the whole probe; in the catch blocks, only errors
            // showing that a server answered return true.
            try
            {
                // A string that cannot form a URI returns false without contacting anything; a
                // relative URI passes here but fails on Open and lands in a catch block.
                if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                    return false;

                // The session is disposed on every exit from the try block, including the
                // successful return.
                using var client = new SvnRemoteSession();
                client.Open(uri);
                return true;
            }
            catch (SvnException e)
            {
                // Forbidden, authentication and authorization failures prove something answered,
                // so the URL counts as a server.
                if (e is SvnRepositoryIOForbiddenException or SvnAuthenticationException or SvnAuthorizationException)
                    return true; // The server exists, but the user doesn't have access

                // Local system or repository filesystem errors mean no usable repository answered.
                if (e is SvnSystemException or SvnFileSystemException)
                    return false;

                // A repository IO error whose root cause is an unsupported filesystem format means
                // the repository exists but its format is too new; this is logged with the default
                // alert and still counts as a server.
                if (e is SvnRepositoryIOException { RootCause: SvnFileSystemException { SvnErrorCode: SvnErrorCode.SVN_ERR_FS_UNSUPPORTED_FORMAT } })
                {
                    ExceptionHandler.Log(e, "Subversion.IsServer.VersionTooNew");
                    return true;
                }

                // Any other Subversion error is logged without alerting the user and treated as
                // not a server.
                ExceptionHandler.Log(e, "Subversion.IsServer", alertUser: false);
                return false;
            }
            catch (Exception e)
            {
                // Non-Subversion exceptions, such as a failure inside SvnRemoteSession itself, are
                // logged and reported as not a server.
                ExceptionHandler.Log(e, "Subversion.IsServer");
                return false;
            }
        }

        /// <summary>
        /// Changed-path lists keyed by revision, filled by GetHistory and GetHistoryFiles; a
        /// revision is added only when its ChangedPaths is non-null, and an existing entry is never
        /// replaced.
        /// </summary>
        private readonly Dictionary<long, List<SvnChangeItem>> _cachedPaths = new Dictionary<long, List<SvnChangeItem>>();
        /// <summary>
        /// Opened in the constructor with Subversion_Cancel attached to the open call; shared by
        /// locking, checkout, commit and history, and released in Dispose.
        /// </summary>
        private readonly SvnRemoteSession _session;
        /// <summary>
        /// Checked by Subversion_Cancel and inside the commit loops. CommitAsync sets it to the
        /// commit progress form's token.
        /// </summary>
        private CancellationToken _commitCancellationTokenForSubversion;

        /// <summary>
        /// Only the HTTPS protocol is handled. Any other protocol yields a failed response carrying
        /// NotImplementedException instead of throwing.
        /// </summary>
        internal static TestResponse TestConnection(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            if (protocol != ConnectionInfo.Protocol_Type.HTTPS)
                return new TestResponse(false, new NotImplementedException("Protocol not yet supported"));

            try
            {
                // Opening the session can show an authentication prompt owned by parentWindow;
                // only SvnException is caught below, so other failures reach the caller.
                var session = GetRemoteSession(new ConnectionInfo(url, VCS_Type.Subversion, protocol), parentWindow);

                // The session opened but the repository root could not be read, so the response
                // fails with no exception attached.
                if (!session.GetRepositoryRoot(out _)) //retrieve the root of the repository
                    return new TestResponse(false, null); //can't connect. Invalid URL.

                // The response is successful, and IsRgSscFileFound records whether a stat of that
                // fixed file name under the session URL succeeds; the stat details are discarded.
                return new TestResponse(true, null)
                {
                    IsRgSscFileFound = session.GetStat("RedGate.ssc", out _)
                };
            }
            catch (SvnException e)
            {
                // Logged with the default user alert, and the exception is returned inside the
                // response instead of being rethrown.
                ExceptionHandler.Log(e, "TestConnection"); //can't connect
                return new TestResponse(false, e);
            }
        }

        internal static string CleanRepoPath(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            if (protocol != ConnectionInfo.Protocol_Type.HTTPS)
                throw new NotImplementedException("Protocol not yet supported");

            var colonIndex = url.IndexOf(":", StringComparison.InvariantCulture);
            // Strings starting with a slash or backslash are left without a prefix even when no
            // colon is found.
            if (colonIndex < 1 || colonIndex > 7) //There's probably no protocol at the front, so add https://
                if (!url.StartsWith(@"\") && !url.StartsWith(@"/"))
                    url = @"https://" + url;

            try
            {
                // A malformed string throws UriFormatException here, which is not an SvnException
                // and so reaches the caller.
                var uri = new Uri(url.Trim());
                var session = GetRemoteSession(new ConnectionInfo(uri.AbsoluteUri, VCS_Type.Subversion, protocol), parentWindow);
                if (session?.GetStat("trunk", out _) ?? false)
                    return url.Trim().TrimEnd('/') + "/trunk/";
            }
            catch (SvnException e)
            {
                // Logged without alerting the user; execution falls through and returns the URL as
                // it stood after the optional prefix, untrimmed.
                ExceptionHandler.Log(e, "CleanRepoPath", alertUser: false); //ignore and fix it later
            }

            return url;
        }

        public Subversion(ConnectionInfo connectionInfo, DatabaseContext dbCtx) : base(connectionInfo, dbCtx)
        {
            // No parent window is given, so any authentication prompt has no owner. The token
            // Subversion_Cancel reads is still default here, so opening cannot be cancelled
            // through it.
            _session = GetRemoteSession(_connectionInfo, null, Subversion_Cancel);
        }

        /// <summary>
        /// Toggles the file's lock. If any lock exists, it tries to release it and returns; if
        /// there is none, or the user agrees to steal another user's lock, it asks for a comment
        /// and locks. Exceptions from the remote lock calls reach the caller.
        /// </summary>
        internal bool ToggleLock(DBObject datum, VCSFile vcsFile, CancellationToken cancellationToken, IProgress<CommitProgressForm.ProgressLog> progress, IWin32Window parentWindow)
        {
            if (!vcsFile.IsInRepo)
            {
                progress.Error("Object must be present in repository before it can be locked");
                return false;
            }

            // Rebinds the shared session's UI so any authentication prompt is owned by the
            // caller's window.
            _session.BindSvnUI(parentWindow);

            progress.Report("Looking for lock", CommitProgressForm.MessageType.Reading);
            // Lists every lock in the repository and keeps the first whose path equals the file's
            // forward-slash relative path.
            var lockStatus = SvnLock.GetLocks(_session)?.FirstOrDefault(x => x.IsLocked(vcsFile));
            var stolen = false;
            if (lockStatus != null)
                try
                {
                    // A fresh client shares the session's cached credentials. The unlock is not
                    // forced, so a lock owned by someone else raises the owner-mismatch error
                    // caught below.
                    GetClient(_session).RemoteUnlock(vcsFile.VCSPath);

                    progress.Report("Lock successfully released", CommitProgressForm.MessageType.Complete);
                    // Releasing the lock completes the toggle; the method does not lock again in
                    // the same call.
                    return true; //have to exit on your own first
                }
                catch (SvnFileSystemLockException e) when (e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_LOCK_OWNER_MISMATCH)
                {
                    // The dialog defaults to No; answering Yes sets stolen, which later becomes
                    // StealLock on the new lock.
                    stolen = MessageBox.Show($"This file was locked by { lockStatus.Owner } on { lockStatus.CreationTime }\nComment:\n{ lockStatus.Comment }\n\nSteal the lock?", "Already locked", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

                    if (!stolen)
                    {
                        progress.Error("Lock aborted; already locked by " + lockStatus.Owner);
                        return false;
                    }
                }

            var form = new InputDialog
            {
                WindowTitle = "Lock Comment",
                MainInstruction = $"Why are you locking {vcsFile.Data.DisplayName}?"
            };
            // Only Cancel aborts; any other result goes on to lock with whatever text the user
            // typed, possibly empty.
            if (form.ShowDialog() == DialogResult.Cancel)
            {
                progress.Error("Operation canceled");
                return false;
            }

            // With StealLock true, the server replaces the other user's lock with this one.
            GetClient(_session).RemoteLock(vcsFile.VCSPath, new SvnLockArgs { Comment = form.Input, StealLock = stolen });

            progress.Report($"Successfully locked { vcsFile.Data.DisplayName }", CommitProgressForm.MessageType.Complete);
            return true;
        }

        /// <summary>
        /// Commits without a local working copy by queuing every change in one repository
        /// operation, so the selected files land in a single revision. Lock handling and folder
        /// creation happen before any file change is queued.
        /// </summary>
        private void CommitWithoutCheckout(List<VCSFile> files, string logMessage, IProgress<CommitProgressForm.ProgressLog> progress, SvnRemoteSession session)
        {
            //Check for locks
            var sp = new SteadyProgress(progress, _commitCancellationTokenForSubversion);
            // Created only at the end of the operation callback, so Notify events that arrive
            // earlier are not counted; it is disposed in the finally block.
            SteadyProgress.ICounter sendingDataCounter = null;
            // Aborts when locks on the files belong to more than one owner. With a single owner it
            // tries to release all of them, which succeeds only if that owner is the current user;
            // otherwise the owner-mismatch error aborts the commit.
            void CheckForLocks(List<VCSFile> files, IProgress<CommitProgressForm.ProgressLog> progress, SteadyProgress sp, SvnRemoteSession session, SvnClient client)
            {
                var locks = UntilNoLocks(sp, files, session);

                if (locks.Count > 0) //We have files that are locked by someone else
                {
                    // Counts distinct owners. Example: two locks both held by one owner give 1, so
                    // unlocking is tried; locks held by two different owners give 2, which aborts
                    // at once.
                    var ownerCount = locks.GroupBy(x => x.Owner).Count();
                    if (ownerCount > 1)
                    {
                        progress.Error("Cannot commit; other user(s) have a lock");
                        foreach (var lck in locks)
                            progress.Error(Path.GetFileNameWithoutExtension(lck.RelativePath) + " is locked by " + lck.Owner);

                        // CommitAsync catches this and reports the commit as ended with the Error
                        // message type.
                        throw new OperationAbortedException(CommitProgressForm.MessageType.Error); //Do not allow it to continue
                    }

                    try
                    {
                        // All matching locks are released in one remote call, with a throbber
                        // shown while it runs.
                        using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Unlocking... {0}")))
                            client.RemoteUnlock(locks.Select(x => x.Uri).ToList());
                    }
                    catch (SvnFileSystemLockException e) when (e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_LOCK_OWNER_MISMATCH)
                    {
                        // Another user has a lock on a file
                        progress.Error("Cannot commit; another user has a lock on one or more files");
                        foreach (var lck in locks)
                            progress.Error(Path.GetFileNameWithoutExtension(lck.RelativePath) + " is locked by " + lck.Owner);

                        throw new OperationAbortedException(CommitProgressForm.MessageType.Error); //Do not allow it to continue
                    }
                }

            }

            // One client, carrying the session's credentials, serves lock release, the listing and
            // the repository operation.
            SvnClient client = GetClient(session);
            CheckForLocks(files, progress, sp, session, client);

            // handle case-changed files:
            var listing = default(Collection<SvnListEventArgs>);
            // Lists everything under the database-level path of the first file, for Rename to find
            // names that differ only in case. Any failure is swallowed and leaves listing null,
            // which makes Rename return false.
            if (files.Count > 0)
                try
                {
                    using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Enumerating paths... {0}")))
                        client.GetList(new SvnUriTarget(_connectionInfo.GetPathToDepth_VCSPath(files[0].Data, CommitContext_Type.Database)), new SvnListArgs { Depth = SvnDepth.Infinity }, out listing);
                } catch (Exception) {}
            var args = new SvnRepositoryOperationArgs
            {
                LogMessage = logMessage
            };
            // Ties the repository operation to the same token that the commit loops check.
            args.Cancel += Subversion_Cancel;
            args.Notify += (_, _) =>
            {
                // This progress is hard to quantify
                sendingDataCounter?.Increment();
            };
            // Labels transfer messages. The id is replaced at the start of building and again
            // after it, so each phase's messages carry their own id.
            var progressId = Guid.NewGuid().ToString();
            // Reports whole kilobytes through integer division: 5120 bytes gives "5 KB
            // transferred". A null event argument yields an empty number.
            args.Progress += (_, e) => sp.Progress($"{e?.Progress / 1024} KB transferred", progressId);
            try
            {
                // Every change for the revision is queued on mucc inside this callback, with paths
                // relative to the version-control URI.
                client.RepositoryOperation(_connectionInfo.GetVersionControlUri(), args, mucc =>
                {
                    // Missing parent folders are queued first so that later CreateFile calls have
                    // parents.
                    using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Ensuring destination directories exist... {0}")))
                        CreateMissingFolders(files, mucc, session);

                    using (var cp = sp.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Building commit... {0}"), files.Count))
                    {
                        progressId = Guid.NewGuid().ToString(); // Reset because we started for downloading already
                        foreach (var file in files)
                        {
                            // Files in the database and in the repository are updated, files in
                            // the database only are created, and files absent from the database
                            // are deleted.
                            if (file.IsInDB)
                            {
                                if (file.IsInRepo)
                                {
                                    try
                                    {
                                        // Uploads the database script as the new content of the
                                        // existing repository file.
                                        mucc.UpdateFile(file.RelPath_FwdSlash, file.Data.Script.ToStream());
                                    }
                                    catch (SvnFileSystemNodeTypeException e) when (e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_NOT_FILE)
                                    {
                                        // This error is thrown when the case of a file has changed
                                        if (Rename(listing, mucc, file))
                                        {
                                            // The case-only rename was queued successfully, so the
                                            // content is written under the new name.
                                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MoveForCaseChange);
                                            mucc.UpdateFile(file.RelPath_FwdSlash, file.Data.Script.ToStream()); 
                                        }
                                        else
                                        {
                                            // Without a matching listing entry the rename cannot
                                            // be made, so a warning is logged and the original
                                            // exception is rethrown, ending the operation.
                                            ExceptionHandler.Warn(new Exception("Rename returned false"), "svn-rename-fail", $@"Listing exists? {listing != null}");
                                            throw;
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // Files missing from the repository are added with their
                                        // database script as content.
                                        mucc.CreateFile(file.RelPath_FwdSlash, file.Data.Script.ToStream());
                                    } catch (SvnFileSystemException e) when(e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_ALREADY_EXISTS)
                                    {
                                        ExceptionHandler.Warn(e, "svn-create-already-exists");
                                        // Already exists, but not in WC.  This is probably a case change that is not taken into account.
                                        mucc.UpdateFile(file.RelPath_FwdSlash, file.Data.Script.ToStream());
                                    }
                                }
                            }
                            else
                                mucc.Delete(file.RelPath_FwdSlash);

                            // Checked once per file after its change is queued; the resulting
                            // OperationCanceledException is reported as a cancel by CommitAsync.
                            _commitCancellationTokenForSubversion.ThrowIfCancellationRequested();
                            cp.Increment();
                        }
                    }

                    // Sized to the file count; Notify events during sending increment it.
                    sendingDataCounter = sp.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Sending, "Sending files... {0}"), files.Count);
                    progressId = Guid.NewGuid().ToString(); // reset it
                });
            }
            finally
            {
                // Releases the sending counter whether the operation succeeded or threw.
                sendingDataCounter?.Dispose();
            }

            // Queues a case-only rename. It finds the first listing entry whose URL starts with
            // the file's parent folder and whose name matches the file name ignoring case, then
            // moves it to the file's own relative path.
            bool Rename(Collection<SvnListEventArgs> listing, SvnMultiCommandClient mucc, VCSFile file)
            {
                if (listing == null) return false;
                // Resolving "." against the file URL gives its folder:
                // ".../db/Tables/dbo.Smoke.sql" becomes ".../db/Tables/".
                var parentFolder = new Uri(file.VCSPath, ".").AbsolutePath;
                var fileName = Path.GetFileName(file.RelPath);

                var result = listing.FirstOrDefault(x => x.Uri.AbsolutePath.StartsWith(parentFolder) &&
                                                         x.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
                if (result != null)
                {
                    progress.Warn("Case change detected.  Renaming " + result.Name + " to " + fileName);

                    // The listing URL is made relative to the version-control root; the trailing
                    // slash keeps the last root segment. Example: root ".../db" and entry
                    // ".../db/Tables/dbo.smoke.sql" give "Tables/dbo.smoke.sql".
                    var rpo = _connectionInfo.GetVersionControlUri()
                        .EnsureTrailingSlash()
                        .MakeRelativeUri(result.Uri);

                    // Unescaping turns sequences such as %20 back into characters before the path
                    // is given to Move; Move's result becomes Rename's result.
                    return mucc.Move(Uri.UnescapeDataString(rpo.OriginalString), (file.RelPath_FwdSlash));
                }
                else
                {
                    return false;
                }
                
            }
        }

        /// <summary>
        /// One pass: lists every lock in the repository and keeps those whose path equals the
        /// forward-slash relative path of any given file.
        /// </summary>
        private static List<SvnLock> UntilNoLocks(SteadyProgress sp, List<VCSFile> files, SvnRemoteSession session)
        {
            using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Checking for locks... {0}")))
                return SvnLock.GetLocks(session).Where(x => files.Any(f => x.IsLocked(f))).ToList(); // Select any locks in the DB
        }

        /// <summary>
        /// Recursive method that returns a List of strings <c>i.e. "projectOne/one.sql" or "projectTwo/two.sql"</c>.
        /// This method also supports the use of <c>.svnignore</c> lists to exclude ignored directories and individually ignored results
        /// </summary>
        /// <param name="session"></param>
        /// <param name="ignorePaths"></param>
        /// <param name="basePath"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private static List<string> ListFilesRecursively(SvnRemoteSession session, HashSet<string> ignorePaths, string basePath, CancellationToken cancellationToken)
        {
            // Checked on entry at every level of recursion, so cancellation stops the walk before
            // the next folder is listed.
            cancellationToken.ThrowIfCancellationRequested();
            var files = new List<string>();

            try
            {
                var subdirectories = new List<string>();
                // Collects the direct children of basePath. Files named in ignorePaths are
                // skipped, and folders are only queued here and recursed into after the listing
                // finishes.
                session.List(basePath, (_, e) =>
                {
                    if (e.Entry.NodeKind == SvnNodeKind.File && !ignorePaths.Contains(e.Path))
                        files.Add(e.Path);
                    else if (e.Entry.NodeKind == SvnNodeKind.Directory)
                        subdirectories.Add(e.Path);
                });

                // Depth-first: each subfolder's files are appended in listing order after the
                // files of the current folder.
                foreach (var subdirectory in subdirectories)
                    files.AddRange(ListFilesRecursively(session, ignorePaths, subdirectory, cancellationToken));

            }
            catch (SvnFileSystemException) { /* Path is probably ignored by .svnignore */ }

            // A filesystem error while listing a folder leaves that folder with no files, while
            // its siblings are still listed by the caller.
            return files;
        }

        /// <summary>
        /// Cancels the running Subversion operation when the current commit token is cancelled. It
        /// is attached to the session open, the commit operation and the folder stats; until
        /// CommitAsync assigns a token it never cancels.
        /// </summary>
        private void Subversion_Cancel(object sender, SvnCancelEventArgs e)
        {
            try
            {
                if (_commitCancellationTokenForSubversion.IsCancellationRequested)
                    e.Cancel = true;
            }
            catch (Exception ex)
            { ExceptionHandler.Log(ex, "Subversion_Cancel"); }
        }

        /// <summary>
        /// Builds a new client for each call, with default configuration and the session's cached
        /// credentials, and binds its UI with no owner window.
        /// </summary>
        private static SvnClient GetClient(SvnRemoteSession session)
        {
            var client = new SvnClient();
            client.LoadConfigurationDefault();
            client.Authentication.CopyAuthenticationCache(session);
            SvnUI.Bind(client, (IWin32Window)null);
            return client;
        }

        /// <summary>
        /// Queues directory creation for every ancestor folder of every file that the repository
        /// lacks. Example: "a/b/c.sql" yields "a" then "a/b", so parents are queued before
        /// children.
        /// </summary>
        private void CreateMissingFolders(List<VCSFile> files, SvnMultiCommandClient mucc, SvnRemoteSession session)
        {
            if (files.Count == 0) return;

            // The stat arguments carry the cancel handler so each existence check can be
            // cancelled.
            var args = new SvnRemoteStatArgs();
            args.Cancel += Subversion_Cancel;
            var parentFolders = new List<string>();
            foreach (var file in files)
            {
                _commitCancellationTokenForSubversion.ThrowIfCancellationRequested();

                var relPath = file.RelPath_FwdSlash;
                parentFolders.AddRange(GetParentDirectories(relPath));
            }

            // Files at the root level produce no folders.
            if (parentFolders.Count == 0) return;

            // Distinct keeps the first occurrence of each folder, so the shallowest-first order
            // from GetParentDirectories survives.
            parentFolders = parentFolders.Distinct().ToList();

            foreach (var folder in parentFolders)
            {
                _commitCancellationTokenForSubversion.ThrowIfCancellationRequested();
                // A failed stat is taken to mean the folder is missing.
                if (!session.GetStat(folder, args, out _))
                    mucc.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Returns every ancestor folder, shallowest first. "a/b/c.sql" is cut to "a/b", which
        /// recurses on "a"; "a" has no slash and returns an empty list, then "a" and "a/b" are
        /// added in turn.
        /// </summary>
        private List<string> GetParentDirectories(string path)
        {
            if (!path.Contains("/")) return new List<string>();

            var parentPath = path.Substring(0, path.LastIndexOf('/'));
            var parents = GetParentDirectories(parentPath);
            parents.Add(parentPath);

            return parents;
        }

        /// <summary>
        /// Use this is you want the authentication window to appear
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="parentWindow">Parent window that is the owner of the subversion auth prompt</param>
        /// <param name="cancelEventHandler">Event handler for the CTRL+C Key press</param>
        /// <returns></returns>
        private static SvnRemoteSession GetRemoteSession(ConnectionInfo connectionInfo, IWin32Window parentWindow, EventHandler<SvnCancelEventArgs> cancelEventHandler = null)
        {
            var session = new SvnRemoteSession();
            session.BindSvnUI(parentWindow); //Needed for Auth popup; otherwise it doesn't load

            var args = new SvnRemoteOpenArgs();
            // The handler is attached only to the open arguments, so it can cancel only the open
            // call.
            if (cancelEventHandler != null)
                args.Cancel += cancelEventHandler;

            // A failed open throws an SvnException, which callers such as TestConnection and
            // CleanRepoPath catch.
            session.Open(connectionInfo.GetVersionControlUri(), args);
            return session;
        }

        /// <summary>
        /// Finds the changes against a temporary checkout and, after the message dialog, commits the
        /// selected files as one new revision without a working copy. The checkout directory is
        /// deleted in finally.
        /// </summary>
        internal override async Task CommitAsync(List<DBObject> data, CommitContext_Type context)
        {
            // The token from the progress form is stored before any Subversion call so that
            // Subversion_Cancel and the commit loops can see it.
            var (progress, cancellationToken, _) = StartCommitProgress();
            _commitCancellationTokenForSubversion = cancellationToken;
            try
            {
                // Exclusions are applied off the UI thread before anything is checked out.
                var objects = await Task.Run(() => ApplyExclusions(data));
                // Checks out the repository state for the chosen objects into the temporary
                // checkout path.
                await Task.Run(() => CheckOut(objects, progress, context, cancellationToken), cancellationToken);
                await LoadScriptsFromDatabase(objects);
                // Compares the checked-out files with the scripts just loaded from the database.
                var changedFiles = await FindChangesInDirectory(_connectionInfo.GetCheckoutPath(), GetVcsFileObjects(objects, _connectionInfo.GetCheckoutPath()), context);
                // Nothing changed, so an Info message ends the run; the finally block still
                // deletes the checkout.
                if (changedFiles.Count == 0)
                {
                    progress.Info("Object(s) unchanged; operation aborted");
                    await ReportProgressDone(CommitProgressForm.MessageType.Info);
                    return;
                }

                var startAnother = true;
                // With "Start another commit" ticked, the dialog opens again with the files left.
                while (startAnother && changedFiles.Count > 0)
                {
                    (var logMessage, var selectedFiles, startAnother) = GetLogMessage(_dbCtx, changedFiles);
                    // Each pass commits only the files chosen in the dialog, as one revision,
                    // through the shared session.
                    await Task.Run(() => CommitWithoutCheckout(selectedFiles, logMessage, progress, _session), cancellationToken);
                    progress.Report("Commit successful", CommitProgressForm.MessageType.Complete);
                    // Files just committed are removed. The loop stops when none remain or the
                    // user did not ask for another commit.
                    changedFiles = changedFiles.Except(selectedFiles).ToList();
                }
                // Recorded after the done report, whose toast looks at the commit on record before this one.
                await ReportProgressDone(CommitProgressForm.MessageType.Complete);
                Settings.RecordCommit();
            }
            catch (OperationAbortedException e)
            {
                // An abort carries the message type it should be reported with, such as Error
                // after a lock conflict.
                await ReportProgressDone(e.AbortType);
            }
            catch (OperationCanceledException)
            {
                await ReportProgressDone(CommitProgressForm.MessageType.Cancel);
            }
            catch (Exception e)
            {
                // Any other failure is logged, its message is shown in the progress log and the
                // run is reported as an error.
                ExceptionHandler.Log(e, "Subversion.CommitAsync");
                progress.Error(e.Message);
                await ReportProgressDone(CommitProgressForm.MessageType.Error);
            }
            finally
            {
                // The temporary checkout is removed on every exit path, including early return and
                // errors.
                _connectionInfo.DeleteCheckoutDirectory();
            }
        }

        /// <summary>
        /// Checks out the repository files for the objects and loads their repository scripts,
        /// deleting the checkout afterwards. No exception is caught here, so failures reach the
        /// caller.
        /// </summary>
        internal override async Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    // A single object uses the item-level path; more than one uses the whole
                    // database path.
                    var context = data.Count == 1 ? CommitContext_Type.Item : CommitContext_Type.Database;
                    CheckOut(data, progress, context, cancellationToken);
                    using var sp = new SteadyProgress(progress, cancellationToken);
                    using var throbber = sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Reading files... {0}"));

                    var files = GetVcsFileObjects(data, _connectionInfo.GetCheckoutPath());

                    await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);
                    return files;
                }, cancellationToken);
            }
            finally
            {
                _connectionInfo.DeleteCheckoutDirectory();
            }
        }

        internal void CheckOut(List<DBObject> data, IProgress<CommitProgressForm.ProgressLog> progress, CommitContext_Type context, CancellationToken cancellationToken)
        {
            // Walking up stops once this yields an empty or null path.
            string UpOneDirectory(string path) => Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(path);

            using var sp = new SteadyProgress(progress, cancellationToken);
            using var throbber = sp.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Checking out files from repository... {0}"));

            // Any earlier checkout is removed so that only files for this request remain.
            _connectionInfo.DeleteCheckoutDirectory(); //clean the directory
            try
            {
                using var perf = new Performance("Subversion.CheckOut", data.Count);

                var client = new SvnClient();
                client.Progress += (_, _) => throbber?.Increment();
                client.Cancel += (_, e) =>
                {
                    try { e.Cancel = cancellationToken.IsCancellationRequested; }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "CheckOut"); }
                };

                // SVN checkout is really weird.
                // Path to checkout should be valid in the repo or else the checkout fails entirely without warning.
                // We will try to depth-first search the repository for the longest path that exists

                // Additionally, we retrieve the case-sensitive path as the SVN server is not always deterministic
                // e.g. the first file in the list may be "smoke" and the second file may be "Smoke", which SVN
                // will attempt to checkout into the same file.  This problem doesn't occur if the first entry
                // is "Smoke" (alphabetical).

                var idealRelativePath = _connectionInfo.RelPath_DatabaseLevel;
                // Only a single object in Item context narrows the target to that object's own
                // path.
                if (context == CommitContext_Type.Item && data.Count == 1)
                {
                    idealRelativePath = _connectionInfo.GetPathToDepth_Relative(data[0], context);
                    perf.LogSegment("Item Get Path", data.Count);
                }

                var repoPath = idealRelativePath;
                // Walks up until a path exists in the repository. Example: wanting
                // "db/Tables/dbo.Smoke" where only "db/Tables" exists gives "db/Tables"; if
                // nothing exists, repoPath ends empty.
                while (!string.IsNullOrEmpty(repoPath))
                {
                    if (_session.GetStat(repoPath, out _)) break;
                    repoPath = UpOneDirectory(repoPath);
                }

                perf.LogSegment("GetStat");

                // if it worked Item-wise, we're done. Else we need to go to an Up-One to correct case.
                if (context == CommitContext_Type.Item && repoPath == UpOneDirectory(idealRelativePath))
                {
                    if (client.GetList(new SvnUriTarget(_connectionInfo.GetPathToDepth_VCSPath(data[0], CommitContext_Type.Type)), out var items))
                    {
                        var foundDir = items.Where(x => x.Name.Equals(Path.GetFileName(idealRelativePath), StringComparison.OrdinalIgnoreCase))
                            .Select(x => x.Name)
                            .FirstOrDefault();
                        if (!string.IsNullOrEmpty(foundDir))
                            idealRelativePath = repoPath = Path.Combine(Path.GetDirectoryName(idealRelativePath), foundDir);
                    }

                    perf.LogSegment("Case-sensitivity workaround");
                }

                string missing = null;
                // When the item's full path exists, the parent is checked out with depth Empty and
                // the item's path is then filled in by an update.
                if (repoPath == idealRelativePath && context == CommitContext_Type.Item)
                {
                    // special case - we need to go up one path and supplement the checkout
                    // with an update of the missing path
                    missing = repoPath;
                    repoPath = UpOneDirectory(repoPath);
                }

                // The local target mirrors the repository-relative path inside the checkout
                // folder.
                var target = Alphaleonis.Win32.Filesystem.Path.Combine(_connectionInfo.GetCheckoutPath(), repoPath);

                Directory.CreateDirectory(target);

                perf.LogSegment("CreateDirectory");

                var uri = new Uri(Alphaleonis.Win32.Filesystem.Path.Combine(_session.SessionUri.ToString(), repoPath));
                // Infinity only when the whole wanted path is checked out directly, which happens
                // in Database context when it exists; every Item case and every fallback to an
                // ancestor uses Empty.
                SvnDepth depth = repoPath == idealRelativePath ? SvnDepth.Infinity : SvnDepth.Empty;
                // AllowObstructions lets the checkout proceed over items already present in the
                // target folder.
                client.CheckOut(new SvnUriTarget(uri), target, new SvnCheckOutArgs { Depth = depth, AllowObstructions = true });
                perf.LogSegment("CheckOut");

                if (missing != null)
                {
                    // Updating the missing path inside the empty-depth working copy adds the
                    // item's path to it.
                    client.Update(Alphaleonis.Win32.Filesystem.Path.Combine(_connectionInfo.GetCheckoutPath(), missing));
                    perf.LogSegment("Item Update");
                }
            }
            catch (SvnOperationCanceledException)
            {
                // Rethrows as OperationCanceledException only when the token was cancelled;
                // otherwise the cancellation is swallowed and the method returns normally.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns log entries for a path below the version-control URI, optionally limited and
        /// starting at a revision, and caches each entry's changed paths for GetHistoryFiles.
        /// </summary>
        public List<(string author, long revision, string msg, DateTime date)> GetHistory(string path, CancellationToken cancellationToken, int? count, long? startingAfterId = null)
        {
            try
            {
                var client = GetClient(_session);
                client.Cancel += (_, e) =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        e.Cancel = true;
                };
                var args = new SvnLogArgs { RetrieveChangedPaths = true };
                if (startingAfterId != null)
                {
                    args.Start = new SvnRevision(startingAfterId.Value);
                }
                if (count != null)
                {
                    // With a start revision, the first returned entry is dropped below, so one
                    // extra is requested. Example: count 10 with startingAfterId 500 requests 11
                    // and returns at most 10.
                    args.Limit = (int)count;
                    // Account for the one repeated item; we would theoretically (maybe) remove it so we need an extra one
                    //  but only if we're going to remove it.
                    if (startingAfterId != null)
                        args.Limit += 1;
                }

                // Backslashes become slashes so the path can be appended to the URI.
                client.GetLog(_connectionInfo.GetVersionControlUri().AppendSubfolderSafely(path.Replace('\\', '/')), args, out var logItems);

                foreach (var item in logItems)
                {
                    // Caches changed paths per revision so that later GetHistoryFiles calls for
                    // these revisions need no further request.
                    if (!_cachedPaths.ContainsKey(item.Revision))
                        if (item.ChangedPaths != null)
                            _cachedPaths.Add(item.Revision, new List<SvnChangeItem>(item.ChangedPaths));
                }

                IEnumerable<(string author, long revision, string msg, DateTime date)> result = logItems
                    .Select(x => (author: x.Author, revision: x.Revision, msg: x.LogMessage, date: x.Time));
                // Drops the first entry, which is taken to be the starting revision the caller
                // already has.
                if (startingAfterId != null)
                    result = result.Skip(1);
                return result.ToList();
            }
            catch (SvnFileSystemException e) when (e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_NOT_FOUND)
            {
                // A path unknown to the repository yields an empty history rather than an error.
                return new List<(string author, long revision, string msg, DateTime date)>();
            }
        }

        /// <summary>
        /// Lists the file changes in one revision as path and action text, served from _cachedPaths
        /// when GetHistory or an earlier call already loaded that revision.
        /// </summary>
        public List<(string path, string action)> GetHistoryFiles(long revision, CancellationToken cancellationToken)
        {
            #region Check cache to improve performance

            if (_cachedPaths.ContainsKey(revision))
                return _cachedPaths[revision]
                    .Where(x => x.NodeKind == SvnNodeKind.File)
                    .Select(x => (x.Path, x.Action.ToString()))
                    .ToList();

            #endregion

            try
            {
                // We have to refresh the log for this single revision, which we would have loaded already if the user
                // had actually clicked on a file change.
                ExceptionHandler.Warn(new Exception("History file not found in cache"), "svn_history_file_cache_miss");

                var client = GetClient(_session);
                client.Cancel += (_, e) =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        e.Cancel = true;
                };
                // Start and End are both the requested revision, so the log holds at most that one
                // entry.
                client.GetLog(_connectionInfo.GetVersionControlUri(),
                    new SvnLogArgs { RetrieveChangedPaths = true, Start = new SvnRevision(revision), End = new SvnRevision(revision) },
                    out var logItems);

                // cache our results
                foreach (var item in logItems)
                {
                    if (!_cachedPaths.ContainsKey(item.Revision))
                        if (item.ChangedPaths != null)
                            _cachedPaths.Add(item.Revision, new List<SvnChangeItem>(item.ChangedPaths));
                }

                // If the log has no entry, the null-conditional returns null rather than an empty
                // list; directories are filtered out.
                return logItems.FirstOrDefault()
                    ?.ChangedPaths
                    .Where(x => x.NodeKind == SvnNodeKind.File)
                    .Select(x => (x.Path, x.Action.ToString()))
                    .ToList();
            }
            catch (SvnFileSystemException e) when (e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_NOT_FOUND)
            {
                // A revision or path the server cannot find yields an empty list.
                return new List<(string path, string action)>();
            }
        }

        /// <summary>
        /// Reads one file's text as it stood at a revision, with the path taken relative to the
        /// repository root rather than the version-control URI.
        /// </summary>
        public string GetScriptAtRevision(long revision, string path, CancellationToken cancellationToken)
        {
            try
            {
                var client = GetClient(_session);
                client.Cancel += (_, e) =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        e.Cancel = true;
                };
                // The empty handler is attached to the client's SvnError event.
                client.SvnError += (_, _) => { }; // Ignore errors
                var root = client.GetRepositoryRoot(_connectionInfo.GetVersionControlUri());
                if (root == null)
                {
                    throw new InvalidOperationException("Failed to retrieve repository root from server");
                }
                // Leading slashes are removed so the path is treated as relative to the repository
                // root URI.
                var history = new SvnUriTarget(new Uri(root, path.TrimStart('/')), revision);

                using var ms = new MemoryStream();
                // The reader defaults to UTF-8 but detects a byte order mark if one is present.
                using (var sr = new StreamReader(ms, Encoding.UTF8, true))
                {
                    client.Write(history, ms);
                    // Writing leaves the stream at its end, so it is rewound before reading.
                    ms.Position = 0;
                    return sr.ReadToEnd();
                }
            }
            catch (SvnFileSystemException e) when (e.SvnErrorCode == SvnErrorCode.SVN_ERR_FS_NOT_FOUND)
            {
                // A file missing at that revision gives null instead of an error.
                return null;
            }
        }

        /// <summary>
        /// Checks out the whole database-level path at the given revision, or HEAD when revision is
        /// null, and returns each .sql file's text with its path relative to the checkout folder.
        /// </summary>
        internal List<(string script, string path)> GetAllScriptsAtRevision(long? revision, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken)
        {
            using var sp = new SteadyProgress(progress, cancellationToken);
            using var throbber = sp.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Checking out files from repository... {0}"));

            _connectionInfo.DeleteCheckoutDirectory();
            try
            {
                using var perf = new Performance("Subversion.GetAllScriptsAtRevision");

                var client = new SvnClient();
                client.Progress += (_, _) => throbber?.Increment();
                client.Cancel += (_, e) =>
                {
                    try { e.Cancel = cancellationToken.IsCancellationRequested; }
                    catch (Exception ex) { ExceptionHandler.Log(ex, "GetAllScriptsAtRevision"); }
                };

                var idealRelativePath = _connectionInfo.RelPath_DatabaseLevel;
                var checkoutPath = _connectionInfo.GetCheckoutPath();
                // The trailing backslash makes Replace leave a clean relative path: with "C:\co",
                // "C:\co\Tables\a.sql" becomes "Tables\a.sql".
                var checkoutPathWithTrailingSlash = !checkoutPath.EndsWith("\\") ? checkoutPath + "\\" : checkoutPath;
                var uri = new Uri(Path.Combine(_session.SessionUri.ToString(), idealRelativePath));
                var depth = SvnDepth.Infinity;
                client.CheckOut(new SvnUriTarget(uri), checkoutPath, new SvnCheckOutArgs
                {
                    Depth = depth,
                    AllowObstructions = true,
                    Revision = (revision == null) ? SvnRevision.Head : new SvnRevision((long)revision)
                });
                perf.LogSegment("CheckOut");

                var scripts = Directory.EnumerateFiles(checkoutPath, "*.sql", SearchOption.AllDirectories)
                    .Select(x => (FileExtensions.ReadAllText(x), x.Replace(checkoutPathWithTrailingSlash, "")))
                    .ToList();

                // The checkout is removed only on this successful path; a cancelled checkout
                // leaves cleanup to the next call, which deletes the folder first.
                _connectionInfo.DeleteCheckoutDirectory();
                return scripts;
            }
            catch (SvnOperationCanceledException)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Reached only after an uncancelled SvnOperationCanceledException, returning no
            // scripts.
            return new List<(string, string)>();
        }

        public override void Dispose()
        {
            // Disposes the shared session unless it is already disposed, so repeated calls do
            // nothing more.
            if (!_session.IsDisposed)
                _session.Dispose();
        }

        /// <summary>
        /// One lock as reported by the server listing: its repository-relative path, full URI,
        /// creation time, owner and comment.
        /// </summary>
        private record SvnLock(string RelativePath, Uri Uri, DateTime CreationTime, string Owner, string Comment)
        {
            public static List<SvnLock> GetLocks(SvnRemoteSession session)
            {
#pragma warning disable IDE0028
                var locks = new List<SvnLock>();
#pragma warning restore IDE0028
                // Lists every lock from the repository root through the callback, so the result
                // covers the whole repository.
                session.ListLocks("/", (_, e) => { locks.Add(new SvnLock(e.Path, e.Uri, e.Lock.CreationTime, e.Lock.Owner, e.Lock.Comment)); });
                return locks;
            }

            /// <summary>
            /// An exact, case-sensitive comparison with the file's relative path after backslashes
            /// become slashes, as in "Tables/a.sql".
            /// </summary>
            public bool IsLocked(VCSFile file) => RelativePath == file.RelPath.Replace(@"\", "/");

            /// <summary>
            /// True when any lock in the given list matches the file.
            /// </summary>
            public static bool IsLocked(VCSFile file, List<SvnLock> svnLocks) => svnLocks.Any(x => x.IsLocked(file));
        }
    }
}
