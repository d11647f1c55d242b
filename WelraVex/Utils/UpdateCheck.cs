using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace WelraVex.Utils
{
    /// <summary>
    /// Asks the vendor web site for the latest release. GET {WebBaseUrl}/update/latest-version
    /// answers plain text: the version on the first line, the release notes after it.
    /// </summary>
    internal static class UpdateCheck
    {
        public enum UpdateStatus_Type
        {
            Unknown,
            UpToDate,
            Available,
            /// <summary>
            /// The update server could not be reached, so the user is pointed at the web site.
            /// </summary>
            Vist_Website,
        }

        private static readonly object _lock = new object();
        private static Task<bool> _check;
        private static Version _latestVersion;
        private static string _releaseNotes;

        public static UpdateStatus_Type UpdateStatus { get; private set; } = UpdateStatus_Type.Unknown;

        /// <summary>
        /// True when a newer release is available. With checkForNoUpdate the settings are honoured:
        /// nothing is fetched while update checks are off or the next check is not due yet, and
        /// the last known status answers. A check already running is shared.
        /// </summary>
        public static Task<bool> CheckForNewUpdate(bool checkForNoUpdate)
        {
            lock (_lock)
            {
                if (_check?.IsCompleted == false)
                    return _check;
                if (checkForNoUpdate && !IsCheckDue())
                    return Task.FromResult(UpdateStatus == UpdateStatus_Type.Available);
                return _check = Task.Run(Fetch);
            }
        }

        /// <summary>
        /// The text telling of a newer release, or null when there is none or the check failed.
        /// </summary>
        public static async Task<string> GetNewVersionText(bool checkForNoUpdate)
        {
            if (!await CheckForNewUpdate(checkForNoUpdate).ConfigureAwait(false))
                return null;
            var notes = string.IsNullOrEmpty(_releaseNotes) ? "" : Environment.NewLine + Environment.NewLine + _releaseNotes;
            return $"WelraVex {_latestVersion} is available (this is {Common.ProductVersion}).{notes}{Environment.NewLine}{Environment.NewLine}Download: {Common.UpdateDownloadUrl}";
        }

        /// <summary>
        /// At most once a session; a daily, weekly or monthly frequency also counts the checks of
        /// earlier sessions.
        /// </summary>
        private static bool IsCheckDue()
        {
            var settings = Settings.CurrentSettings;
            if (settings == null || !settings.UpdateCheckEnabled || UpdateStatus != UpdateStatus_Type.Unknown)
                return false;
            var interval = settings.UpdateCheckFrequency switch
            {
                Settings.UpdateCheckFrequency_Type.Daily => TimeSpan.FromDays(1),
                Settings.UpdateCheckFrequency_Type.Weekly => TimeSpan.FromDays(7),
                Settings.UpdateCheckFrequency_Type.Monthly => TimeSpan.FromDays(30),
                _ => TimeSpan.Zero,
            };
            return DateTime.Now - settings.UpdateCheckLastChecked >= interval;
        }

        private static bool Fetch()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Common.WebBaseUrl + "/update/latest-version");
                req.Proxy = Settings.GetUpdateProxy();
                Settings.SetProxyCredentials(req);
                req.UserAgent = "WelraVex/" + Common.ProductVersion;
                req.Timeout = 10000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    _latestVersion = Version.Parse(reader.ReadLine()?.Trim() ?? "");
                    _releaseNotes = reader.ReadToEnd().Trim();
                }
                UpdateStatus = Normalize(_latestVersion) > Normalize(Common.ProductVersionComponents) ? UpdateStatus_Type.Available : UpdateStatus_Type.UpToDate;
                Settings.CurrentSettings.UpdateCheckLastChecked = DateTime.Now;
                Settings.Save();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Warn(ex, "update-check-fail");
                UpdateStatus = UpdateStatus_Type.Vist_Website;
            }
            return UpdateStatus == UpdateStatus_Type.Available;
        }

        // 1.2 and 1.2.0.0 are the same release.
        private static Version Normalize(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
