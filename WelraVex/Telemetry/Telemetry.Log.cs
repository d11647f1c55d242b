/*
 * Sends usage events and handled errors to App Center Analytics and Crashes. Initialize starts App
 * Center once and reports startup. Log and LogCrash check IsEnabled, build the properties from an
 * IProperties object and pass them through WithLicense. WithLicense adds the cached licence
 * telemetry version, which RegisterLicenseInfo and CheckForLicenseUpdate keep in a static field.
 * Failures inside these calls go to debug output or a minimal handler.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelraVex.Licensing;

namespace WelraVex.Telemetry
{
    /// <summary>
    /// Usage and crash telemetry, sent through App Center. Nothing is sent before Initialize has
    /// run or while Settings.Telemetry is off, and no call here throws.
    /// </summary>
    static class Telemetry
    {
        /// <summary>
        /// Each value's name is sent as the event name, so renaming a member changes what is
        /// reported.
        /// </summary>
        public enum Type
        {
            AvailabilityGroupError, AvailabilityGroupNameUsed, AvailabilityGroupNotAuthorized,
            AvailabilityGroupNotSupported, BackCompatFileSafeName, BranchCreate, BranchSwitch, CleanRepoPathFail,
            CleanRepoPathNop, CleanRepoPathSuccess, CloneInitialAfterSetup, CommitCancel, CommitDB,
            CommitDatabaseScriptingFinished, CommitError, CommitExclusionsApplied, CommitFolder, CommitItem,
            CommitMessagePrompt, CommitNoChanges, CommitNowAccepted, CommitNowDeclined, CommitSuccess,
            ConSettingsAdv, ConSettingsAdvClearCredsCancel, ConSettingsAdvClearCredsStart,
            ConSettingsAdvClearCredsSuccess, ConSettingsAdvCommandAutoClose, ConSettingsAdvRemoveConnFail,
            ConSettingsAdvRemoveConnStart, ConSettingsAdvRemoveConnSuccess, ConSettingsAdvRootDirectory,
            ConSettingsAdvSchemaInFileName, ConSettingsAdvServerNameInPath, ConSettingsAdvTab, ConnSettingsCancel,
            ConnSettingsHelperMessage, ConnSettingsOpen, ConnSettingsSaveFail, ConnSettingsSaveStart,
            ConnSettingsSaveSuccess, ConnSettingsTestFail, ConnSettingsTestStart, ConnSettingsTestSuccess,
            ConnUniqueIdCollision, CreatedSettingsFile, CustomCommandCancel, CustomCommandError, CustomCommandStart,
            CustomCommandSuccess, Debug, DialogClose, DialogOpen, DiffCancel, DiffError, DiffStart, DiffSuccess,
            DiffToolPromptNo, DiffToolPromptYes, ErrDlgAbort, ErrDlgCancel, ErrDlgClose, ErrDlgContactSupport,
            ErrDlgExpand, ErrDlgHelpRequested, ErrDlgLink, ErrDlgRetry, ErrDlgTaskDialogNotSupported, Error, Exit,
            ExperimentInfo, ExperimentStart, ExperimentSuccess, GitHub404DialogOpen, HistoryCancel, HistoryClose,
            HistoryFail, HistoryOpen, HistorySuccess, LicenseActivateAutoTrial, LicenseActivateError,
            LicenseActivateFailAutoTrial, LicenseActivateSuccessBusiness, LicenseActivateSuccessEnterprise,
            LicenseActivateSuccessPro, LicenseActivateSuccessTeam, LicenseActivateSuccessTrial,
            LicenseActivationFail, LicenseFormButton, LicenseFormLink, LicenseValidateFailAutoTrial, LockCancel,
            LockError, LockStart, LockSuccess, MenuDeployClick, MenuHistoryClick, MenuSwitchClick, MenuUndoClick,
            MergeCancel, MergeError, MergeStart, MergeSuccess, MergeToolPromptNo, MergeToolPromptYes,
            MoveForCaseChange, OAuthError, OpenCancel, OpenError, OpenStart, OpenSuccess, Performance,
            PostCommitCommandCancel, PostCommitCommandFail, PostCommitCommandStart, PostCommitCommandSuccess,
            PromptClose, PromptLicenseButton, PromptLicenseButtonCancel, PromptLicenseButtonOK, PromptLink,
            PromptOpen, ScriptBulkStart, ScriptBulkSuccess, SettingChanged, SettingsSearch,
            SettingsSearchResultClick, Startup, ToastAction, ToastClick, ToastDismiss, ToastOpen, ToastSnooze,
            TrialError, TsCancel, TsCompletedWithSuggestions, TsContactSupportClick, TsFail, TsKbClick, TsKbFail,
            TsKbResultDisabled, TsKbResultEmpty, TsKbResultMultiple, TsKbResultWebOnly, TsModuleResolved,
            TsModuleSuggested, TsModuleUnresolved, TsStart, TsSuccess, TsSuggestionClick, TsUpdateClick, UndoCancel,
            UndoError, UndoStart, UndoSuccess, UpdateInteraction, UpdateNotify, VCSDBSetupCommitNo,
            VCSDBSetupCommitYes, Warning
        }

        private const string AppSecret = "YOUR_APPCENTER_APP_SECRET";
        /// <summary>
        /// Hosts that AnonymizeURL keeps readable; a host ending in any of these is left as is.
        /// </summary>
        private static readonly string[] PublicHosts = { "github.com", "gitlab.com", "bitbucket.org", "dev.azure.com", "visualstudio.com" };
        /// <summary>
        /// Set once App Center has started. Initialize uses it to start only once, and IsEnabled
        /// uses it to hold back events until then.
        /// </summary>
        private static bool _started;
        private static LicenseModel _license;
        /// <summary>
        /// Cached licence telemetry version; each event reads this value rather than the licence
        /// itself.
        /// </summary>
        private static string _licenseVersion;

        /// <summary>
        /// A missing settings object counts as off.
        /// </summary>
        private static bool IsEnabled => _started && Settings.CurrentSettings?.Telemetry == true;

        /// <summary>
        /// Starts App Center with the log folder as its destination and reports the start-up time.
        /// </summary>
        public static void Initialize(Stopwatch startupTimer)
        {
            try
            {
                if (!_started)
                {
                    // App Center is pointed at the log folder, as a file URI, before it starts.
                    AppCenter.SetLogUrl(new Uri(Common.LogDir).AbsoluteUri);
                    AppCenter.Start(AppSecret, typeof(Analytics), typeof(Crashes));
                    _started = true;
                }
                // Runs on every call, even when App Center has already started, so a repeat call
                // refreshes the licence version and logs another Startup event.
                CheckForLicenseUpdate();
                Log(Type.Startup, new TimedProperties(startupTimer.Elapsed, Common.ProductVersion));
            }
            catch (Exception ex)
            {
                ExceptionHandler_Minimal.LogSafely(ex, "Telemetry.Initialize", alertUser: false);
            }
        }

        /// <summary>
        /// The property object is either an IProperties or any value whose text becomes the Info.
        /// </summary>
        public static void Log(Type type, object propertyObject = null)
        {
            if (!IsEnabled) return;
            try
            {
                // A null property object becomes a CommonProperties built from null; any other
                // value that is not an IProperties is wrapped with its ToString text.
                Analytics.TrackEvent(type.ToString(), WithLicense(propertyObject as IProperties ?? new CommonProperties(propertyObject?.ToString())));
            }
            catch (Exception ex)
            {
                // Logging this through ExceptionHandler would come back here.
                Debug.WriteLine($"Telemetry.Log({type}) failed: {ex.Message}");
            }
        }

        public static void LogCrash(Exception ex, IProperties properties = null)
        {
            if (!IsEnabled || ex == null) return;
            try
            {
                // Without properties, the error is sent with an empty CommonProperties plus the
                // licence version.
                Crashes.TrackError(ex, WithLicense(properties ?? new CommonProperties()));
            }
            catch (Exception ex2)
            {
                Debug.WriteLine($"Telemetry.LogCrash failed: {ex2.Message}");
            }
        }

        public static void LogIfSettingChanged<T>(T oldValue, T newValue, string settingName, string info)
        {
            // Uses the type's default equality, so an unchanged value sends nothing; whether a
            // changed one is sent still depends on IsEnabled in Log.
            if (EqualityComparer<T>.Default.Equals(oldValue, newValue)) return;
            Log(Type.SettingChanged, new DictionaryProperties(new Dictionary<string, string> { { "Setting", settingName }, { "Info", info } }));
        }

        /// <summary>
        /// Keeps the scheme and well-known public hosts; any other host, each path segment, and a
        /// string that is no absolute URL are replaced by hashes. User info, query and fragment are
        /// dropped.
        /// </summary>
        public static string AnonymizeURL(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string Hash(string s) => s.GetHashCode().ToString("x");
            // When the string is not an absolute URI, the whole string is replaced by its hash, so
            // no part of it is kept.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return Hash(url);
            // A URI with no host, such as a local file URI, keeps its empty host.
            var host = uri.Host == "" || PublicHosts.Any(h => uri.Host.EndsWith(h, StringComparison.OrdinalIgnoreCase)) ? uri.Host : Hash(uri.Host);
            return uri.Scheme + "://" + host + string.Concat(uri.Segments.Select(s => s.Trim('/')).Where(s => s != "").Select(s => "/" + Hash(s)));
        }

        /// <summary>
        /// Remembers the licence so that every event carries its telemetry version.
        /// </summary>
        public static LicenseModel RegisterLicenseInfo(LicenseModel licenseData)
        {
            _license = licenseData;
            CheckForLicenseUpdate();
            // Returns its argument, so the call can wrap a licence as it is assigned.
            return licenseData;
        }

        /// <summary>
        /// The telemetry version depends on the trial state and the last commit, so it is worked
        /// out again after each commit.
        /// </summary>
        public static void CheckForLicenseUpdate()
        {
            try
            {
                // With no registered licence the version is null, and events carry no Version
                // entry.
                _licenseVersion = _license?.TelemetryVersion;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Telemetry.CheckForLicenseUpdate failed: {ex.Message}");
            }
        }

        private static IDictionary<string, string> WithLicense(IProperties properties)
        {
            // Copies the entries into a new dictionary, so adding Version leaves the dictionary
            // the properties object returned unchanged; a null result counts as empty.
            var dict = new Dictionary<string, string>(properties.ToDictionary() ?? new Dictionary<string, string>());
            // Overwrites any Version entry the properties already set.
            if (_licenseVersion != null) dict["Version"] = _licenseVersion;
            return dict;
        }
    }
}
