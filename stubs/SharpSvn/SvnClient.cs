// Stand-in for SharpSvn.SvnClient and the argument / result types its callers use (SharpSvn ships Windows-native
// binaries only). Each call runs Debian's svn client (checkout, update, list, log, cat, info, lock, unlock);
// RepositoryOperation checks each step against the repository as it is queued and commits all of them as one
// revision with svnmucc.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SharpSvn.Implementation;

namespace SharpSvn
{
    public class SvnClient : SvnClientContext
    {
        public event EventHandler<SvnCancelEventArgs> Cancel;
        public event EventHandler<SvnErrorEventArgs> SvnError;
        public event EventHandler<SvnProgressEventArgs> Progress;

        internal override void OnCancel(SvnCancelEventArgs e) => Cancel?.Invoke(this, e);
        internal override void OnProgress(SvnProgressEventArgs e) => Progress?.Invoke(this, e);
        internal override void OnSvnError(SvnErrorEventArgs e) => SvnError?.Invoke(this, e);

        public bool CheckOut(SvnUriTarget url, string path, SvnCheckOutArgs args)
        {
            var list = new List<string> { "checkout", "--depth", args.Depth.ToString().ToLowerInvariant(), "-r", (args.Revision ?? SvnRevision.Head).ToString() };
            if (args.AllowObstructions) list.Add("--force");
            list.AddRange(new[] { url.ToString(), path });
            return RunWithNotify(list, url.Uri, args);
        }

        public bool Update(string path) => RunWithNotify(new[] { "update", path + "@" }, null, null);

        /// <summary>
        /// Raises Notify for each line the client reports and Progress with the bytes of the reported files once
        /// they are in the working copy (the client writes them after reporting them).
        /// </summary>
        private bool RunWithNotify(IEnumerable<string> list, Uri remote, SvnClientArgs args)
        {
            long bytes = 0;
            var pending = new List<string>();
            Run("svn", list, remote, args, onLine: line =>
            {
                args?.RaiseNotify(new SvnNotifyEventArgs());
                if (line.Length > 5 && line[4] == ' ') pending.Add(line.Substring(5).Trim());
                foreach (var path in pending.Where(p => File.Exists(p) || Directory.Exists(p)).ToList())
                {
                    pending.Remove(path);
                    if (!File.Exists(path)) continue;
                    bytes += new FileInfo(path).Length;
                    // Progress here is the running sum of the sizes of the files that have
                    // appeared on disk, with no TotalProgress; in SharpSvn it is the byte count
                    // the network layer reports.
                    var e = new SvnProgressEventArgs(bytes);
                    OnProgress(e);
                    args?.RaiseProgress(e);
                }
            });
            return true;
        }

        public bool GetList(SvnTarget target, out Collection<SvnListEventArgs> list) => GetList(target, null, out list);

        public bool GetList(SvnTarget target, SvnListArgs args, out Collection<SvnListEventArgs> list)
        {
            var uri = ((SvnUriTarget)target).Uri;
            list = new Collection<SvnListEventArgs>(ListEntries(uri, args?.Depth.ToString().ToLowerInvariant(), args, target.Revision)
                .Select(e => new SvnListEventArgs(e.Name.Split('/').Last(), Join(uri, e.Name))).ToList());
            return true;
        }

        /// <summary>Log newest first, from Start (HEAD when unset) down to End (0 when unset).</summary>
        public bool GetLog(Uri target, SvnLogArgs args, out Collection<SvnLogEventArgs> logItems)
        {
            var list = new List<string> { "log", "--xml", "-r", $"{args.Start ?? SvnRevision.Head}:{args.End ?? new SvnRevision(0)}" };
            if (args.RetrieveChangedPaths) list.Add("-v");
            if (args.Limit > 0) list.Add("--limit=" + args.Limit);
            list.Add(Target(target));
            logItems = new Collection<SvnLogEventArgs>(RunXml(list, target, args).Descendants("logentry").Select(e => new SvnLogEventArgs(
                (string)e.Element("author"), (long)e.Attribute("revision"), (string)e.Element("msg") ?? "", Time(e.Element("date")),
                e.Element("paths") == null ? null : new SvnChangeItemCollection(e.Element("paths").Elements("path").Select(p => new SvnChangeItem(
                    p.Value, Kind((string)p.Attribute("kind")),
                    (SvnChangeAction)"ADMR".IndexOf(((string)p.Attribute("action"))[0])))))).ToList());
            return true;
        }

        /// <summary>Writes the file's content (svn cat) to output.</summary>
        public bool Write(SvnTarget target, Stream output)
        {
            Run("svn", new[] { "cat", target.ToString() }, ((SvnUriTarget)target).Uri, null, output);
            return true;
        }

        public Uri GetRepositoryRoot(Uri uri) => FindRepositoryRoot(uri, null);

        /// <summary>The repository URL of a working copy path; null when the path is not under version control.</summary>
        public Uri GetUriFromWorkingCopy(string path)
        {
            try
            {
                return new Uri(RunXml(new[] { "info", "--xml", "--depth", "empty", path + "@" }, null, null).Descendants("url").First().Value);
            }
            catch (SvnException e) when ((int)e.SvnErrorCode == 155007 || (int)e.SvnErrorCode == 155010)
            {
                return null;
            }
        }

        public bool RemoteLock(Uri target, SvnLockArgs args)
        {
            var message = Path.GetTempFileName();
            try
            {
                File.WriteAllText(message, args.Comment ?? "");
                var list = new List<string> { "lock", "-F", message, Target(target) };
                if (args.StealLock) list.Add("--force");
                Run("svn", list, target, args);
                return true;
            }
            finally { File.Delete(message); }
        }

        public bool RemoteUnlock(Uri target) => RemoteUnlock(new[] { target });

        public bool RemoteUnlock(ICollection<Uri> targets)
        {
            if (targets.Count > 0) Run("svn", new[] { "unlock" }.Concat(targets.Select(t => Target(t))), targets.First(), null);
            return true;
        }

        /// <summary>
        /// Calls build with a client that queues directory and file changes below uri, then commits them as one
        /// revision. A step the repository would refuse throws at once, so build can catch it and try another.
        /// </summary>
        public bool RepositoryOperation(Uri uri, SvnRepositoryOperationArgs args, Action<SvnMultiCommandClient> build)
        {
            var nodes = new Dictionary<string, bool>();
            try
            {
                foreach (var e in ListEntries(uri, "infinity", args)) nodes[e.Name] = e.Kind == SvnNodeKind.Directory;
            }
            catch (SvnException e) when (e.IsNotFound) { }

            var dir = Path.Combine(Path.GetTempPath(), "svnmucc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var mucc = new SvnMultiCommandClient(nodes, dir);
                build(mucc);
                if (mucc.Actions.Count == 0) return true;
                File.WriteAllLines(Path.Combine(dir, "actions"), mucc.Actions.SelectMany(x => x));
                File.WriteAllText(Path.Combine(dir, "message"), args.LogMessage ?? "");
                Run("svnmucc", new[] { "-U", uri.AbsoluteUri, "-F", Path.Combine(dir, "message"), "-X", Path.Combine(dir, "actions") }, uri, args);
                foreach (var _ in mucc.Actions) args.RaiseNotify(new SvnNotifyEventArgs());
                // Progress is raised once, after the commit, with the summed sizes of the put
                // files, not during the transfer as in SharpSvn.
                var progress = new SvnProgressEventArgs(mucc.Bytes);
                OnProgress(progress);
                args.RaiseProgress(progress);
                return true;
            }
            finally { Directory.Delete(dir, true); }
        }
    }

    /// <summary>Queues the steps of a RepositoryOperation, checking each against the tree as changed so far.</summary>
    public sealed class SvnMultiCommandClient
    {
        private readonly Dictionary<string, bool> _nodes; // relative path -> is directory
        private readonly string _dir;

        internal SvnMultiCommandClient(Dictionary<string, bool> nodes, string dir) { _nodes = nodes; _dir = dir; }

        internal List<string[]> Actions { get; } = new List<string[]>();
        internal long Bytes { get; private set; }

        private static string Clean(string path) => path.Replace('\\', '/').Trim('/');

        private static SvnException Error(SvnErrorCode code, string message) => SvnException.Create((int)code, message, null);

        public bool CreateDirectory(string path)
        {
            path = Clean(path);
            if (_nodes.ContainsKey(path)) throw Error(SvnErrorCode.SVN_ERR_FS_ALREADY_EXISTS, $"Path '{path}' already exists");
            _nodes[path] = true;
            Actions.Add(new[] { "mkdir", path });
            return true;
        }

        public bool CreateFile(string path, Stream content)
        {
            if (_nodes.ContainsKey(Clean(path))) throw Error(SvnErrorCode.SVN_ERR_FS_ALREADY_EXISTS, $"Path '{Clean(path)}' already exists");
            return Put(path, content);
        }

        public bool UpdateFile(string path, Stream content)
        {
            if (!_nodes.TryGetValue(Clean(path), out var isDir) || isDir) throw Error(SvnErrorCode.SVN_ERR_FS_NOT_FILE, $"Path '{Clean(path)}' is not a file");
            return Put(path, content);
        }

        private bool Put(string path, Stream content)
        {
            var file = Path.Combine(_dir, Actions.Count.ToString());
            using (var f = File.Create(file)) content.CopyTo(f);
            Bytes += new FileInfo(file).Length;
            _nodes[Clean(path)] = false;
            Actions.Add(new[] { "put", file, Clean(path) });
            return true;
        }

        public bool Delete(string path)
        {
            path = Clean(path);
            if (!_nodes.ContainsKey(path)) throw Error(SvnErrorCode.SVN_ERR_FS_NOT_FOUND, $"Path '{path}' not found");
            foreach (var key in _nodes.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList()) _nodes.Remove(key);
            Actions.Add(new[] { "rm", path });
            return true;
        }

        public bool Move(string fromPath, string toPath)
        {
            string from = Clean(fromPath), to = Clean(toPath);
            if (!_nodes.ContainsKey(from)) throw Error(SvnErrorCode.SVN_ERR_FS_NOT_FOUND, $"Path '{from}' not found");
            if (_nodes.ContainsKey(to)) throw Error(SvnErrorCode.SVN_ERR_FS_ALREADY_EXISTS, $"Path '{to}' already exists");
            foreach (var key in _nodes.Keys.Where(k => k == from || k.StartsWith(from + "/")).ToList())
            {
                _nodes[to + key.Substring(from.Length)] = _nodes[key];
                _nodes.Remove(key);
            }
            Actions.Add(new[] { "mv", from, to });
            return true;
        }
    }

    public abstract class SvnTarget
    {
        internal SvnTarget(SvnRevision revision) { Revision = revision; }
        internal SvnRevision Revision { get; }
    }

    public sealed class SvnUriTarget : SvnTarget
    {
        public SvnUriTarget(Uri uri) : base(null) { Uri = uri; }
        public SvnUriTarget(Uri uri, long revision) : base(new SvnRevision(revision)) { Uri = uri; }
        internal Uri Uri { get; }
        public override string ToString() => SvnClientContext.Target(Uri, Revision);
    }

    public sealed class SvnRevision
    {
        private readonly string _text;
        private SvnRevision(string text) { _text = text; }
        public SvnRevision(long revision) : this(revision.ToString()) { }
        public static SvnRevision Head { get; } = new SvnRevision("HEAD");
        public override string ToString() => _text;
    }

    /// <summary>
    /// SharpSvn's SvnDepth also has Unknown, Exclude, Files and Children; this stub has only Empty
    /// and Infinity, which lower-cased are the names svn takes for --depth.
    /// </summary>
    public enum SvnDepth { Empty, Infinity }

    public enum SvnChangeAction { Add, Delete, Modify, Replace }

    public sealed class SvnCheckOutArgs : SvnClientArgs
    {
        public SvnDepth Depth { get; set; } = SvnDepth.Infinity;
        public SvnRevision Revision { get; set; }
        public bool AllowObstructions { get; set; }
    }

    public sealed class SvnListArgs : SvnClientArgs
    {
        /// <summary>
        /// When left unset, Depth here is Empty, the enum's first value, so svn list gets --depth
        /// empty and lists only the target itself; SharpSvn's SvnListArgs starts at Children. A
        /// null SvnListArgs passes no --depth, and svn then lists the immediate children.
        /// </summary>
        public SvnDepth Depth { get; set; }
    }

    public sealed class SvnLogArgs : SvnClientArgs
    {
        public SvnRevision Start { get; set; }
        public SvnRevision End { get; set; }
        public bool RetrieveChangedPaths { get; set; }
        public int Limit { get; set; }
    }

    public sealed class SvnLockArgs : SvnClientArgs
    {
        public string Comment { get; set; }
        public bool StealLock { get; set; }
    }

    public sealed class SvnRepositoryOperationArgs : SvnClientArgsWithCommit { }

    public sealed class SvnListEventArgs : EventArgs
    {
        internal SvnListEventArgs(string name, Uri uri) { Name = name; Uri = uri; }
        public string Name { get; }
        public Uri Uri { get; }
    }

    public abstract class SvnLoggingEventArgs : EventArgs
    {
        internal SvnLoggingEventArgs(string author, long revision, string logMessage, DateTime time, SvnChangeItemCollection changedPaths)
        {
            Author = author; Revision = revision; LogMessage = logMessage; Time = time; ChangedPaths = changedPaths;
        }
        public string Author { get; }
        public long Revision { get; }
        public string LogMessage { get; }
        /// <summary>Commit time in UTC.</summary>
        public DateTime Time { get; }
        /// <summary>Null unless the log was asked for changed paths.</summary>
        public SvnChangeItemCollection ChangedPaths { get; }
    }

    public sealed class SvnLogEventArgs : SvnLoggingEventArgs
    {
        internal SvnLogEventArgs(string author, long revision, string logMessage, DateTime time, SvnChangeItemCollection changedPaths)
            : base(author, revision, logMessage, time, changedPaths) { }
    }

    public sealed class SvnChangeItem
    {
        internal SvnChangeItem(string path, SvnNodeKind nodeKind, SvnChangeAction action) { Path = path; NodeKind = nodeKind; Action = action; }
        /// <summary>Repository path, e.g. "/trunk/db/a.sql".</summary>
        public string Path { get; }
        public SvnNodeKind NodeKind { get; }
        public SvnChangeAction Action { get; }
    }

    public sealed class SvnLockInfo
    {
        internal SvnLockInfo(XElement lockElement)
        {
            Owner = (string)lockElement.Element("owner");
            Comment = (string)lockElement.Element("comment");
            CreationTime = SvnClientContext.Time(lockElement.Element("created"));
        }
        public string Owner { get; }
        public string Comment { get; }
        public DateTime CreationTime { get; }
    }

    public sealed class SvnDirEntry
    {
        internal SvnDirEntry(SvnNodeKind nodeKind) { NodeKind = nodeKind; }
        public SvnNodeKind NodeKind { get; }
    }
}

namespace SharpSvn.Implementation
{
    public sealed class SvnChangeItemCollection : Collection<SvnChangeItem>
    {
        internal SvnChangeItemCollection(IEnumerable<SvnChangeItem> items) : base(items.ToList()) { }
    }
}
