/*
 * Base class for the back ends that write database object scripts into a repository working
 * directory and commit them. The static Load methods find the stored connection info, prompting
 * through the settings dialog if asked to, and build the matching subclass. A commit then takes
 * the per-database lock, opens the progress window, marks ignored objects, generates scripts,
 * compares them with files on disk, finds deletions, asks for a log message, writes and deletes
 * files, and reports the outcome. StartCommitProgress must run before the progress-reporting
 * helpers, since they read _progress, _cancellationToken and _progressForm, which it sets. The
 * static _locks map is shared by all instances, so AssertCommitLock refuses a second concurrent
 * commit against the same database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Alphaleonis.Win32.Filesystem;
using Ignore;
using Microsoft.VisualStudio.Shell;
using Nito.AsyncEx;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.Utils;

#nullable enable

namespace WelraVex.VCS
{
	public abstract class VersionControlSystem : IDisposable
	{
		/// <summary>
		/// Scope of a commit. FindDeletedFiles uses it: Item looks for no deletions, Custom treats
		/// every repository file missing from the database as deleted, and Type also keeps only
		/// deleted files of the committed object type.
		/// </summary>
		internal enum CommitContext_Type
		{
			Database,
			Type,
			Item,
			Custom
		}

		public enum VCS_Type
		{
			Subversion,
			Git,
			Mercurial,
			TFS,
			Folder,
			Unknown,
		}

		/// <summary>
		/// The positional values are copied into init properties so callers can change them with a
		/// with-expression; IsRgSscFileFound defaults to false.
		/// </summary>
		public record TestResponse(bool Success, Exception Exception)
		{
			public bool Success { get; init; } = Success;
			public Exception Exception { get; init; } = Exception;
			public bool IsRgSscFileFound { get; init; }
		}

		/// <summary>
		/// One SemaphoreSlim with a count of 1 per "component/database" key, added by GetLockObj
		/// and shared by every instance.
		/// </summary>
		private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

		private protected readonly ConnectionInfo                     _connectionInfo;
		private protected readonly DatabaseContext                    _dbCtx;
		/// <summary>
		/// Null until StartCommitProgress runs; ReportProgressDone and GetLogMessage use it as the
		/// owner window.
		/// </summary>
		private protected          CommitProgressForm?                _progressForm;
		private                    IProgress<CommitProgressForm.ProgressLog> _progress;
		/// <summary>
		/// Default until StartCommitProgress assigns the form's token; a default token never
		/// signals cancellation.
		/// </summary>
		private                    CancellationToken                  _cancellationToken;
		/// <summary>
		/// Records whether this instance took the semaphore, so ReleaseCommitLock does not release
		/// a lock held by another commit.
		/// </summary>
		private                    bool                               _gotLock;

		private protected VersionControlSystem(ConnectionInfo connectionInfo, DatabaseContext dbCtx)
		{
			_connectionInfo = connectionInfo.ThrowIfNull(nameof(connectionInfo));
			_dbCtx = dbCtx.ThrowIfNull(nameof(dbCtx));
		}

		/// <summary>
		/// Returns null when nothing is stored and prompting is off, when the dialog is not closed
		/// with OK, or when nothing is stored even after OK.
		/// </summary>
		internal static VersionControlSystem? Load(DatabaseContext dbCtx, bool promptForConnectIfNone = true)
		{
			var conInfo = ConnectionInfo.Load(dbCtx);

			if(conInfo is null)
			{
				if(!promptForConnectIfNone)
				{
					return null;
				}

				if(!ShowSettingsDialog(dbCtx))
				{
					return null;
				}

				// The settings dialog is expected to save the connection, so it is read again and
				// checked again.
				conInfo = ConnectionInfo.Load(dbCtx);

				if(conInfo is null)
				{
					return null;
				}
			}

			return Load(conInfo, dbCtx);
		}

		//-------------------------------
		//Create config instance by given type
		//-------------------------------
		internal static VersionControlSystem? Load(ConnectionInfo connectionInfo, DatabaseContext dbCtx)
		{
			// Mercurial, TFS and Unknown have no case and give null, so callers must handle null
			// even when connection info exists.
			return connectionInfo.ThrowIfNull(nameof(connectionInfo)).Type switch
			{
				VCS_Type.Subversion => new Subversion(connectionInfo, dbCtx),
				VCS_Type.Git => new Git(connectionInfo, dbCtx),
				VCS_Type.Folder => new Folder(connectionInfo, dbCtx),

				_ => null
			};
		}

		internal static bool ShowSettingsDialog(DatabaseContext dbCtx)
		{
			// Throws when called off the main thread; background callers should use
			// ShowSettingsDialogOnUIThreadAsync.
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowSettingsDialog));
			return new SettingsForm(dbCtx).ShowDialogWithinSsms() == DialogResult.OK;
		}

		internal static async Task<bool> ShowSettingsDialogOnUIThreadAsync(DatabaseContext dbCtx)
		{
			// Switching to the main thread first lets this version be awaited from any thread.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
			return new SettingsForm(dbCtx).ShowDialogWithinSsms() == DialogResult.OK;
		}

		internal static void ClearCredentials(string url, VCS_Type vcsType, IWin32Window parentWindow)
		{
			// Git clears both the hosting provider's browser cookies and the stored credentials
			// for the URL; other types fall through.
			if(vcsType == VCS_Type.Git)
			{
				OAuth2.WelraVexReposHostProviderBase.ClearCookies(parentWindow);
				CredentialStore.ClearCredentials(url);
				return;
			}

			// Subversion credentials are cleared only if the URL parses as a Uri; a failure is
			// logged as a warning and not thrown, and any other type is ignored.
			if(vcsType == VCS_Type.Subversion && Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var vcsUri))
			{
				try
				{
					vcsUri.ClearSvnCredentialsFor();
				}
				catch(Exception ex)
				{
					ExceptionHandler.Warn(ex, "clear-svn-credentials");
				}
			}
		}

		/// <summary>
		/// Creates and shows the progress window, which hands back the cancellation token its
		/// cancel control signals. Progress&lt;T&gt; captures the current synchronization context,
		/// so log messages are posted back to the thread that called this. It throws at once if
		/// cancellation was already requested, and the form is returned as the parent window for
		/// later dialogs.
		/// </summary>
		private protected (IProgress<CommitProgressForm.ProgressLog> Progress, CancellationToken CancellationToken, IWin32Window ParentWindow) StartCommitProgress()
		{
			var repoData = _connectionInfo.VersionControlUrl;

			// For Git with branch "main" the title reads "main - " followed by the URL.
			if(_connectionInfo.Type == VCS_Type.Git && !string.IsNullOrEmpty(_connectionInfo.Branch))
			{
				repoData = $"{_connectionInfo.Branch} - {repoData}";
			}

			_progressForm = new CommitProgressForm($"Commit Progress - {_connectionInfo.Database} - {repoData}", out _cancellationToken);
			_progressForm.Show();

			_progress = new Progress<CommitProgressForm.ProgressLog>(_progressForm.LogMessage);

			_progress.Report(_connectionInfo.VersionControlUrl, CommitProgressForm.MessageType.Connecting);

			_cancellationToken.ThrowIfCancellationRequested();
			return (_progress, _cancellationToken, _progressForm);
		}

		internal CommitProgressForm.MessageType? FinalLogType { get; private set; }
		/// <summary>
		/// Stores the outcome in FinalLogType. When the commit completed and a success toast was
		/// shown, auto-close is turned off so the window stays open. Requires StartCommitProgress
		/// to have run.
		/// </summary>
		private protected Task ReportProgressDone(CommitProgressForm.MessageType finalLogType)
		{
			FinalLogType = finalLogType;
			if(finalLogType == CommitProgressForm.MessageType.Complete && Utils.Toasts.Notify.ShowIfAvailable(Utils.Toasts.Logic.TriggerEventType.CommitSuccess))
			{
				_progressForm!.PreventAutoClose = true;
			}

			return _progressForm!.Done(finalLogType);
		}

		/// <summary>
		/// Ends the progress window, then shows the troubleshooting content over it: its text, its
		/// options, and its labels (e.g. "Copy Git Log") as buttons that leave the dialog open.
		/// </summary>
		private protected async Task ReportProgressDone(CommitProgressForm.MessageType finalLogType, Troubleshooting.AdditionalInformation? troubleshootingInfo)
		{
			// Any troubleshooting info keeps the window open, even with no window content; |=
			// never clears a true value set earlier.
			_progressForm!.PreventAutoClose |= troubleshootingInfo is not null;
			// Done is started before the dialog so the progress window finishes while the dialog
			// is shown over it, and is awaited only after the dialog closes.
			var done = ReportProgressDone(finalLogType);
			if(troubleshootingInfo?.WindowContent is not null)
			{
				using var dialog = new Ookii.Dialogs.WinForms.TaskDialog { WindowTitle = "WelraVex Troubleshooter", Content = troubleshootingInfo.WindowContent, ButtonStyle = Ookii.Dialogs.WinForms.TaskDialogButtonStyle.CommandLinks };
				foreach(var option in troubleshootingInfo.Buttons)
					dialog.Buttons.Add(new TaskDialogActionButton(option.Operation, option.Title, option.Description));
				foreach(var label in troubleshootingInfo.Labels)
					dialog.Buttons.Add(new TaskDialogActionButton(() => { label.OnClick(); return Task.FromResult(DialogResult.None); }, label.Text));
				// The Close button is not a TaskDialogActionButton, so the handler never cancels
				// it and it ends the dialog.
				dialog.Buttons.Add(new Ookii.Dialogs.WinForms.TaskDialogButton(Ookii.Dialogs.WinForms.ButtonType.Close));
				dialog.ButtonClicked += (sender, e) =>
				{
					// An operation still running, or one answering None, keeps the dialog open.
					if(e.Item is TaskDialogActionButton button && button.Operation() is var operation)
						e.Cancel = !operation.IsCompleted || operation.Result == DialogResult.None;
				};
				// Shown modally, owned by the progress form.
				dialog.ShowDialog(_progressForm);
			}
			await done;
		}

		/// <summary>
		/// Returns the list unchanged when there are no patterns or a single empty one. Otherwise
		/// it sets IsIgnored on every object instead of removing any, overwriting earlier values,
		/// and returns the same list. Later steps skip ignored objects.
		/// </summary>
		private protected List<DBObject> ApplyExclusions(List<DBObject> data)
		{
			if((Settings.CurrentSettings.GlobalIgnore?.Length ?? 0) == 0 || (Settings.CurrentSettings.GlobalIgnore?.Length == 1 && string.IsNullOrEmpty(Settings.CurrentSettings.GlobalIgnore[0])))
			{
				return data;
			}

			using var perf = new Performance("ApplyExclusions", Settings.CurrentSettings.GlobalIgnore?.Length);

			using var steady = new SteadyProgress(_progress, _cancellationToken);
			using var excludeCounter = steady.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Filtering on ignore patterns... {0}"), data.Count);

			var ignore = new Ignore.Ignore();
			ignore.Add(Settings.CurrentSettings.GlobalIgnore!);

			foreach(DBObject datum in data)
			{
				var objectPath = _connectionInfo.GetPathToDepth_Relative(datum, CommitContext_Type.Item);
				// Backslashes become forward slashes because the ignore patterns match
				// '/'-separated paths: a relative path a\b.sql is tested as a/b.sql.
				datum.IsIgnored = ignore.IsIgnored(objectPath.Replace("\\", "/"));

				excludeCounter.Increment();
				_cancellationToken.ThrowIfCancellationRequested();
			}

			var exclusions = data.Count(x => x.IsIgnored);
			if(exclusions > 0)
			{
				_progress.Info($"Excluded {exclusions} objects due to global ignore pattern");
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitExclusionsApplied, new ExclusionProperties(exclusions));
			}

			return data;
		}

		/// <summary>
		/// Static so it can run on many tasks at once; results go into the ConcurrentBag. With a
		/// pre-read listing, repository membership is taken from that set, ignoring case. A file
		/// not in the repository counts as changed; otherwise its scripts are compared. The counter
		/// advances for every file, changed or not.
		/// </summary>
		internal static void CheckFileForChange(VCSFile file, HashSet<string>? directoryListing, ConcurrentBag<VCSFile> changedFiles, SteadyProgress.ICounter progressCounter)
		{
			if(directoryListing is not null)
			{
				file.PerformanceOverride_IsInRepo(directoryListing.Contains(file.TempFilePath, StringComparer.OrdinalIgnoreCase));
			}

			var fileChanged = true;
			if(file.IsInRepo)
			{
				fileChanged = file.ScriptInRepoDiffersFrom(file.Data.Script);
			}

			if(fileChanged)
			{
				changedFiles.Add(file);
			}

			progressCounter.Increment();
		}

		private protected async Task<List<VCSFile>> FindChangesInDirectory(string workingDirectory, List<VCSFile> files, CommitContext_Type context)
		{
			using var perf = new Performance("FindChangesInDirectory", files.Count);

			// Unreadable and ignored objects are left out of content checks, but the full list
			// still goes to the deletion search.
			var filesFromDB = files.Where(x => x.Data.IsUnreadable != true && !x.Data.IsIgnored).ToList();

			var changedFilesList = await CheckFilesForChanges(workingDirectory, filesFromDB); 
			// The deletion search runs on the thread pool; AbortOnCancellation stops the wait when
			// the token is cancelled.
			changedFilesList.AddRange(await Task.Run(() => FindDeletedFiles(files, workingDirectory, context).ToList()).AbortOnCancellation(_cancellationToken));

			return changedFilesList;
		}

		/// <summary>
		/// The Type and Database scopes scan each scope folder on disk for .sql files that match no
		/// database object, identify each one as an object, and drop files that cannot be
		/// identified or whose path does not match. The returned query is lazy and is enumerated by
		/// the caller's ToList.
		/// </summary>
		private IEnumerable<VCSFile> FindDeletedFiles(List<VCSFile> filesFromDB, string workingDirectory, CommitContext_Type commitContext)
		{
			using var perf = new Performance("FindDeletedFiles", filesFromDB.Count);
			if(commitContext == CommitContext_Type.Item)
			{
				return new List<VCSFile>();
			}

			if(commitContext == CommitContext_Type.Custom)
			{
				//All missing files are "deleted" if we're pulling in the entire DB and doing a diff
				return filesFromDB.Where(x => !x.IsInDB && x.IsInRepo);
			}

			using var steady = new SteadyProgress(_progress, _cancellationToken);
			using var throbber = steady.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Checking for deletions... {0}"));

			// Temp paths are turned into local paths through Uri so they compare with
			// Directory.GetFiles output, ignoring case.
			var dbPaths = filesFromDB.WithProgressReporting(throbber).Select(x => x.TempFilePath).Select(x => new System.Uri(x).LocalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

			// Distinct makes each scope folder be scanned once, and folders missing on disk are
			// skipped.
			var localFilePathsInScope = filesFromDB.WithProgressReporting(throbber).Select(x => x.GetPathToDepth_Relative(commitContext)).Distinct().Select(x => Path.Combine(workingDirectory, x)).ToList().WithProgressReporting(throbber).Where(x => Directory.Exists(x)).WithProgressReporting(throbber).SelectMany(x => Directory.GetFiles(x, "*.sql", System.IO.SearchOption.AllDirectories)).Where(x => !dbPaths.Contains(x));

			Framework.ObjectContextMenuGroup? matchType = null;
			if(commitContext == CommitContext_Type.Type)
			{
				// In Type scope all database files share one object type, so the first is taken.
				matchType = filesFromDB.Select(x => x.Data.DataObjectType).Distinct().FirstOrDefault();
			}

			return localFilePathsInScope.WithProgressReporting(throbber).Select(x => new Uri(x, UriKind.Absolute))
										.Select(x =>
												{
													if(SqlObjectIdentifier.TryIdentifyObject(x, _connectionInfo, out var id))
													{
														return new VCSFile(_connectionInfo, id, x, workingDirectory);
													}

													return null;
												})
										.Where(x => x is not null)
										.Where(x => !x!.IsMismatchedPath)
										.Where(x => matchType is null || x!.Data.DataObjectType == matchType)!;
		}

		#region Loading

		/// <summary>
		/// Above 1000 files the working directory is listed once up front for repository membership
		/// checks. If listing fails the error is logged and directoryListing stays null, so each
		/// file falls back to its own IsInRepo. The returned list does not keep input order.
		/// </summary>
		private async Task<List<VCSFile>> CheckFilesForChanges(string workingDirectory, List<VCSFile> files)
		{
			using var perf = new Performance("CheckFilesForChanges", files.Count);

			using var steady = new SteadyProgress(_progress, _cancellationToken);

			HashSet<string>? directoryListing = null;

			if(files.Count > 1000)
			{
				using var dirListThrobber = steady.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Enumerating files... {0}"));
				try
				{
					var dirListTask = Task.Run(() => Directory.GetFiles(workingDirectory, "*.sql", System.IO.SearchOption.AllDirectories).ToHashSet());
					directoryListing = await dirListTask;
				}
				catch(Exception ex)
				{
					ExceptionHandler.Log(ex);
				}
			}

			using var checkForChangesCounter = steady.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Looking for changes... {0}"), files.Count);

			var changedFiles = new ConcurrentBag<VCSFile>();
			var factory      = new TaskFactory(_cancellationToken);
			await Task.WhenAll(files.Select(file => factory.Run(() => CheckFileForChange(file, directoryListing, changedFiles, checkForChangesCounter)))).AbortOnCancellation(_cancellationToken);
			// Rethrows cancellation after the wait, in case every task finished before the token
			// was checked.
			_cancellationToken.ThrowIfCancellationRequested();

			return new List<VCSFile>(changedFiles);
		}

		/// <summary>
		/// Scripts are generated only for objects not ignored, but preparation and the header step
		/// are applied to every entry, preparation first. The connection setting chooses between
		/// adding a header and trimming header spacing.
		/// </summary>
		private protected async Task LoadScriptsFromDatabase(List<DBObject> data)
		{
			using var perf = new Performance("LoadScriptsFromDatabase", data.Count);
			await data.Where(x => !x.IsIgnored).ToList().GenerateScriptsAsync(_cancellationToken, _progress).AbortOnCancellation(_cancellationToken);

			foreach(DBObject file in data)
			{
				file.PrepScriptForCompare();
			}

			if(_connectionInfo.IncludeScriptHeader)
			{
				foreach(var file in data)
				{
					file.AddScriptHeader();
				}
			}
			else
			{
				foreach(var file in data)
				{
					file.TrimScriptHeaderSpacing();
				}
			}
		}

		/// <summary>
		/// One VCSFile per object, in input order.
		/// </summary>
		private protected List<VCSFile> GetVcsFileObjects(List<DBObject> data, string workingDirectoryPath)
		{
			return data.Select(datum => new VCSFile(_connectionInfo, datum, workingDirectoryPath)).ToList();
		}

		/// <summary>
		/// The title shows the branch for Git the same way as the progress window. A form already
		/// disposed after construction means it could not open. Cancel raises
		/// OperationCanceledException; otherwise the message, the files the user selected and the
		/// start-another flag are returned.
		/// </summary>
		private protected (string Message, List<VCSFile> Files, bool IsStartAnotherCommitIndicated) GetLogMessage(DatabaseContext dbCtx, List<VCSFile> availableFiles, string? disableMessageBoxNotice = null)
		{
			var repoData = _connectionInfo.VersionControlUrl;

			if(_connectionInfo.Type == VCS_Type.Git && !string.IsNullOrEmpty(_connectionInfo.Branch))
			{
				repoData = $"{_connectionInfo.Branch} - {repoData}";
			}

			using var form = new CommitMessageForm(availableFiles, dbCtx, $"Commit Log Message - {_connectionInfo.Database} - {repoData}");

			if(form.IsDisposed)
			{
				throw new ObjectDisposedException("form", "Unable to open log message form");
			}

			if(disableMessageBoxNotice is not null)
			{
				form.DisableMessageBox(disableMessageBoxNotice);
			}

			if(form.ShowDialogWithinSsms(_progressForm) == DialogResult.Cancel)
			{
				throw new OperationCanceledException();
			}

			return (form.Message, form.SelectedFiles, form.IsStartAnotherCommitIndicated);
		}
		#endregion

		#region Committing

		/// <summary>
		/// Objects still in the database get their directories created and are then written, in
		/// that order, because writes need existing folders. Files no longer in the database are
		/// deleted.
		/// </summary>
		private protected async Task ExecuteFileChanges(List<VCSFile> changedFiles)
		{
			using var perf = new Performance("ExecuteFileChanges", changedFiles.Count);
			using var sp = new SteadyProgress(_progress, _cancellationToken);

			var filesInDb = changedFiles.Where(x => x.IsInDB).ToList();

			await CreateAllNecessaryFileDirectories(filesInDb, sp);
			await WriteChangedFiles(filesInDb, sp);

			var fileNotInDb = changedFiles.Where(x => !x.IsInDB).ToList();

			await DeleteFiles(fileNotInDb, sp);
		}

		private Task CreateAllNecessaryFileDirectories(List<VCSFile> files, SteadyProgress sp)
		{
			return Task.Run(() =>
							{
								using var perf = new Performance("ExecuteFileChanges.CreateMissingDirectories", files.Count);

								using var throbber = sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Writing, "Enumerating paths... {0}"));
								// Only new files can need a folder; Distinct makes each folder be
								// checked and created once.
								files.Where(x => x.IsInDB && !x.IsInRepo)
									 .Select(x => Path.GetDirectoryName(x.TempFilePath))
									 .Distinct()
									 .ToList()
									 .Where(x => !Directory.Exists(x))
									 .ToList()
									 .ForEach(x => Directory.CreateDirectory(x));
							});
		}

		private async Task WriteChangedFiles(List<VCSFile> files, SteadyProgress sp)
		{
			if(!files.Any())
			{
				return;
			}

			using var perf = new Performance("ExecuteFileChanges.WriteFiles", files.Count);
			using var counter = sp.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Writing, "Writing files... {0}"), files.Count);

			var factory = new TaskFactory(_cancellationToken);
			// Files are written in parallel, and the counter advances after each write finishes.
			await Task.WhenAll(files.Select(file => factory.Run(async () =>
			{
				await file.Data.Script.WriteAllTextAsync(file.TempFilePath).ConfigureAwait(false);
				counter.Increment();
			}))).AbortOnCancellation(_cancellationToken);
		}

		private async Task DeleteFiles(List<VCSFile> files, SteadyProgress sp)
		{
			if(files.Count == 0)
			{
				return;
			}

			using var perf = new Performance("ExecuteFileChanges.DeleteFiles", files.Count);
			using var counter = sp.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Writing, "Deleting files... {0}"), files.Count);

			var factory = new TaskFactory(_cancellationToken);
			// Progress is reported through WithProgressReporting over the list, not after each
			// delete completes.
			await Task.WhenAll(files.WithProgressReporting(counter).Select(file => factory.Run(() => File.Delete(file.TempFilePath)))).AbortOnCancellation(_cancellationToken);
		}
		#endregion

		/// <summary>
		/// With allowAdd the semaphore for the key is created if missing. Without it the lookup
		/// warns and returns null when no entry exists.
		/// </summary>
		private static SemaphoreSlim? GetLockObj(DatabaseContext dbCtx, bool allowAdd)
		{
			var key = dbCtx.BaseComponentName + '/' + dbCtx.DatabaseName;

			if(allowAdd)
			{
				return _locks.GetOrAdd(key, new SemaphoreSlim(1));
			}

			if(!_locks.TryGetValue(key, out var lockObj))
			{
				ExceptionHandler.Warn(new Exception("Commit lock object not found"), "commit-lock-missing");
				return null;
			}

			return lockObj;
		}

		/// <summary>
		/// Wait(0) does not block: a semaphore already held makes this throw at once. Telemetry
		/// records only a hash of the database name.
		/// </summary>
		public void AssertCommitLock()
		{
			if(!GetLockObj(_dbCtx, true)!.Wait(0))
			{
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitError, $"Conflicting commit for database {_dbCtx.DatabaseName.GetHashCode()}");
				throw new OperationAbortedException(CommitProgressForm.MessageType.Error, $"A commit is already in progress for {_dbCtx.DatabaseName}");
			}

			_gotLock = true;
		}

		/// <summary>
		/// Releases only if this instance acquired the lock in AssertCommitLock.
		/// </summary>
		public void ReleaseCommitLock()
		{
			if(_gotLock)
			{
				GetLockObj(_dbCtx, false)?.Release();
			}
		}

		public abstract void Dispose();

		/// <summary>
		/// Each back end runs its own commit flow, built from the protected helpers above.
		/// </summary>
		internal abstract Task CommitAsync(List<DBObject> data, CommitContext_Type context);

		/// <summary>
		/// Progress and token are parameters here rather than the fields StartCommitProgress sets.
		/// </summary>
		internal abstract Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window? parentWindow = null);
	}
}
