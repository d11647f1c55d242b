using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using WelraVex.Database;
using WelraVex.Extensions;
using Framework;
using WelraVex.Telemetry;
using WelraVex.Utils;
using static WelraVex.VCS.VersionControlSystem;
using static System.Char;

namespace WelraVex.VCS
{
  [SuppressMessage("ReSharper", "InconsistentNaming")]
  [Obfuscation(Exclude = false, Feature = "-rename")]
  public class ConnectionInfo
  {
    
    public class CustomCommand : PropertyChangedBase
    {
      private string _name;
      public string Name
      {
        get { return _name; }
        set { SetField(ref _name, value); }
      }

      private string _command;
      public string Command
      {
        get { return _command; }
        set { SetField(ref _command, value); }
      }

      private bool _autoClose;
      public bool AutoClose
      {
        get { return _autoClose; }
        set { SetField(ref _autoClose, value); }
      }

      private bool _commitOutput;
      public bool CommitOutput
      {
        get { return _commitOutput; }
        set { SetField(ref _commitOutput, value); }
      }

      // For serialization/GUI convenience...
      private CustomCommand()
      {
      }

      public CustomCommand(string name, string command, bool autoClose, bool commitOutput = false)
      {
        Name = name;
        Command = command;
        AutoClose = autoClose;
        CommitOutput = commitOutput;
      }

      /// <summary>
      /// The &amp; only marks the menu access key, so it is removed for display.
      /// </summary>
      public string DisplayName => Name.Replace("&", "");
      public override string ToString()
      {
        return Name.Replace("&", "") + ": " + Command;
      }
    }

    /// <summary>
    /// %filepath and %dbpath are placeholders for the object's file and the database folder. In svn
    /// status output, the letters O, K, T and B mark a lock held elsewhere, held here, stolen and
    /// broken. "My" locks are the K lines, and the last word on a line is the path.
    /// </summary>
    internal static readonly List<CustomCommand> CustomCommandPresets = new List<CustomCommand>
    {
      new CustomCommand("SVN &Lock", @"svn lock ""%filepath""", false),
      new CustomCommand("SVN &Unlock", @"svn unlock ""%filepath""", false),
      new CustomCommand("SVN L&ist All Locks", @"svn status ""%dbpath"" --show-updates | findstr /C:"" O "" /C:"" K "" /C:"" T "" /C:"" B """, false),
      new CustomCommand("SVN List &My Locks", @"svn status ""%dbpath"" --show-updates | findstr /C:"" K """, false),
      new CustomCommand("SVN &Release My Locks", @"powershell -command ""(svn status \""%dbpath\"" -u --quiet) | foreach{if($_ -match ' K '){ svn unlock $_.Split()[-1]}}""", true),
      new CustomCommand("SVN &Commit My Locks", @"powershell -command ""(svn status \""%dbpath\"" -u --quiet) | foreach{if($_ -match ' K '){ $_.Split()[-1]}}""", true, true),
    };


    public const string DefaultRootDirectory = "WelraVex";

    public enum Protocol_Type
    {
      HTTPS,
      SSH,
      Local,
      Unknown
    }

    [XmlIgnore]
    internal DatabaseContext DatabaseContext { get; private set; }

    public string Server { get; set; }
    public string Database { get; set; }
    public string VersionControlUrl { get; set; }
    public string Branch { get; set; }
    public VCS_Type Type { get; set; }
    public string ExecuteAfterCommit { get; set; }
    public string RootDirectory { get; set; } = DefaultRootDirectory;
    public bool IncludeServerNameInPath { get; set; } = true;
    /// <summary>
    /// This matches the property default so a fresh connection does not trigger the change warning.
    /// </summary>
    private bool _includeServerNameInPath_ValueOnLoad = true;
    public bool IncludeDatabaseNameInPath { get; set; } = true;
    public Protocol_Type Protocol { get; set; }
    /// <summary>
    /// Include database snippet header in script outputs
    /// </summary>
    public bool IncludeScriptHeader { get; set; } = true;
    public bool AutoCloseCommandWindow { get; set; } = true;
    public List<CustomCommand> CustomCommands { get; set; } = new List<CustomCommand>();
    public bool PutSchemaInFileName { get; set; }
    public string UniqueId
    {
      // Connections saved before UniqueId existed fall back to the old Base64 name, so they still
      // match their existing files.
      get { return _uniqueId ?? FileSafeName_ForUniqueIdBackwardsCompatibility(); }
      set { _uniqueId = value; }
    }
    /// <summary>
    /// Set on every Save and used to pick the newest of several matching connections.
    /// </summary>
    public DateTime SaveDate { get; set; }
    /// <summary>
    /// Incremented when a checkout folder cannot be deleted, so a fresh folder is used instead.
    /// </summary>
    public int CheckoutPathSuffix { get; set; }

    private string GetConnectionFileName()
    {
      return Path.Combine(Common.ConnectionsDir, Common.Base64Encode(Server + Database));
    }

    private string _uniqueId;

    /// <summary>
    /// Marking obsolete since it's not especially designed to be used for actually determining the connection dir file name
    /// but I do need to keep support for matching the old way to prevent existing connections from getting double-entered or being unable to delete
    /// </summary>
    [Obsolete("Remove when no longer necessary")]
    private string FileSafeName_ForUniqueIdBackwardsCompatibility()
    {
      Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.BackCompatFileSafeName);
      return Common.Base64Encode(Server + Database);
    }

    public string RelPath_DatabaseLevel
    {
      // An excluded server or database name adds an empty component, which Path.Combine skips. For
      // example, the path is "WelraVex/MyDb" when the server name is left out.
      get { return Path.Combine(RootDirectory, IncludeServerNameInPath ? Common.EscapeServerName(Server) : string.Empty, IncludeDatabaseNameInPath ? Common.EscapeNonServerName(Database) : string.Empty); }
    }

    public Author Author { get; set; }

    /// <summary>
    /// The last commit made through this connection in this session (not saved), and its page on
    /// the hosting site when the host is one whose address for a commit is known.
    /// </summary>
    [XmlIgnore]
    public string CommitId { get; set; }
    [XmlIgnore]
    public string CommitUrl => CommitId == null || !Uri.TryCreate(VersionControlUrl, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http") ? null
      : new[] { "github.com", "gitlab.com", "dev.azure.com", "bitbucket.org" }.FirstOrDefault(h => uri.Host.EndsWith(h, StringComparison.OrdinalIgnoreCase)) is { } host
        ? $"{uri.GetLeftPart(UriPartial.Path).TrimEnd('/').RegexReplace(@"\.git$", "").Replace(uri.UserInfo + "@", "")}/{(host == "bitbucket.org" ? "commits" : "commit")}/{CommitId}" : null;
    
    public bool PathCombineFunctions { get; set; }
    public bool PathTypesFolder { get; set; }
    /// <summary>
    /// Should the types folder contain both the DataTypes folder and TableTypes folder (existing settings)
    /// Or should TableTypes go in the DataTypes folder.
    /// DataTypes folder will always contain DataTypes.
    /// </summary>
    public bool PathTypesBothInDataTypeFolder { get; set; }
    /// <summary>
    /// Should the folder name use a plural "Functions" instead of the object type name "Function" itself
    /// If woven into paths further down this will have the same affect, e.g. "Functions/Database-level Triggers" instead of "Function/Database-level Trigger"
    /// </summary>
    public bool PathPluralizeFolderName { get; set; }
    /// <summary>
    /// Check Object Type in Object Explorer -> File Properties -> gives "Stored Procedure" while SSMS gives "Extended Stored Procedure"
    /// </summary>
    public bool PathVariantFolderNameForProcedures { get; set; }
    /// <summary>
    /// Same as above but called "Assembly" in object properties while SSMS tends towards "CLR Assembly"
    /// </summary>
    public bool PathVariantFolderNameForAssemblies { get; set; }
    /// <summary>
    /// Same as above but in object properties "Database Trigger" while SSMS tends towards "DDL Trigger"
    /// </summary>
    public bool PathVariantFolderNameForDdlTriggers { get; set; }

    [Obsolete("Parameterless constructor for serialization only")]
    public ConnectionInfo(){}

    internal ConnectionInfo(string url, VCS_Type type, Protocol_Type protocol)
    {
      VersionControlUrl = url;
      Type = type;
      Protocol = protocol;
      // The id is the URL hash followed by one random hex digit from 0 to f, so two calls with the
      // same URL can still get different ids.
      UniqueId = VersionControlUrl.GetHashCode().ToString("x") + new Random().Next(16).ToString("x");
    }
    internal ConnectionInfo(DatabaseContext dbCtx, string url, VCS_Type type, Protocol_Type protocol, Func<string,bool> idIsNotUnique)
    {
      Database = dbCtx.DatabaseName;
      Server = dbCtx.BaseComponentName;
      VersionControlUrl = url;
      Type = type;
      Protocol = protocol;
      
      // Up to 100 candidate ids are tried, each being the hash of database plus server with the
      // attempt number appended. If every candidate is taken, the last one tried is kept even
      // though it is not unique.
      for (var i = 0; i < 100; i++)
      {
        UniqueId = (Database + Server).GetHashCode().ToString("x") + i.ToString();
        if (!idIsNotUnique(UniqueId))
          break;
        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnUniqueIdCollision, UniqueId);
      }
    }
    internal void Save(string path = null, bool includeAuthor = true)
    {
      // Both Server and Database are needed because together they form the connection file name.
      if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database))
      {
        throw new InvalidOperationException("Cannot save a connection not attached to a server or database");
      }
      // Stores the last successful author for this URL on this connection before it is written
      // out.
      if (includeAuthor) GitAuth.SetLastSuccessfulAuthor(VersionControlUrl, this, false);

      SaveDate = DateTime.Now;
      // GetConnectionFileName already returns a rooted path, so Path.Combine returns it unchanged
      // and the file ends up directly in ConnectionsDir.
      if (path == null)
        path = Path.Combine(Common.ConnectionsDir, GetConnectionFileName());
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      new Settings<ConnectionInfo>().Save(this, path);

      // Only connections read from disk record their load-time value. A new connection starts at
      // true on both sides, so it only warns if the flag was switched off before saving.
      if (_includeServerNameInPath_ValueOnLoad != IncludeServerNameInPath)
      {
        ExceptionHandler.Warn(new Exception($"When saving, detected that Server Name In Path value changed from {_includeServerNameInPath_ValueOnLoad} to {IncludeServerNameInPath}"), "Save");
      }
    }
    internal void Delete()
    {
      if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database))
      {
        throw new InvalidOperationException("Cannot delete connection not attached to a server or database");
      }
      // After the checkout: a checkout that cannot be removed saves this file once more.
      DeleteCheckoutDirectory();
      File.Delete(GetConnectionFileName());
      // Reloading from disk drops the deleted connection from the in-memory list.
      LoadConnectionsFromFile();
    }
    internal void DeleteCheckoutDirectory(string overrideSuffix = null)
    {
      var checkoutPath = GetCheckoutPath(overrideSuffix);
      if (Directory.Exists(checkoutPath)) 
      {
        DirectoryHelper.DeleteDirectory(checkoutPath);
        if (Directory.Exists(checkoutPath))
        {
          DirectoryHelper.DeleteDirectory2(checkoutPath);
        }
        // If both delete attempts fail, bumping the suffix points GetCheckoutPath at a fresh
        // folder. Save persists the new suffix so the stuck folder is not reused after a restart.
        if (Directory.Exists(checkoutPath))
        {          
          // failed to delete both, so recover by incrementing folder suffix
          Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, "g dir del fail");
          CheckoutPathSuffix++;
          Save();
        }
      }
    }
    internal string GetObjectTypeOutputFolderName(ObjectContextMenuGroup type)
    {
      // Only leaf object types map to folders. Any enum value whose name ends in "Folder" is
      // rejected.
      if (type == ObjectContextMenuGroup.Folder || type.ToString().EndsWith("Folder"))
      {
        throw new InvalidOperationException("Cannot get folder name for a folder type, use leaf type");
      }
      // Jobs always go to "Jobs", whatever the other folder settings are.
      if (type == ObjectContextMenuGroup.Job)
        return "Jobs";

      if (PathTypesFolder)
      {
        if (type == ObjectContextMenuGroup.TableType || type == ObjectContextMenuGroup.DataType)
        {
          // With pluralizing on, a table type gives "Types/User-defined Table Types", or
          // "Types/User-defined Data Types" when both kinds share the data type folder.
          return Path.Combine(
            "Type" + (PathPluralizeFolderName ? "s" : ""),
            "User-defined " + ((PathTypesBothInDataTypeFolder || type == ObjectContextMenuGroup.DataType) ? "Data" : "Table") + " Type" + (PathPluralizeFolderName ? "s" : ""));
        }
      }

      var t = type.ToString();
      // Without the types folder, a table type that shares the data type folder is named
      // "DataType".
      if (type == ObjectContextMenuGroup.TableType && PathTypesBothInDataTypeFolder)
        t = ObjectContextMenuGroup.DataType.ToString();
      if (PathCombineFunctions)
      {
        if (type == ObjectContextMenuGroup.ScalarFunction || type == ObjectContextMenuGroup.TableFunction || type == ObjectContextMenuGroup.AggregateFunction)
        {
          t = "Function";
        }
      }
      
      if (type == ObjectContextMenuGroup.StoredProcedure && PathVariantFolderNameForProcedures)
        t = "Stored Procedure";
      if (type == ObjectContextMenuGroup.Assembly && PathVariantFolderNameForAssemblies)
        t = "Assembly";
      if (type == ObjectContextMenuGroup.DDLTrigger && PathVariantFolderNameForDdlTriggers)
        t = "Database Trigger";

      // Simple pluralization: "Assembly" becomes "Assemblies", "DataType" becomes "DataTypes" and
      // "Function" becomes "Functions".
      if (PathPluralizeFolderName)
      {
        if (t.EndsWith("y"))
        {
          t = t.Substring(0, t.Length - 1) + "ies";
        }
        else
        {
          t += "s";
        }
      }
      return t;
    }
    internal Uri GetVersionControlUri()
    {
      return new Uri(VersionControlUrl);
    }
    internal string GetCheckoutPath(string overrideSuffix = null)
    {
      // The folder name is the VCS short name, then the UniqueId, then the suffix, which defaults
      // to CheckoutPathSuffix (0 unless a delete failed). The suffix lets a new folder be used
      // when an old one cannot be removed.
      return Path.Combine(
        Common.TempDir, 
        Type.ToShortNameString() + UniqueId + (overrideSuffix ?? CheckoutPathSuffix.ToString()));
    }

    #region Static connections store

    private static List<ConnectionInfo> _connections = new List<ConnectionInfo>();

    internal static ConnectionInfo Load(DatabaseContext dbCtx)
    {
      ConnectionInfo FindConnection(DatabaseContext e) =>
        _connections?.OrderByDescending(x => x.SaveDate).FirstOrDefault(x => 
            string.Equals(x.Server, e.BaseComponentName, StringComparison.InvariantCultureIgnoreCase) && 
            string.Equals(x.Database, e.DatabaseName, StringComparison.InvariantCultureIgnoreCase));

      var result = FindConnection(dbCtx);

      // On a miss, connections are reloaded from disk once, in case another instance saved a
      // connection after this list was loaded.
      if (result == null)
      {
        var pre = _connections?.Count;
        LoadConnectionsFromFile();
        result = FindConnection(dbCtx);
        if (result != null)
          ExceptionHandler.Warn(new Exception("Null connection found after reload"), "conninfo-load-double-take", $"{pre ?? -1}=>{_connections?.Count ?? -1}");
      }

      // The context is not serialized, so it is reattached to the found connection on every load.
      if (result != null) result.DatabaseContext = dbCtx;

      return result;
    }

    public static void Init()
    {
      LoadConnectionsFromFile();
    }

    private static void LoadConnectionsFromFile()
    {
      _connections = new List<ConnectionInfo>();
      if (!Directory.Exists(Common.ConnectionsDir)) return;
      var settings = new Settings<ConnectionInfo>();
      foreach (var file in Directory.EnumerateFiles(Common.ConnectionsDir))
      {
        try
        {
          // Only files without an extension are read, since connection files are named by the
          // Base64 of server plus database with no extension. Any other file in the folder is
          // ignored.
          if (!Path.HasExtension(file))
          {
            var conn = settings.Load(file);
            if (conn != null)
            {
              // Captures the flag as read from disk so Save can warn if it has changed since
              // loading.
              conn._includeServerNameInPath_ValueOnLoad = conn.IncludeServerNameInPath;
              _connections.Add(conn);
            }
          }
        }
        catch (Exception ex)
        {
          try
          {
            // The file name may not decode as Base64. The resulting FormatException is only
            // logged, and the original load error is logged either way.
            Common.ShowWarningMessageBox("Error loading settings for " + Common.Base64Decode(file) + Environment.NewLine + ex.Message);
          }
          catch (FormatException ex2)
          {
            ExceptionHandler.Log(ex2,  nameof(ConnectionInfo) + "." + nameof(LoadConnectionsFromFile) + "Ex");
          }
          ExceptionHandler.Log(ex, nameof(ConnectionInfo) + "." + nameof(LoadConnectionsFromFile));
        }
      }
    }
    // Don't confuse with 'new ConnectionInfo()', that method is just for deserialization
    internal static ConnectionInfo Add(
        DatabaseContext dbCtx, string url, VCS_Type type, Protocol_Type protocol, 
        string executeAfterSave = null, 
        bool autoCloseCommandWindow = true,
        string rootDirectory = null,
        bool? includeServerNameInPath = null,
        bool? includeDatabaseNameInPath = null,
        bool? putSchemaInFileName = null,
        List<CustomCommand> customCommands = null)
    {
      if (type == VCS_Type.Unknown)
        throw new ArgumentException("Unknown VCS type");
      if (protocol == Protocol_Type.Unknown)
        throw new ArgumentException("Unknown protocol");

      var connectionInfo = Load(dbCtx.ThrowIfNull(nameof(dbCtx)));
      if (connectionInfo == null)
      {
        // The uniqueness check covers only connections currently held in memory.
        connectionInfo = new ConnectionInfo(dbCtx, url.ThrowIfNull(nameof(url)), type, protocol, id => _connections.Any(x => x.UniqueId == id));
        _connections.Add(connectionInfo);
      }
      else
      {
        // Changing the repository URL clears the branch, since the old branch name belongs to the
        // previous repository.
        if (!connectionInfo.VersionControlUrl.Equals(url)) connectionInfo.Branch = null;
        connectionInfo.VersionControlUrl = url;
        connectionInfo.Type = type;
        connectionInfo.Protocol = protocol;
      }
      connectionInfo.ExecuteAfterCommit = executeAfterSave;
      connectionInfo.AutoCloseCommandWindow = autoCloseCommandWindow;
      if (rootDirectory != null)
        connectionInfo.RootDirectory = rootDirectory;
      if (includeServerNameInPath.HasValue)
        connectionInfo.IncludeServerNameInPath = includeServerNameInPath.Value;
      if (includeDatabaseNameInPath.HasValue)
        connectionInfo.IncludeDatabaseNameInPath = includeDatabaseNameInPath.Value;
      if (putSchemaInFileName.HasValue)
        connectionInfo.PutSchemaInFileName = putSchemaInFileName.Value;
      if (customCommands != null)
        connectionInfo.CustomCommands = customCommands;

      connectionInfo.Save();
      return connectionInfo;
    }

    internal static List<string> GetUrls()
    {
      LoadConnectionsFromFile();
      // Sorting before Distinct keeps the URLs in most-recently-saved order.
      return _connections.OrderByDescending(x => x.SaveDate).Select(x => x.VersionControlUrl).Distinct().ToList();
    }

    /// <summary>
    /// Gets a directory path relative to a working copy.
    /// </summary>
    internal string GetPathToDepth_WorkingDirectory(DBObject datum, CommitContext_Type context, string workingDirectoryPath)
    {
      if (datum == null) return null;
      return Path.Combine(workingDirectoryPath, GetPathToDepth_Relative(datum, context));
    }

    /// <summary>
    /// Gets an absolute path in the VCS.
    /// </summary>
    internal Uri GetPathToDepth_VCSPath(DBObject datum, CommitContext_Type context)
    {
      // The trailing slash makes the relative path append beneath the last URL segment rather than
      // replacing it.
      return GetVersionControlUri().EnsureTrailingSlash().AppendSubfolderSafely(GetPathToDepth_Relative(datum, context));
    }

    /// <summary>
    /// Gets a relative path
    /// </summary>
    internal string GetPathToDepth_Relative(DBObject datum, CommitContext_Type context)
    {
      return Path.Combine(GetDataPathComponents(datum, context).ToArray());
    }

    /// <summary>
    /// Gets a relative path URI.
    /// </summary>
    internal Uri GetPathToDepth_RelativeUri(DBObject datum, CommitContext_Type context)
    {
      // this is the way to do it because if we keep the URI as-is with the file URI format
      // then it'll be a string with file:// at the beginning, and that's no fun to deal with
      return GetVersionControlUri().EnsureTrailingSlash().MakeRelativeUri(GetPathToDepth_VCSPath(datum, context));
    }

    private IEnumerable<string> GetDataPathComponents(DBObject datum, CommitContext_Type context)
    {
      // These checks rely on the enum order Database < Type < Item, so each deeper context
      // adds the components of the shallower ones.
      if (context >= CommitContext_Type.Database)
      {
        yield return RelPath_DatabaseLevel;
      }
      if (context >= CommitContext_Type.Type)
      {
        // The schema becomes its own folder only when it is not being put in the file name.
        if (!PutSchemaInFileName && datum.HasSchema)
        {
          yield return datum.Schema == null ? null : Common.EscapeNonServerName(datum.Schema);
        }
        yield return GetObjectTypeOutputFolderName(datum.DataObjectType);
      }
      if (context >= CommitContext_Type.Item)
      {
        // With schema in the file name, the file is named like "dbo.MyProc.sql" and no schema
        // folder is added. An object with an empty schema falls back to just "MyProc.sql".
        if (PutSchemaInFileName && datum.HasSchema && !string.IsNullOrEmpty(datum.Schema == null ? null : Common.EscapeNonServerName(datum.Schema)))
        {
          yield return Common.EscapeNonServerName(datum.Schema) + "." + Common.EscapeNonServerName(datum.Name) + ".sql";
        }
        else
        {
          yield return Common.EscapeNonServerName(datum.Name) + ".sql";
        }
      }
    }

    #endregion
  }
}
