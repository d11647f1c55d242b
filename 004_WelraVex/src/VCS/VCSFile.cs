/*
 * Links one database object to its script file under a working directory. The object comes either
 * from the database or is rebuilt from a repository path. Paths, the in-repo check and the
 * repository script are computed lazily through ConnectionInfo and cached. LoadAllRepoScriptsAsync
 * can preload scripts for many files in parallel before ScriptInRepoDiffersFrom compares each
 * against a database script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;
using Nito.AsyncEx;
using WelraVex.Database;
using WelraVex.Extensions;

namespace WelraVex.VCS
{
	// lightweight class for commit dialogs and for VersionControlSystem.CommitAsync to work with
	class VCSFile
	{
		private readonly ConnectionInfo _connectionInfo;

		public Uri _relativeUri;
		private bool? _isInRepo;

		public DBObject Data;

		public Uri VCSPath => _connectionInfo.GetPathToDepth_VCSPath( Data, VersionControlSystem.CommitContext_Type.Item );
		public string RelPath => _connectionInfo.GetPathToDepth_Relative( Data, VersionControlSystem.CommitContext_Type.Item );
		/// <summary>
		/// Only RelativeURI is cached; VCSPath and RelPath are recomputed on each access.
		/// </summary>
		public Uri RelativeURI => _relativeUri ??= _connectionInfo.GetPathToDepth_RelativeUri( Data, VersionControlSystem.CommitContext_Type.Item );

		private string _tempFilePath;
		private readonly string _workingDirectory;

		/// <summary>
		/// The disk check runs once and is cached, so a file created or deleted later is not
		/// noticed.
		/// </summary>
		public bool IsInRepo => _isInRepo ??= File.Exists( TempFilePath );

		/// <summary>
		/// Setting the flag beforehand skips the File.Exists call entirely.
		/// </summary>
		public void PerformanceOverride_IsInRepo( bool isInRepo )
		{
			_isInRepo = isInRepo;
		}

		public bool IsInDB { get; init; }

		public string TempFilePath => _tempFilePath ??= _connectionInfo.GetPathToDepth_WorkingDirectory( Data, VersionControlSystem.CommitContext_Type.Item, _workingDirectory );

		public VCSFile( ConnectionInfo connectionInfo, DBObject data, string workingDirectory )
		{
			_workingDirectory = workingDirectory ?? throw new ArgumentNullException( nameof( workingDirectory ) );
			_connectionInfo = connectionInfo ?? throw new ArgumentNullException( nameof( connectionInfo ) );
			Data = data ?? throw new ArgumentNullException( nameof( data ) );
			IsInDB = true;
		}

		/// <summary>
		/// The chained constructor sets IsInDB to true first, and this body then overrides it to
		/// false.
		/// </summary>
		public VCSFile( ConnectionInfo connectionInfo, Uri path, string workingDirectory )
			: this( connectionInfo, GetDBObjectFromPathComponents( path, connectionInfo, workingDirectory ), workingDirectory )
		{
			IsInDB = false;
		}

		private string _repoScript;
		private bool _repoScriptLoaded;

		public string GetRepoScript()
		{
			// When IsInRepo is false the flag is never set, so later calls return the null result
			// without touching the disk again.
			if ( _repoScriptLoaded ) return _repoScript;

			if ( IsInRepo )
			{
				try
				{
					_repoScript = FileExtensions.ReadAllText( TempFilePath );
				}
				catch ( Exception e ) when ( e is System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException )
				{
					_repoScript = null;
				}

				_repoScriptLoaded = true;
			}

			return _repoScript;
		}

		public Task<string> GetRepoScriptAsync()
		{
			return Task.Run( () => GetRepoScript() );
		}

		public static async Task LoadAllRepoScriptsAsync( List<VCSFile> files, CancellationToken cancellationToken )
		{
			var factory = new TaskFactory( cancellationToken );
			// Each read runs as its own task on the factory; the final check makes cancellation
			// surface even if every read already finished.
			await Task.WhenAll( files.Select( file => factory.Run( () => file.GetRepoScript() ) ) ).AbortOnCancellation( cancellationToken );
			cancellationToken.ThrowIfCancellationRequested();
		}

		private static DBObject GetDBObjectFromPathComponents( Uri path, ConnectionInfo connectionInfo, string workingDirectory )
		{
			// The base URI has no trailing separator, so the relative result keeps the root
			// folder. For example, C:\w with root repo and path C:\w\repo\a\b.sql gives
			// repo/a/b.sql, which the next check relies on.
			if ( path.IsAbsoluteUri ) path = new Uri( Uri.UnescapeDataString( new Uri( Path.Combine( workingDirectory, connectionInfo.RootDirectory ) ).MakeRelativeUri( path ).ToString() ), UriKind.Relative );

			var relPath = path.ToString();

			if ( relPath.Split( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar )[0] != connectionInfo.RootDirectory ) throw new InvalidOperationException( "Failed to convert VCSFile path to relative path: " + relPath );

			var relBasePath = connectionInfo.RelPath_DatabaseLevel;

			// URI-derived paths use forward slashes, so the base path is retried with the
			// alternate separator.
			if ( !relPath.StartsWith( relBasePath ) )
			{
				relBasePath = relBasePath.Replace( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
				if ( !relPath.StartsWith( relBasePath ) ) throw new InvalidOperationException( "Unable to locate server and database name in path \"" + relPath + "\" using base path \"" + relBasePath + "\"" );
			}

			var filename = Path.GetFileName( relPath );
			var objectName = Path.GetFileNameWithoutExtension( relPath );
			var parentName = Directory.GetParent( relPath ).Name;

			// The parent folder name must parse as an object type, or the path is rejected.
			if ( !Enum.TryParse( parentName, out Framework.ObjectContextMenuGroup objectType ) ) throw new InvalidOperationException( "Unable to locate database object type in path: " + relPath );

			var qualifierPath = Path.Combine( parentName, filename );

			if ( !relPath.EndsWith( qualifierPath ) )
			{
				qualifierPath = qualifierPath.Replace( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
				if ( !relPath.EndsWith( qualifierPath ) ) throw new InvalidOperationException( "Unable to locate object type and name in path: " + relPath );
			}

			// Whatever remains between the database-level base path and the type/file qualifier
			// becomes the schema name.
			var schemaName = relPath
				.Replace( relBasePath, "" ) // Remove our "server.database/" base path
				.Replace( qualifierPath, "" ) // Remove our "object/file.sql" qualifier
				.Trim( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ); // Remove any remaining leading/trailing path separators

			return new DBObject( objectType, "", connectionInfo.DatabaseContext, objectName, schemaName );
		}

		internal string GetPathToDepth_Relative( VersionControlSystem.CommitContext_Type context )
		{
			return _connectionInfo.GetPathToDepth_Relative( Data, context );
		}

		public bool ScriptInRepoDiffersFrom( string dbScript )
		{
			var repoScript = GetRepoScript();

			// A missing script on either side always counts as a difference.
			if ( repoScript == null || dbScript == null ) return true;

			// Both scripts are normalised the same way first, so only differences that survive
			// PrepScriptForCompare count.
			return !repoScript.PrepScriptForCompare().Equals( dbScript.PrepScriptForCompare(), StringComparison.InvariantCulture );
		}
	}
}
