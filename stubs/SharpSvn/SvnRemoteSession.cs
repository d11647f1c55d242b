// Stand-in for SharpSvn.Remote (a direct repository-access session; SharpSvn ships Windows-native binaries only):
// opening a session URL, its repository root, stat, directory listing and lock listing, each done with Debian's
// svn client (info / list --xml) on URLs relative to the session URL.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpSvn.Remote
{
    public class SvnRemoteSession : SvnClientContext
    {
        private Uri _root;

        public Uri SessionUri { get; private set; }

        public bool Open(Uri sessionUri) => Open(sessionUri, new SvnRemoteOpenArgs());

        /// <summary>Connects to the repository holding sessionUri (the path itself may not exist yet).</summary>
        public bool Open(Uri sessionUri, SvnRemoteOpenArgs args)
        {
            _root = FindRepositoryRoot(sessionUri, args);
            SessionUri = sessionUri;
            return true;
        }

        private Uri Url(string relPath) => Join(SessionUri ?? throw new InvalidOperationException("The session is not open"), relPath);

        public bool GetRepositoryRoot(out Uri uri)
        {
            uri = _root;
            return uri != null;
        }

        public bool GetStat(string relPath, out SvnRemoteStatEventArgs result) => GetStat(relPath, new SvnRemoteStatArgs(), out result);

        /// <summary>False when nothing exists at relPath.</summary>
        public bool GetStat(string relPath, SvnRemoteStatArgs args, out SvnRemoteStatEventArgs result)
        {
            result = null;
            try
            {
                result = new SvnRemoteStatEventArgs(new SvnDirEntry(Kind((string)Info(Url(relPath), args).Attribute("kind"))));
                return true;
            }
            catch (SvnException e) when (e.IsNotFound)
            {
                return false;
            }
        }

        /// <summary>The entries directly inside relPath; each Path is relative to the session.</summary>
        public bool List(string relPath, EventHandler<SvnRemoteListEventArgs> listHandler)
        {
            var dir = (relPath ?? "").Replace('\\', '/').Trim('/');
            foreach (var e in ListEntries(Url(dir), "immediates", null).ToList())
                listHandler(this, new SvnRemoteListEventArgs(dir.Length == 0 ? e.Name : dir + "/" + e.Name, new SvnDirEntry(e.Kind)));
            return true;
        }

        /// <summary>Every lock at or below relPath; each Path is relative to the session. A missing path has none.</summary>
        public bool ListLocks(string relPath, EventHandler<SvnRemoteListLockEventArgs> listHandler)
        {
            var dir = (relPath ?? "").Replace('\\', '/').Trim('/');
            List<(string Name, SvnNodeKind Kind, System.Xml.Linq.XElement Lock)> entries;
            try
            {
                entries = ListEntries(Url(dir), "infinity", null).Where(e => e.Lock != null).ToList();
            }
            catch (SvnException e) when (e.IsNotFound)
            {
                return true;
            }
            foreach (var e in entries)
            {
                var path = dir.Length == 0 ? e.Name : dir + "/" + e.Name;
                listHandler(this, new SvnRemoteListLockEventArgs(path, Url(path), new SvnLockInfo(e.Lock)));
            }
            return true;
        }
    }

    public sealed class SvnRemoteOpenArgs : SvnClientArgs { }

    public sealed class SvnRemoteStatArgs : SvnClientArgs { }

    public sealed class SvnRemoteStatEventArgs : EventArgs
    {
        internal SvnRemoteStatEventArgs(SvnDirEntry entry) { Entry = entry; }
        public SvnDirEntry Entry { get; }
    }

    public sealed class SvnRemoteListEventArgs : EventArgs
    {
        internal SvnRemoteListEventArgs(string path, SvnDirEntry entry) { Path = path; Entry = entry; }
        public string Path { get; }
        public SvnDirEntry Entry { get; }
    }

    public sealed class SvnRemoteListLockEventArgs : EventArgs
    {
        internal SvnRemoteListLockEventArgs(string path, Uri uri, SvnLockInfo lockInfo) { Path = path; Uri = uri; Lock = lockInfo; }
        public string Path { get; }
        public Uri Uri { get; }
        public SvnLockInfo Lock { get; }
    }
}
