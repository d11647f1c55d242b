// Stand-in for SharpSvn's SvnClientContext, SvnClientArgs, their events and SharpSvn.Security's authentication cache
// (SharpSvn ships Windows-native binaries only). Every operation runs Debian's svn / svnmucc command line client,
// non-interactive, on the user's Subversion configuration (%APPDATA%\Subversion, as SharpSvn uses on Windows)
// plus the proxy settings kept in HKCU\SOFTWARE\Tigris.org\Subversion\Servers\global. When a server asks for
// credentials and the context is bound with SvnUI.Bind, the user is asked and the command retried.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using SharpSvn.Security;

namespace SharpSvn
{
    public class SvnClientContext : IDisposable
    {
        internal static readonly string ConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Subversion");

        public SvnAuthentication Authentication { get; } = new SvnAuthentication();
        public bool IsDisposed { get; private set; }
        internal bool UIBound { get; set; }
        internal IWin32Window UIOwner { get; set; }

        /// <summary>The default configuration (ConfigDirectory) is the only one used here.</summary>
        public void LoadConfigurationDefault() { }

        public void Dispose() => IsDisposed = true;

        internal virtual void OnCancel(SvnCancelEventArgs e) { }
        internal virtual void OnProgress(SvnProgressEventArgs e) { }
        internal virtual void OnSvnError(SvnErrorEventArgs e) { }

        private static string Quote(string a) => "\"" + Regex.Replace(a, "[\"\\\\$`]", "\\$0") + "\"";

        /// <summary>
        /// Runs svn (or svnmucc) with the given arguments and returns its standard output, or writes it to raw.
        /// Cancel handlers are polled while it runs; output lines go to onLine on the calling thread. Failures
        /// become SvnExceptions (after the SvnError handlers have seen them).
        /// </summary>
        internal string Run(string exe, IEnumerable<string> args, Uri remote, SvnClientArgs a, Stream raw = null, Action<string> onLine = null)
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            Directory.CreateDirectory(ConfigDirectory); // svn makes only the last level itself
            while (true)
            {
                var all = new List<string> { "--non-interactive", "--config-dir", ConfigDirectory };
                using (var proxy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Tigris.org\Subversion\Servers\global"))
                    all.AddRange(proxy?.GetValueNames().Select(n => $"--config-option=servers:global:{n}={proxy.GetValue(n)}") ?? Enumerable.Empty<string>());
                var cred = remote == null ? default : Authentication.Credentials.LastOrDefault(c => c.Key == SvnAuthentication.KeyOf(remote));
                if (cred.Key != null)
                    all.AddRange(new[] { "--username", cred.User, "--password", cred.Password, cred.Save ? "--config-option=servers:global:store-plaintext-passwords=yes" : "--no-auth-cache" });
                if (Authentication.TrustServerCertificate)
                    all.Add("--trust-server-cert-failures=unknown-ca,cn-mismatch,expired,not-yet-valid,other");
                all.AddRange(args);

                var psi = new ProcessStartInfo(exe, string.Join(" ", all.Select(Quote)))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
                string text;
                var buffer = new MemoryStream();
                SvnException error;
                using (var p = Process.Start(psi))
                {
                    p.StandardInput.Close();
                    var stderr = p.StandardError.ReadToEndAsync();
                    var lines = new BlockingCollection<string>();
                    Task.Run(() =>
                    {
                        try
                        {
                            if (raw != null) p.StandardOutput.BaseStream.CopyTo(buffer);
                            else for (string l; (l = p.StandardOutput.ReadLine()) != null;) lines.Add(l);
                        }
                        finally { lines.CompleteAdding(); }
                    });
                    var sb = new StringBuilder();
                    while (!lines.IsCompleted)
                    {
                        if (lines.TryTake(out var line, 100)) { sb.AppendLine(line); onLine?.Invoke(line); }
                        var ce = new SvnCancelEventArgs();
                        OnCancel(ce);
                        a?.RaiseCancel(ce);
                        if (!ce.Cancel) continue;
                        try { p.Kill(); } catch (InvalidOperationException) { /* already exited */ }
                        throw new SvnOperationCanceledException(SvnErrorCode.SVN_ERR_CANCELLED, "Operation cancelled", null);
                    }
                    p.WaitForExit();
                    text = sb.ToString();
                    if (p.ExitCode == 0)
                    {
                        buffer.Position = 0;
                        buffer.CopyTo(raw ?? Stream.Null);
                        return text;
                    }
                    error = SvnException.FromStderr(stderr.Result);
                }

                if (UIBound && remote != null && error.ChainHas(c => c == 170001 || c / 1000 == 215) && UI.SvnUI.PromptLogin(this, remote, error))
                    continue;
                if (UIBound && remote != null && !Authentication.TrustServerCertificate && error.ChainHas(c => c == 230001) && UI.SvnUI.PromptTrust(this, remote, error))
                    continue;
                // Handlers are told only that an error happened; error is thrown after them in
                // every case, since these arguments have no Cancel to set.
                OnSvnError(new SvnErrorEventArgs());
                throw error;
            }
        }

        internal XDocument RunXml(IEnumerable<string> args, Uri remote, SvnClientArgs a) => XDocument.Parse(Run("svn", args, remote, a));

        internal static string Target(Uri uri, SvnRevision revision = null) => uri.AbsoluteUri + "@" + revision;

        internal static Uri Join(Uri uri, string relPath)
        {
            relPath = (relPath ?? "").Replace('\\', '/').Trim('/');
            return relPath.Length == 0 ? uri : new Uri(uri.AbsoluteUri.TrimEnd('/') + "/" + string.Join("/", relPath.Split('/').Select(Uri.EscapeDataString)));
        }

        internal static SvnNodeKind Kind(string kind) => kind == "file" ? SvnNodeKind.File : kind == "dir" ? SvnNodeKind.Directory : SvnNodeKind.None;

        internal static DateTime Time(XElement date) => date == null ? DateTime.MinValue : System.Xml.XmlConvert.ToDateTime(date.Value, System.Xml.XmlDateTimeSerializationMode.Utc);

        /// <summary>`svn list --xml` of a URL: entry name (relative to it), kind and lock.</summary>
        internal IEnumerable<(string Name, SvnNodeKind Kind, XElement Lock)> ListEntries(Uri uri, string depth, SvnClientArgs a, SvnRevision revision = null)
        {
            var list = new List<string> { "list", "--xml" };
            if (depth != null) list.AddRange(new[] { "--depth", depth });
            list.Add(Target(uri, revision ?? SvnRevision.Head));
            return RunXml(list, uri, a).Descendants("entry").Select(e => (e.Element("name").Value, Kind((string)e.Attribute("kind")), e.Element("lock")));
        }

        /// <summary>`svn info --xml` of one URL.</summary>
        internal XElement Info(Uri uri, SvnClientArgs a) => RunXml(new[] { "info", "--xml", "--depth", "empty", Target(uri, SvnRevision.Head) }, uri, a).Descendants("entry").First();

        /// <summary>
        /// The repository root of a URL. Like opening an RA session, the URL's path need not exist yet: its
        /// parents are tried until one exists.
        /// </summary>
        internal Uri FindRepositoryRoot(Uri uri, SvnClientArgs a)
        {
            if (!uri.IsAbsoluteUri) throw new ArgumentException("An absolute URL is required", nameof(uri));
            for (var u = uri; ; u = new Uri(new Uri(u.AbsoluteUri.TrimEnd('/')), "."))
                try
                {
                    return new Uri(Info(u, a).Element("repository").Element("root").Value.TrimEnd('/') + "/");
                }
                catch (SvnException e) when (e.IsNotFound && u.AbsolutePath != "/") { }
        }
    }

    public abstract class SvnClientArgs
    {
        public event EventHandler<SvnCancelEventArgs> Cancel;
        public event EventHandler<SvnNotifyEventArgs> Notify;
        public event EventHandler<SvnProgressEventArgs> Progress;

        internal void RaiseCancel(SvnCancelEventArgs e) => Cancel?.Invoke(this, e);
        internal void RaiseNotify(SvnNotifyEventArgs e) => Notify?.Invoke(this, e);
        internal void RaiseProgress(SvnProgressEventArgs e) => Progress?.Invoke(this, e);
    }

    public abstract class SvnClientArgsWithCommit : SvnClientArgs
    {
        public string LogMessage { get; set; }
    }

    public sealed class SvnCancelEventArgs : EventArgs
    {
        internal SvnCancelEventArgs() { }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// The notify arguments carry no data in this stub, so a handler can only count the
    /// notifications; SharpSvn's give each notification's action, path and node kind.
    /// </summary>
    public sealed class SvnNotifyEventArgs : EventArgs
    {
        internal SvnNotifyEventArgs() { }
    }

    public sealed class SvnProgressEventArgs : EventArgs
    {
        internal SvnProgressEventArgs(long progress) { Progress = progress; }
        /// <summary>Bytes transferred so far.</summary>
        public long Progress { get; }
    }

    /// <summary>
    /// The error arguments carry nothing in this stub, so handlers neither see the exception nor
    /// can stop it; SharpSvn's SvnErrorEventArgs has Exception and Cancel.
    /// </summary>
    public sealed class SvnErrorEventArgs : EventArgs { }

    public enum SvnNodeKind { None, File, Directory }
}

namespace SharpSvn.Security
{
    public enum SvnAuthenticationCacheType { UserNamePassword }

    public sealed class SvnAuthentication
    {
        /// <summary>Credentials the user typed, by scheme://host:port; Save ones also go to the disk cache.</summary>
        internal List<(string Key, string User, string Password, bool Save)> Credentials { get; } = new List<(string, string, string, bool)>();
        internal bool TrustServerCertificate { get; set; }
        internal static string KeyOf(Uri uri) => uri.Scheme + "://" + uri.Authority;

        public void CopyAuthenticationCache(SvnClientContext client)
        {
            Credentials.AddRange(client.Authentication.Credentials);
            TrustServerCertificate |= client.Authentication.TrustServerCertificate;
        }

        /// <summary>The credentials Subversion keeps on disk (auth/svn.simple in the configuration directory).</summary>
        public Collection<SvnAuthenticationCacheItem> GetCachedItems(SvnAuthenticationCacheType type)
        {
            var dir = Path.Combine(SvnClientContext.ConfigDirectory, "auth", "svn.simple");
            var items = new Collection<SvnAuthenticationCacheItem>();
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir))
                {
                    var lines = File.ReadAllLines(file);
                    var at = Array.IndexOf(lines, "svn:realmstring");
                    if (at >= 0 && at + 2 < lines.Length)
                        items.Add(new SvnAuthenticationCacheItem(file, lines[at + 2]));
                }
            return items;
        }
    }

    public sealed class SvnAuthenticationCacheItem
    {
        private readonly string _file;

        internal SvnAuthenticationCacheItem(string file, string realm)
        {
            _file = file;
            // A realm reads "<svn://host:3690> Realm name".
            var end = realm.IndexOf('>');
            if (realm.StartsWith("<") && end > 0 && Uri.TryCreate(realm.Substring(1, end - 1), UriKind.Absolute, out var uri))
                RealmUri = uri;
        }

        public Uri RealmUri { get; }

        public void Delete() => File.Delete(_file);
    }
}
