using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Sdk.Sfc;

namespace WelraVex
{
    /// <summary>
    /// Process-wide paths, version and helpers. Settings and connections live in the roaming
    /// application data folder; logs and checkouts in the local one.
    /// </summary>
    public static class Common
    {
        public static readonly string AppRoot = Path.GetDirectoryName(typeof(Common).Assembly.Location);
        public static readonly string SettingsDir = CreateDirectory(Environment.SpecialFolder.ApplicationData);
        public static readonly string ConnectionsDir = CreateDirectory(Environment.SpecialFolder.ApplicationData, "Connections");
        public static readonly string LogDir = CreateDirectory(Environment.SpecialFolder.LocalApplicationData, "Logs");
        public static readonly string TempDir = CreateDirectory(Environment.SpecialFolder.LocalApplicationData, "Temp");

        public static readonly Version ProductVersionComponents = typeof(Common).Assembly.GetName().Version;
        public static readonly string ProductVersion = ProductVersionComponents.ToString();

        /// <summary>
        /// The vendor's web site, without a trailing slash. WELRAVEX_WEB_BASE_URL overrides it.
        /// </summary>
        public static readonly string WebBaseUrl = (Environment.GetEnvironmentVariable("WELRAVEX_WEB_BASE_URL") is { Length: > 0 } url ? url : "https://www.welravex.com").TrimEnd('/');
        public static readonly string UpdateDownloadUrl = WebBaseUrl + "/download/";

        /// <summary>
        /// "\r\n" comes first, so splitting on these treats a Windows line ending as one break.
        /// </summary>
        public static readonly string[] PossibleLineEndings = { "\r\n", "\n", "\r" };
        public static readonly char[] PossibleLineEndings_Char = { '\r', '\n' };

        private static string CreateDirectory(Environment.SpecialFolder root, string subfolder = "")
        {
            var path = Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create), "WelraVex", subfolder);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The SSMS main window, owner of message boxes and dialogs. Null until startup sets it.
        /// </summary>
        public static IWin32Window SsmsWindowHandle { get; private set; }

        public static void SetSsmsWindowHandle(IWin32Window window) => SsmsWindowHandle = window;

        /// <summary>
        /// True for SQL Server Agent Urns (the job server, its folders and jobs), which belong to
        /// the server rather than to a database.
        /// </summary>
        public static bool IsSqlJob(Urn urn)
        {
            if (urn == null) return false;
            // Filters are dropped first, so a quoted name such as [@Name='a/JobServer'] is not
            // mistaken for a level.
            var levels = Regex.Replace(urn.ToString(), @"\[(?:[^\]']|'(?:[^']|'')*')*\]", "").Split('/');
            return levels.Any(x => x.Trim() == "JobServer");
        }

        /// <summary>
        /// Base64 with '/' and '+' replaced, so the result can be a file name.
        /// </summary>
        public static string Base64Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('/', '_').Replace('+', '-');

        public static string Base64Decode(string encoded) => Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Replace('_', '/').Replace('-', '+')));

        /// <summary>
        /// Server names carry "\" before an instance name, ":" and "," for protocol and port, and
        /// may be "." for the local server, so they are escaped like any other name.
        /// </summary>
        public static string EscapeServerName(string serverName) => EscapeNonServerName(serverName);

        /// <summary>
        /// Makes a name usable as one file or folder name: a character is written as '$' and its
        /// two hex digits. The current encoding escapes what Windows forbids in a file name, plus
        /// '%' (which Uri.LocalPath would decode) and '$' itself, so names stay readable; the legacy
        /// encoding escapes every ASCII character but letters, digits, space, '-', '_' and '.'.
        /// Both are undone by <see cref="UnescapeName"/>. A name of "." or ".." has its dots
        /// escaped.
        /// </summary>
        public static string EscapeNonServerName(string name)
        {
            if (name == null) return null;
            var legacy = Settings.CurrentSettings?.FileNameLegacyEncoding == true;
            var dotsOnly = name.Length > 0 && name.Trim('.').Length == 0;
            var escaped = new StringBuilder(name.Length);
            foreach (var c in name)
            {
                var escape = c < 32 || "%$\"<>|:*?\\/".IndexOf(c) >= 0 || (dotsOnly && c == '.') ||
                             (legacy && c < 128 && !char.IsLetterOrDigit(c) && " -_.".IndexOf(c) < 0);
                if (escape)
                    escaped.Append('$').Append(((int)c).ToString("X2"));
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        internal static string UnescapeName(string escaped) =>
            escaped == null ? null : Regex.Replace(escaped, @"\$([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

        public static string GetOsDescription() => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";

        /// <summary>
        /// Opens a web address in the default browser, or a file in its default program. On Unix it is handed to
        /// xdg-open, because Mono's Process.Start(url) looks xdg-open up but fails to start it.
        /// </summary>
        public static void OpenUrl(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + url.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
            else
                System.Diagnostics.Process.Start(url);
        }

        public static DialogResult ShowErrorMessageBox(string message) => ShowMessageBox(message, MessageBoxIcon.Error);

        public static DialogResult ShowWarningMessageBox(string message) => ShowMessageBox(message, MessageBoxIcon.Warning);

        public static DialogResult ShowInfoMessageBox(string message) => ShowMessageBox(message, MessageBoxIcon.Information);

        private static DialogResult ShowMessageBox(string message, MessageBoxIcon icon) =>
            SsmsWindowHandle != null
                ? MessageBox.Show(SsmsWindowHandle, message, "WelraVex", MessageBoxButtons.OK, icon)
                : MessageBox.Show(message, "WelraVex", MessageBoxButtons.OK, icon);
    }
}
