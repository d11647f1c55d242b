using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ookii.Dialogs.WinForms;
using SharpSvn;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Telemetry;
using WelraVex.Utils;
using static WelraVex.VCS.VersionControlSystem;
using WelraVex.VCS;

namespace WelraVex.Forms
{
	/// <summary>
	/// Given some connection informatin (+context like database or item), reads the git/svn history
	/// at that path, giving methods to obtain information about each revision
	/// </summary>
	/// <remarks>
	/// Requires the user has already been authenticated/authorized
	/// </remarks>
	class HistoryFormModel : PropertyChangedBase, IDisposable
	{
		public const string PLACEHOLDER_VALUE = "[invalid]";
		public const string NEW_BRANCH_VALUE = "[new]";

		private readonly WelraVex.VCS.ConnectionInfo _connection;

		public readonly ContextType Context;
		private readonly IWin32Window _parentWindow;
		private readonly IProgress<CommitProgressForm.ProgressLog> _progress;
		private readonly SteadyProgress _steadyProgress;

		private LibGit2SharpRepo _repoGit;
		private Subversion _repoSvn;

		public BindingList<LogEntry> History { get; }
		public BindingList<FileEntry> Files { get; }

		private bool _loadingHistory;
		public bool IsLoadingHistory // at least the beginning.. more records might just load in the background
		{
			get => _loadingHistory;
			private set => SetField(ref _loadingHistory, value);
		}

		private bool _loadingFiles;
		public bool IsLoadingFiles
		{
			get => _loadingFiles;
			private set => SetField(ref _loadingFiles, value);
		}

		private bool _empty;
		/// <summary>
		/// <see langword="true"/> if <see cref="History"/> has no entries in <see cref="BindingList{T}.Items"/>
		/// </summary>
		public bool IsEmpty
		{
			get => _empty;
			private set => SetField(ref _empty, value);
		}
		private bool _everything;
		/// <summary>
		/// Property for whether or not all history entries have been read yet - if not, there may be more to load still
		/// </summary>
		public bool IsEverythingLoaded // false by default, set to true if a LoadHistory(#) was called with # >= # Entries read
		{
			get => _everything;
			private set => SetField(ref _everything, value);
		}
		public readonly bool IsSelectRevisionMode;
		public readonly bool IsFocusOnSingleItemMode;
		private int? _selectedRevisionIndex;
		/// <summary>
		/// Index of Selected GridView row in History/GridView1
		/// </summary>
		public int? SelectedRevisionIndex
		{
			get => _selectedRevisionIndex;
			set => SetField(ref _selectedRevisionIndex, value,
				new[] { nameof(SelectedRevision), nameof(PreviousRevisionIndex), nameof(PreviousRevision), nameof(DiffPreviousHeader), nameof(DiffSelectedHeader) });
		}
		/// <summary>
		/// Index, in <see cref="History"/>,of a revision before <see cref="SelectedRevision"/>, to be used by <see cref="PreviousRevision"/>
		/// </summary>
		/// <remarks>>
		/// Allows faster file/script retrieval for comparing across revisions (no need to search for the previous revision)
		/// </remarks>
		public int? PreviousRevisionIndex => SelectedRevisionIndex is not null ? SelectedRevisionIndex + 1  : null;
		/// <summary>
		/// Comparing against a null int? is false, so a null or out-of-range index yields null
		/// instead of throwing.
		/// </summary>
		public LogEntry? SelectedRevision => History.Count > SelectedRevisionIndex && SelectedRevisionIndex is not null ? History[SelectedRevisionIndex.Value] : null;
		public LogEntry? PreviousRevision => History.Count > PreviousRevisionIndex && PreviousRevisionIndex is not null ? History[PreviousRevisionIndex.Value] : null;
		private int? _selectedFileIndex;
		/// <summary>
		/// Index of Selected GridView row in Files/GridView2
		/// </summary>
		public int? SelectedFileIndex
		{
			get => _selectedFileIndex;
			set => SetField(ref _selectedFileIndex, value, new[] { nameof(SelectedFile) });
		}
		public FileEntry? SelectedFile => Files.Count > SelectedFileIndex && SelectedFileIndex is not null ? Files[SelectedFileIndex.Value] : null;

		/// <summary>
		/// The script for the currently selected Revision/File in <see cref="History"/>/<see cref="Files"/>
		/// </summary>
		/// <remarks>Gotten from <see cref="GetScriptAtRevision"/>, from content read from repo</remarks>
		public string? SelectedRevisionSelectedFileScript
		{
			get => _selectedRevisionSelectedFileScript;
			private set => SetField(ref _selectedRevisionSelectedFileScript, value, new[] { nameof(SelectedRevisionSelectedFileScript_Formatted) });
		}
		private string? _selectedRevisionSelectedFileScript;
		/// <summary>
		/// Line endings are normalised for display. Bare "\n" becomes "\r\n", and the second
		/// Replace undoes the doubling of existing "\r\n". For example, "a\r\nb\nc" becomes
		/// "a\r\nb\r\nc". A null script gives "".
		/// </summary>
		public string? SelectedRevisionSelectedFileScript_Formatted => SelectedRevisionSelectedFileScript?.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n") ?? "";

		public string? PreviousRevisionSelectedFileScript
		{
			get => _previousRevisionSelectedFileScript;
			private set => SetField(ref _previousRevisionSelectedFileScript, value);
		}
		private string? _previousRevisionSelectedFileScript;

		/// <summary>
		/// For display on a "Diff" view only, not critical to TheProcess at all
		/// </summary>
		public string DiffPreviousHeader => (PreviousRevision is not null ? (PreviousRevision.Id + " (" + PreviousRevision.Date + ")") : "");
		/// <summary>
		/// For display in a "Diff" view only, not critical to TheProcess at all
		/// </summary>
		public string DiffSelectedHeader => (SelectedRevision is not null ? (SelectedRevision.Id + " (" + SelectedRevision.Date + ")") : "");
		public string DiffDatabaseHeader => "Database";

		private readonly SemaphoreSlim _loadHistoryLock = new(initialCount: 1, maxCount: 1);
		private readonly SemaphoreSlim _loadFilesLock   = new(initialCount: 1, maxCount: 1);
		// Per single app session, can cache a given file's script for a given revision,
		// since a file at a given revision never changes
		private readonly ConcurrentDictionary<(string repoRelativePath, string revision), string> _scriptCache = new();

		public readonly CancellationToken CancellationToken;

		private readonly DBObject _dbObject;
		/// <summary>
		/// The current script of the database object this history is about, or an empty string if there is none
		/// </summary>
		public string DiffDatabaseScript => _dbObject?.Script ?? "";

		public HistoryFormModel(ConnectionInfo connection,
			ContextType context, IWin32Window parentWindow,
			IProgress<CommitProgressForm.ProgressLog> progress,
			bool selectRevisionMode,
			bool focusOnSingleItemMode,
			CancellationToken cancellationToken,
			DBObject dbObject)
		{
			// This throws before any field is set, so an invalid combination never produces a
			// partially built model.
			if (focusOnSingleItemMode && context != ContextType.Item)
				throw new NotImplementedException($"{nameof(IsFocusOnSingleItemMode)} is not available for use in {context} contexts");

			_connection = connection;
			Context = context;
			History = new BindingList<LogEntry>();
			Files = new BindingList<FileEntry>();
			_parentWindow = parentWindow;
			_progress = progress;
			_steadyProgress = new(progress, cancellationToken);
			IsSelectRevisionMode = selectRevisionMode;
			CancellationToken = cancellationToken;
			_dbObject = dbObject;

			PropertyChanged += HistoryFormModel_PropertyChanged;
			IsFocusOnSingleItemMode = focusOnSingleItemMode;
		}

		/// <summary>
		/// This is async void, so any exception escaping it would be unobserved. Everything is
		/// caught and logged here.
		/// </summary>
		private async void HistoryFormModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (sender is not HistoryFormModel)
					return; // Really shouldn't happen, but can't dismiss the possibility bc this isn't static/singleton

				switch (e.PropertyName)
				{
					case nameof(SelectedFile):
						// Both scripts are cleared before any await, so the panes never show the
						// previous file's text against the new selection.
						SelectedRevisionSelectedFileScript = null;
						PreviousRevisionSelectedFileScript = null;

						var selectedFile = SelectedFile;
						if (selectedFile is null)
							break;

						if (SelectedRevision is not null)
						{
							var script = await GetScriptAtRevision(selectedFile, SelectedRevision.Id);

							// Could've changed when async op finished - if we don't check this, we'll have partial state
							// even if that user-state doesn't persist for very long, we don't need it getting "flashed"
							if (SelectedFile == selectedFile)
								SelectedRevisionSelectedFileScript = script;
						}

						if (PreviousRevision is not null)
						{
							var previousRevisionSelectedFileScript = await GetScriptAtRevision(selectedFile, PreviousRevision.Id);

							// Load previous script for side by side comparison
							if (SelectedFile == selectedFile)
								PreviousRevisionSelectedFileScript = previousRevisionSelectedFileScript;
						}
					break;
					case nameof(SelectedRevision):
						// Changing the revision always reloads its file list. That also clears
						// SelectedFileIndex, which in turn clears the scripts.
						await LoadFiles();
					break;
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex,
					context: nameof(HistoryFormModel_PropertyChanged),
					sendTelemetry: true);
			}
		}

		/// <summary>
		/// Performs repo operations asynchronously
		/// </summary>
		/// <param name="count">
		/// Optionally, load only the newest <paramref name="count"/> commits
		/// </param>
		/// <returns>
		/// <see cref="Envelope.Fail"/> if was loading already
		/// </returns>
		public async Task<Envelope> LoadHistory(int count = 0b1100100 /* Equal to 100 */)
		{
			using var perf = new Performance(nameof(LoadHistory));
			try
			{

				// A zero timeout makes a second call return "Already loading" at once instead of
				// queuing behind the running load, so a repeated "load more" cannot append the
				// same page twice.
				if (!await _loadHistoryLock.WaitAsync(0, CancellationToken))
					return Envelope.Failure("Already loading", true);

				try
				{
					using var throbber = _steadyProgress.GetConstantThrobber(new(CommitProgressForm.MessageType.Reading, "Loading history... {0}"));

					IsLoadingHistory = true;
					IsEmpty = false;
					// List-change events are suppressed while entries are added from the
					// background task. The finally block turns them back on and raises a single
					// reset, even on failure or cancellation.
					History.RaiseListChangedEvents = false;

					// Paging resumes after the oldest entry loaded so far. The first call starts
					// at the newest commit, and later calls append older commits.
					var startingAfterId = History.Count > 0
						? History.Last().Id
						: null;

					var path = Context switch
					{
						ContextType.Database => _connection.RelPath_DatabaseLevel,
						_                    => _connection.GetPathToDepth_Relative(_dbObject, CommitContext_Type.Item),
					};

					if (_connection.Type == VCS_Type.Git)
					{
						// The repository is opened lazily on first use and then reused by every
						// later load, until Dispose.
						_repoGit ??= await LibGit2SharpRepo.Open(_connection, _progress,
						CancellationToken,
						_parentWindow,
						false);

						var loaded = 0;

						// read in the background, not to block the GUI while it's loading
						await Task.Run(delegate
						{
							foreach (var (id, dateOffset, author, message, _) in _repoGit.GetHistory(path, count, startingAfterId))
							{
								CancellationToken.ThrowIfCancellationRequested();
								History.Add(new LogEntry(id, dateOffset.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), author, message));
								loaded++;
							}
						});

						// If fewer commits than requested came back, the history has run out. For
						// example, count 100 with 37 loaded sets this to true. Exactly 100 loaded
						// leaves it false even if none remain, and the next page then comes back
						// empty.
						IsEverythingLoaded = loaded < count; // if we stopped reading after only `count` commits, there's more to "get"
						IsEmpty = History.Count == 0;

						return Envelope.Success();
					}
					else if (_connection.Type == VCS_Type.Subversion)
					{
						// A Subversion client is created once and shared by the history, file and
						// script reads.
						_repoSvn ??= new Subversion(_connection, _connection.DatabaseContext);

						long? startingAfterIdLong = null;
						if (startingAfterId is not null)
						{
							// The last loaded id must parse as a Subversion revision number,
							// because paging continues after that number.
							if (!long.TryParse(startingAfterId, out var startAfterRev))
								throw new InvalidCastException("Selected revision id is not numeric");
							
							startingAfterIdLong = startAfterRev;
						}

						var loaded = 0;

						// read in the background, not to block the GUI while it's loading
						await Task.Run(delegate
						{
							foreach (var (author, rev, message, time) in _repoSvn.GetHistory(path, CancellationToken, count, startingAfterIdLong))
							{
								CancellationToken.ThrowIfCancellationRequested();
								History.Add(new LogEntry(rev.ToString(), time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), author, message));
								loaded++;
							}
						});

						IsEverythingLoaded = loaded < count; // if we stopped reading after only `count` commits, there's more to "get"
						IsEmpty = History.Count == 0;

						return Envelope.Success();
					}
					else
						throw new NotImplementedException("Repo type not yet supported here");

				}
				finally
				{
					History.RaiseListChangedEvents = true;
					History.ResetBindings();
					IsLoadingHistory = false;
					_loadHistoryLock.Release();
				}
			}
			finally
			{}
		}
		/// <summary>
		/// Performs repo operations asynchronously after <see cref="SelectedRevision"></see> is set
		/// </summary>
		public async Task<Envelope> LoadFiles()
		{
			// The revision is captured before waiting on the lock, so a queued call loads the
			// files of the revision that was selected when it was started.
			var log = SelectedRevision;
			using var perf = new Performance(nameof(LoadFiles));
			try
			{
				// Unlike LoadHistory, this call waits for the lock. Each revision change queues a
				// full reload of the file list, and the last one to run wins.
				await _loadFilesLock.WaitAsync(CancellationToken);

				try
				{
					using var throbber = _steadyProgress.GetConstantThrobber(new(CommitProgressForm.MessageType.Reading, "Loading files in revision... {0}"));
					CancellationToken.ThrowIfCancellationRequested();
	
					IsLoadingFiles = true;
					Files.RaiseListChangedEvents = false;
					Files.Clear();
					// The selection is reset before the null-revision early return. With no
					// revision, the list is simply left empty.
					SelectedFileIndex = null;
					if (log is null)
						return Envelope.Success();

					if (_connection.Type == VCS_Type.Git)
					{
						_repoGit ??= await LibGit2SharpRepo.Open(_connection, _progress,
						CancellationToken,
						_parentWindow,
						false);

						await Task.Run(() =>
						{
							foreach (var (filePath, operation) in _repoGit.GetHistoryFiles(log.Id))
							{
								Files.Add(
									new FileEntry(
										operation switch
										{
											"Added"    => CommitOperation_Type.Add,
											"Modified" => CommitOperation_Type.Modify,
											"Deleted"  => CommitOperation_Type.Delete,
											_          => (CommitOperation_Type)999,
										},
										repoRelativePath: filePath,
										displayPath: RemovePrefix(filePath, _connection.RelPath_DatabaseLevel.Replace(@"\", "/"))
									)
								);
							}
						});

						ProcessFilesList(Files);
					}
					else if (_connection.Type == VCS_Type.Subversion)
					{
						// Subversion revisions are numbers. A non-numeric id throws here instead
						// of querying the repository.
						if (!long.TryParse(log.Id, out var rev))
							throw new InvalidCastException("Selected revision id is not numeric");

						// Subversion reports paths starting from the repository root. The prefix
						// is "/" plus the last segment of the repository URI, followed by the
						// database-level path with forward slashes.
						var svnPathPrefix = "/" + _connection.GetVersionControlUri().Segments.Last() + _connection.RelPath_DatabaseLevel.Replace("\\", "/");

						_repoSvn ??= new Subversion(_connection, _connection.DatabaseContext);

						await Task.Run(() =>
						{
							foreach (var (file, operation) in _repoSvn.GetHistoryFiles(rev, CancellationToken))
							{
								Files.Add(
									new FileEntry(
										operation switch
										{
											"Add"    => CommitOperation_Type.Add,
											"Modify" => CommitOperation_Type.Modify,
											"Delete" => CommitOperation_Type.Delete,
											_        => (CommitOperation_Type)999,
										},
										repoRelativePath: file,
										displayPath: RemovePrefix(file, svnPathPrefix)
									)
								);
							}
						});

						ProcessFilesList(Files);
					}
					else
						throw new NotImplementedException("Repo type not yet supported here");

					return Envelope.Success();
				}
				finally
				{
					// This runs in finally, so the reordering and binding reset happen even when
					// loading throws part-way.
					if (Context == ContextType.Item)
					{
						// The item's own files are moved to the top of the list
						foreach (var f in Files.Where(x => x.IsPrimary()).OrderByDescending(x => x.Operation).ToList())
						{
							Files.Remove(f);
							Files.Insert(0, f);
						}
					}

					Files.RaiseListChangedEvents = true;
					Files.ResetBindings();
					IsLoadingFiles = false;

					_loadFilesLock.Release();
				}
			}
			finally
			{}

			// On an item-level history, files that aren't the item's own script are marked as non-primary
			void ProcessFilesList(BindingList<FileEntry> list)
			{
				if (Context == ContextType.Item && _dbObject is not null)
				{
					// The item path is made relative to the database level with forward slashes,
					// so it can be matched against the display paths built above.
					var itemPath = RemovePrefix(_connection.GetPathToDepth_Relative(_dbObject, CommitContext_Type.Item), _connection.RelPath_DatabaseLevel).Replace('\\', '/');
					foreach (var entry in list)
					{
						// Matching is on the end of the display path. Any file whose path does not
						// end with the item's relative path is greyed out as non-primary.
						if (!entry.Path.EndsWith(itemPath))
							entry.MarkNonPrimary();
					}
				}
			}
		}

		public void Dispose()
		{
			_repoGit?.Dispose();
			_repoSvn?.Dispose();
		}

		internal async Task<Envelope> Diff(FileEntry file, string revision, string? previousRevision)
		{
			using var perf = new Performance(nameof(Diff));
			try
			{
				using var throbber = _steadyProgress.GetConstantThrobber(new(CommitProgressForm.MessageType.Reading, "Loading file contents... {0}"));
				CancellationToken.ThrowIfCancellationRequested();

				IsLoadingFiles = true;
				var script = await GetScriptAtRevision(file, revision);

				var selected = script;
				var before = previousRevision is not null
					? await GetScriptAtRevision(file, previousRevision)
					: null;

				// When there is no previous revision, the left side is null and is labelled
				// "none".
				await DiffViewer.DiffAsync(before, selected, _parentWindow, _progress, previousRevision ?? "none", revision);
				return Envelope.Success();
			}
			finally
			{
				IsLoadingFiles = false;
			}
		}

		/// <remarks>
		/// Should be called only after <see cref="LoadHistory"/>
		/// </remarks>
		internal async Task<string?> GetScriptAtRevision(FileEntry file, string revision)
		{
			var cacheKey = (revision, file.Path);

			// A file's content at a given revision does not change, so a cached entry is returned
			// without touching the repository.
			if (_scriptCache.TryGetValue(cacheKey, out var cached))
				return cached;

			if (_connection.Type == VCS_Type.Git)
			{
				// LibGit2
				_repoGit ??= await LibGit2SharpRepo.Open(_connection, _progress,
				CancellationToken,
				_parentWindow,
				false);

				var script = await Task.Run(() => _repoGit.GetScriptAtRevision(revision, file.repoRelativePath));

				// AddOrUpdate overwrites any existing entry, so two concurrent fetches of the same
				// key both succeed with the same content.
				_scriptCache.AddOrUpdate(cacheKey, _ => script, (_, _) => script);
				return script;
			}
			else if (_connection.Type == VCS_Type.Subversion)
			{
				if (!long.TryParse(revision, out var rev))
					throw new InvalidCastException("Selected revision id is not numeric");

				_repoSvn ??= new Subversion(_connection, _connection.DatabaseContext);

				var script = await Task.Run(() => _repoSvn.GetScriptAtRevision(rev, file.repoRelativePath, CancellationToken));

				_scriptCache.AddOrUpdate(cacheKey, _ => script, (_, _) => script);
				return script;
			}
			else
				throw new NotImplementedException("Repo type not yet supported here");
		}

		public record LogEntry(string Id, string Date, string? Author, string Message);
		public record FileEntry
		{
			public CommitOperation_Type Operation { get; init; }
			public string Path { get; init; }
			public string repoRelativePath;

			public FileEntry(CommitOperation_Type operation, string repoRelativePath, string displayPath)
			{
				Operation = operation;
				this.repoRelativePath = repoRelativePath;
				Path = displayPath;
			}

			public Color GetColor() =>
				_isNonPrimary
					? Color.Gray.ApplyTheme()
					: Operation switch
					{
						CommitOperation_Type.Add    => Color.Purple.ApplyTheme(),
						CommitOperation_Type.Modify => Color.Blue.ApplyTheme(),
						CommitOperation_Type.Delete => Color.Red.ApplyTheme(),
						_                           => Color.Black.ApplyTheme(),
					};


			private bool _isNonPrimary = false;
			public void MarkNonPrimary()
			{ _isNonPrimary = true; }
			/// <summary>
			/// Every entry starts out primary and can only be marked non-primary, never back.
			/// </summary>
			public bool IsPrimary() => _isNonPrimary == false;
		}

		public enum ContextType
		{
			Database,
			Item,
		}

		/// <summary>
		/// The text is removed only when it starts with the prefix. Otherwise it is returned
		/// unchanged, so an unexpected path still shows in full.
		/// </summary>
		internal static string RemovePrefix(string haystack, string needle) => haystack.StartsWith(needle) ? haystack.Remove(0, needle.Length) : haystack;
	}
}
