/*
 * Holds user preferences as JSON in settings.dat under Common.SettingsDir, with one shared
 * instance in CurrentSettings. Load has to run before the static helpers that dereference
 * CurrentSettings. When no file exists, Load writes defaults; otherwise it deserializes the file,
 * resets to defaults on unreadable content, and starts telemetry. Every deserialization uses
 * DefaultValueHandling.Populate, so keys missing from the JSON take their DefaultValue attributes.
 * Save rewrites the whole file, and RecordCommit and RecordReminder stamp a time and then save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using WelraVex.Licensing;
using WelraVex.Telemetry;
using WelraVex.Utils;

using IO = System.IO;

namespace WelraVex
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class Settings
    {
        /// <summary>
        /// Stamped into SettingsFileFormat on every Save, so a written file always carries the
        /// current format number.
        /// </summary>
        const Int32 SETTINGS_FILE_FORMAT_VERSION = 1;

        public Boolean HadFirstRun { get; set; }

        public Int32 SettingsFileFormat { get; set; }

        /// <summary>
        /// These attributes fill in keys that are missing when reading. Save uses default
        /// serializer settings, so every property is written out, including those still equal to
        /// their defaults.
        /// </summary>
        [DefaultValue(new String[0])]
        public String[] GlobalIgnore { get; set; }

        [DefaultValue("*")]
        public String DiffViewerPath { get; set; }

        [DefaultValue("")]
        public String DiffViewerArgs { get; set; }

        [DefaultValue("*")]
        public String MergeToolPath { get; set; }

        [DefaultValue("")]
        public String MergeToolArgs { get; set; }

        [DefaultValue(false)]
        public Boolean UseInternalDiffViewer { get; set; }

        [DefaultValue(true)]
        public Boolean UpdateCheckEnabled { get; set; }

        [DefaultValue(ProxyChoice.System)]
        public ProxyChoice UpdateProxyChoice { get; set; }

        [DefaultValue(ProxyType.HTTP)]
        public ProxyType UpdateProxyType { get; set; }

        /// <summary>
        /// Has no default, so it is null unless set, and GetUpdateProxy passes it on as-is when
        /// Manual is chosen.
        /// </summary>
        public String UpdateProxyIP { get; set; }

        [DefaultValue(80)]
        public Int32 UpdateProxyPort { get; set; }

        public String UpdateProxyURL { get; set; }

        [DefaultValue(ProxyCredentials.System)]
        public ProxyCredentials UpdateProxyCreds { get; set; }

        public DateTime UpdateCheckLastChecked { get; set; }

        [DefaultValue(UpdateCheckFrequency_Type.Session)]
        public UpdateCheckFrequency_Type UpdateCheckFrequency { get; set; }

        [DefaultValue(true)]
        public Boolean Telemetry { get; set; }

        [DefaultValue(true)]
        public Boolean FileNameLegacyEncoding { get; set; }

        [DefaultValue(true)]
        public Boolean GitAlwaysNormalizeLineEndings { get; set; }

        [DefaultValue(false)]
        public Boolean ReplaceServerNameWithAvailabilityGroupName { get; set; }

        [DefaultValue(4)]
        public Int32 MaxSqlConnections { get; set; }

        [DefaultValue(true)]
        public Boolean ScriptInBulk { get; set; }

        [DefaultValue(Theme_Type.SSMS)]
        public Theme_Type Theme { get; set; }

        [DefaultValue(CredentialStore_Type.Auto)]
        public CredentialStore_Type CredentialStore { get; set; }

        [DefaultValue(false)]
        public Boolean UndoQuick { get; set; }

        [DefaultValue(false)]
        [Obsolete("Test finished", true)]
        public Boolean DelayLicensePrompt { get; set; }

        #region Commit History

        /// <summary>
        /// The initializer gives MaxValue to objects built by the constructor, while UseDefaults
        /// sets null instead.
        /// </summary>
        [JsonProperty(PropertyName = "LastCommit", DefaultValueHandling = DefaultValueHandling.Include)]
        public DateTimeOffset? LastCommit { get; set; } = DateTimeOffset.MaxValue;

        /// <summary>
        /// This is a lifted comparison: null &lt; MaxValue is false and MaxValue &lt; MaxValue is
        /// false, so only a real timestamp, such as one set by RecordCommit, makes it true.
        /// </summary>
        internal Boolean HasKnownCommit => LastCommit < DateTimeOffset.MaxValue;

        public DateTimeOffset? LastCommitReminder { get; set; }

        [DefaultValue(ReminderFrequency_Type.Automatically)]
        public ReminderFrequency_Type CommitReminderFrequency { get; set; }

        /// <summary>
        /// By default, auto-close happens on Success and Cancel only; Info, Warning and Error are
        /// left out.
        /// </summary>
        [JsonProperty(PropertyName = "AutoCloseOnResult", DefaultValueHandling = DefaultValueHandling.Include)]
        public OperationResult_Type[] AutoCloseOnResult { get; set; } = new[]
        {
            OperationResult_Type.Success,
            OperationResult_Type.Cancel,
        };

        #endregion Commit History

        #region Review

        public DateTimeOffset? LastReview { get; set; }

        public String ContactEmail { get; set; }

        #endregion Review

        #region TLS Server Certificate Trust

        /// <summary>
        /// Has no initializer, so it stays null unless the JSON or other code supplies a set.
        /// </summary>
        public HashSet<(String Host, String Thumbprint)> TrustedCertificates { get; set; }

        #endregion TLS Server Certificate Trust

        public static Settings CurrentSettings { get; set; }


        /// <summary>
        /// Deserializing an empty object with Populate applies every DefaultValue attribute, and
        /// the lines after it then pick different values for a fresh file. For example,
        /// FileNameLegacyEncoding is true for an older file missing the key but false here.
        /// </summary>
        private static void UseDefaults()
        {
            CurrentSettings = JsonConvert.DeserializeObject<Settings>("{ }", new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Populate });
            CurrentSettings.FileNameLegacyEncoding = false;
            CurrentSettings.ReplaceServerNameWithAvailabilityGroupName = true;
            CurrentSettings.UseInternalDiffViewer = true;
            CurrentSettings.LastCommit = null;
        }

        /// <summary>
        /// The Stopwatch starts on entry and is handed to Telemetry.Initialize. A first run
        /// initializes telemetry without checking the Telemetry flag, then logs that the file was
        /// created.
        /// </summary>
        internal static void Load()
        {
            var stop = Stopwatch.StartNew();

            var settingsPath = IO.Path.Combine(Common.SettingsDir, "settings.dat");
            if (!IO.File.Exists(settingsPath))
            {
                UseDefaults();
                Save();

                WelraVex.Telemetry.Telemetry.Initialize(stop);
                WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.CreatedSettingsFile, null);
            }
            else
                try
                {
                    var json = IO.File.ReadAllText(settingsPath);
                    try
                    {
                        CurrentSettings = JsonConvert.DeserializeObject<Settings>(json, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Populate });
                        // A file whose JSON is the literal null deserializes to null without
                        // throwing, so it is reset in the same way as a malformed file.
                        if (CurrentSettings == null)
                        {
                            ExceptionHandler.Log(new Exception("Failed to deserialize settings file, resetting to defaults"), "Settings.Load");
                            UseDefaults();
                            Save();
                        }
                    }
                    catch (JsonReaderException e)
                    {
                        ExceptionHandler.Log(new Exception("Failed to deserialize settings file, resetting to defaults" + Environment.NewLine + "Error: " + e.Message), "Settings.Load");
                        UseDefaults();
                        Save();
                    }

                    if (CurrentSettings == null)
                    {
                        ExceptionHandler.Log(new Exception("Failed to deserialize settings file, resetting to defaults" + Environment.NewLine + Environment.NewLine + json), "Settings.Load");
                        UseDefaults();
                        Save();
                    }

                    // Telemetry starts only when the loaded or reset settings allow it.
                    if (CurrentSettings.Telemetry)
                        WelraVex.Telemetry.Telemetry.Initialize(stop);
                }
                catch (Exception e)
                {
                    // Covers read failures such as an inaccessible file; in that case
                    // CurrentSettings keeps the value it had before this call.
                    ExceptionHandler.Log(e, "Settings.Load");
                }
        }

        /// <summary>
        /// All failures, including a null CurrentSettings, are logged rather than thrown, so
        /// callers cannot tell whether the file was written.
        /// </summary>
        internal static void Save()
        {
            try
            {
                CurrentSettings.SettingsFileFormat = SETTINGS_FILE_FORMAT_VERSION;

                var json = JsonConvert.SerializeObject(CurrentSettings);

                var settingsPath = IO.Path.Combine(Common.SettingsDir, "settings.dat");

                IO.Directory.CreateDirectory(Common.SettingsDir);
                // Overwrites the whole file each time, after CreateDirectory has made sure the
                // settings folder exists.
                IO.File.WriteAllText(settingsPath, json);
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "Settings.Save");
            }
        }

        internal static IWebProxy GetUpdateProxy()
        {
            // Manual builds a proxy from the saved host and port, and URL builds one from the
            // saved address. Every other choice returns WebRequest.DefaultWebProxy.
            switch (CurrentSettings.UpdateProxyChoice)
            {
                case ProxyChoice.Manual:
                    return new WebProxy(CurrentSettings.UpdateProxyIP, CurrentSettings.UpdateProxyPort);
                case ProxyChoice.URL:
                    return new WebProxy(CurrentSettings.UpdateProxyURL);
            }

            return WebRequest.DefaultWebProxy;
        }

        internal static void SetProxyCredentials(HttpWebRequest request)
        {
            // System passes the default network credentials, while None and any unlisted value set
            // Credentials to null.
            request.Credentials = CurrentSettings.UpdateProxyCreds switch
            {
                ProxyCredentials.System => CredentialCache.DefaultNetworkCredentials,
                ProxyCredentials.Manual => throw new NotImplementedException("Manual proxy credentials for update check not yet implemented"),
                _ => null,
            };
        }

        /// <summary>
        /// After this call HasKnownCommit is true, and the file is saved before the license check
        /// runs.
        /// </summary>
        internal static void RecordCommit()
        {
            CurrentSettings.LastCommit = DateTimeOffset.Now;
            Save();

            WelraVex.Telemetry.Telemetry.CheckForLicenseUpdate();
        }

        /// <summary>
        /// Git failures are written to the error log with every other error, whichever connection
        /// they came from; the copy-log button sends its last GitLogEntriesToCopy entries.
        /// </summary>
        internal static string GetGitExceptionFilePath(VCS.ConnectionInfo connection) => ExceptionHandler.ErrorLogFile;

        internal static Int32 GitLogEntriesToCopy => 100;

        internal static void RecordReminder()
        {
            // Stamps the reminder time and saves immediately, like RecordCommit but without the
            // license check.
            CurrentSettings.LastCommitReminder = DateTimeOffset.Now;
            Save();
        }

        /// <summary>
        /// Where credentials are kept: Auto uses the Windows Credential Manager and falls back to a
        /// DPAPI-protected file; WCM or DPAPI uses only that one.
        /// </summary>
        public enum CredentialStore_Type
        {
            /// <summary>
            /// The serializer settings here set no enum converter, so Newtonsoft writes these enums
            /// as numbers. Reordering or inserting members in any of them changes what existing
            /// settings files mean.
            /// </summary>
            Auto,
            WCM,
            DPAPI,
        }

        public enum OperationResult_Type
        {
            Success,
            Info,
            Warning,
            Error,
            Cancel,
        }

        public enum ProxyChoice
        {
            None,
            System,
            Manual,
            URL,
        }

        public enum ProxyCredentials
        {
            None,
            System,
            Manual,
        }

        public enum ProxyType
        {
            HTTP,
            SOCKS4,
            SOCKS5,
        }

        public enum ReminderFrequency_Type
        {
            Never,
            Automatically,
            Daily,
            Weekly,
            Monthly,
        }

        public enum Theme_Type
        {
            SSMS,
            Light,
            Dark,
        }

        public enum UpdateCheckFrequency_Type
        {
            /// <summary>
            /// Shown as "Frequently" wherever the Description attribute is read, but the stored
            /// value is still Session's number, 0.
            /// </summary>
            [Description("Frequently")]
            Session,
            Daily,
            Weekly,
            Monthly,
        }
    }
}
