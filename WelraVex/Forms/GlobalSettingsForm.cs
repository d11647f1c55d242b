/*
 * Edits application-wide settings in a tabbed dialog and writes them to three stores:
 * Settings.CurrentSettings, the Subversion proxy values under the current user's registry, and the
 * global git config. The constructor builds the controls, applies the theme and binds the enum
 * combo boxes. Load then calls LoadSettings, which copies each store into the controls and depends
 * on those bindings already being in place. OK runs SaveSettings, which validates and writes
 * section by section and closes the dialog only when it returns true. The CheckedChanged handlers
 * keep each group's inputs enabled only while the option that governs them is selected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Properties;
using WelraVex.Telemetry;
using Microsoft.Win32;
using LibGit2Sharp;
using WelraVex.Utils;
using System.Threading.Tasks;

namespace WelraVex.Forms
{
    public partial class GlobalSettingsForm : Form
    {
        /// <summary>
        /// Created before InitializeComponent, but NotifyOfEvents is called only after the controls
        /// exist and the theme has been applied.
        /// </summary>
        private Notification _notification;

        /// <summary>
        /// Key path under HKEY_CURRENT_USER. LoadSettings reads it read-only, and SaveSettings
        /// reopens it writable to delete and rewrite the http-proxy values.
        /// </summary>
        private const string subversionServerRegistryPath = @"SOFTWARE\Tigris.org\Subversion\Servers\global\";

        /// <summary>
        /// Opens on tab index 0, which is the "About" page, the first page the designer adds to
        /// tabSettings.
        /// </summary>
        public GlobalSettingsForm() : this(0)
        {
        }

        /// <summary>
        /// startupTabIndex follows the designer's page order: 0 About, 1 Patterns, 2 Diff &amp;
        /// Merge, 3 Subversion, 4 Git, 5 Notifications, 6 Advanced. For example, 4 opens on the Git
        /// page.
        /// </summary>
        public GlobalSettingsForm(int startupTabIndex)
        {
            try
            {
                this._notification = new Notification(this);
                InitializeComponent();
                this.ApplyTheme();
                this._notification.NotifyOfEvents();
                tabSettings.SelectedIndex = startupTabIndex;

                // Each entry is an anonymous {Description, Value} pair sorted by the enum's
                // numeric value. The box shows Description, and SelectedValue yields the enum
                // itself, which LoadSettings assigns and SaveSettings casts back.
                cmbUpdateCheckFrequency.DataSource = Enum.GetValues(typeof(Settings.UpdateCheckFrequency_Type)).Cast<Settings.UpdateCheckFrequency_Type>().Select(x => new { Description = x.GetDescription(), Value = x }).OrderBy(x => x.Value).ToList();
                cmbUpdateCheckFrequency.DisplayMember = "Description";
                cmbUpdateCheckFrequency.ValueMember = "Value";

                cmbCommitReminderFrequency.DataSource = Enum.GetValues(typeof(Settings.ReminderFrequency_Type)).Cast<Settings.ReminderFrequency_Type>().Select(x => new { Description = x.GetDescription(), Value = x }).OrderBy(x => x.Value).ToList();
                cmbCommitReminderFrequency.DisplayMember = "Description";
                cmbCommitReminderFrequency.ValueMember = "Value";

                // Binds the theme box the same way, so LoadSettings can set SelectedValue to a
                // Theme_Type and SaveSettings can cast it back.
                ComboBoxEnumValues<Settings.Theme_Type>(ref cmbTheme);
            }
            catch (Exception ex)
            {
                // A failure anywhere in construction is logged and the form is closed instead of
                // being shown half-built.
                ex.Log("GlobalSettingsForm.Constructor");
                this.Close();
            }
        }

        /// <summary>
        /// Generates an IEnum list for the given combobox.
        /// </summary>
        /// <typeparam name="T">Any type of Enum</typeparam>
        /// <param name="cmb">The combobox to have its DataSource set.</param>
        internal static void ComboBoxEnumValues<T>(ref ComboBox cmb) where T : Enum
        {
            // OrderBy(x => x.Value) sorts by the enum's underlying number, not by its description
            // text. DisplayMember and ValueMember are set after DataSource, and SelectedValue
            // returns the enum value only once ValueMember is "Value".
            cmb.DataSource = Enum.GetValues(typeof(T)).Cast<T>().Select(x => new { Description = x.GetDescription(), Value = x }).OrderBy(x => x.Value).ToList();
            cmb.DisplayMember = "Description";
            cmb.ValueMember = "Value";
        }

        private void GlobalSettingsForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Telemetry for the dialog opening is logged only after the handler finishes
                // without throwing. On failure the catch closes the dialog instead.
                this.GlobalSettingsFormLoad_Handler();
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DialogOpen, nameof(GlobalSettingsForm));
            }
            catch (Exception ex)
            {
                ex.Log("GlobalSettingsForm.GlobalSettingsForm_Load");
                this.Close();
            }
        }

        private void GlobalSettingsFormLoad_Handler()
        {
            // Fills the controls before the dialog's initial folder is chosen, because the choice
            // below reads the loaded txtDiff and txtMerge paths.
            this.LoadSettings();
            // Called directly because assigning Checked the value it already has raises no
            // CheckedChanged event. With the box left unchecked, the diff inputs' enabled state
            // would otherwise never be synced.
            this.chkDiffInternal_CheckedChanged(null, EventArgs.Empty);

            // One dialog serves both browse buttons. It starts at the diff tool's folder if that
            // file exists, otherwise at the merge tool's folder, otherwise at the expanded
            // %programfiles%. For example, with only "C:\Tools\merge.exe" present, it opens in
            // C:\Tools.
            if (File.Exists(this.txtDiff.Text))
            {
                this.dlgBrowse.InitialDirectory = Path.GetDirectoryName(this.txtDiff.Text);
                this.dlgBrowse.FileName = this.txtDiff.Text;
            }
            else if (File.Exists(this.txtMerge.Text))
            {
                this.dlgBrowse.InitialDirectory = Path.GetDirectoryName(this.txtMerge.Text);
                this.dlgBrowse.FileName = this.txtMerge.Text;
            }
            else
            {
                this.dlgBrowse.InitialDirectory = Environment.ExpandEnvironmentVariables("%programfiles%");
            }

            // The default passed here is the same text SaveSettings falls back to when the args
            // box is blank. An exception is only logged, so a failing drop-down never closes the
            // dialog.
            this.cmbDiffArgs.DropDown += (sender, e) =>
            {
                try
                {
                    ((ComboBox)sender).ComboBoxDropDownHandler(DiffViewer.presets, "\"%1\" \"%2\"");
                }
                catch (Exception ex)
                {
                    ex.Log("DropDown");
                }
            };

            this.cmbDiffArgs.DropDownClosed += (sender, e) =>
            {
                try
                {
                    ((ComboBox)sender).ComboBoxDropDownClosedHandler();
                }
                catch (Exception ex)
                {
                    ex.Log("DropDownClosed");
                }
            };

            // Same pattern as the diff args, but with the merge presets and the three-placeholder
            // default that includes %out.
            this.cmbMergeArgs.DropDown += (sender, e) =>
            {
                try
                {
                    ((ComboBox)sender).ComboBoxDropDownHandler(MergeTool.presets, "\"%1\" \"%2\" -o \"%out\"");
                }
                catch (Exception ex)
                {
                    ex.Log("DropDown");
                }
            };

            this.cmbMergeArgs.DropDownClosed += (sender, e) =>
            {
                try
                {
                    ((ComboBox)sender).ComboBoxDropDownClosedHandler();
                }
                catch (Exception ex)
                {
                    ex.Log("DropDownClosed");
                }
            };
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // SaveSettings shows its own message before returning false, so nothing more is
                // reported here. An exception is logged and also leaves the dialog open.
                if (this.SaveSettings())
                {
                    this.Close();
                    return;
                }
                // btnOK carries no DialogResult (Mono closes a modal form as soon as one is set,
                // before Click runs), so a failed validation leaves the dialog open.
            }
            catch (Exception ex)
            {
                ex.Log("GlobalSettingsForm.btnOK_Click");
            }
        }

        /// <summary>
        /// Reads each store independently. The git block has its own try, so a git failure is
        /// logged and the Advanced-tab settings below still load.
        /// </summary>
        private void LoadSettings()
        {
            // Patterns are stored as an array and shown one per line. SaveSettings splits on the
            // same Environment.NewLine, so the two directions round-trip. A null array shows as an
            // empty box.
            this.txtGlobalIgnore.Text = string.Join(Environment.NewLine, Settings.CurrentSettings.GlobalIgnore ?? new string[] { });

            this.chkDiffInternal.Checked = Settings.CurrentSettings.UseInternalDiffViewer;
            // A stored path of "*" is shown as blank. For example, "*" gives "" and "C:\diff.exe"
            // is shown as is.
            this.txtDiff.Text = Settings.CurrentSettings.DiffViewerPath == "*" ? "" : Settings.CurrentSettings.DiffViewerPath;
            this.cmbDiffArgs.Text = Settings.CurrentSettings.DiffViewerArgs;

            this.txtMerge.Text = Settings.CurrentSettings.MergeToolPath == "*" ? "" : Settings.CurrentSettings.MergeToolPath;
            this.cmbMergeArgs.Text = Settings.CurrentSettings.MergeToolArgs;

            this.chkCheckForUpdates.Checked = Settings.CurrentSettings.UpdateCheckEnabled;
            // There is no radio button for None, so None and any unlisted value select the
            // system-proxy option. Checking a radio raises its CheckedChanged handler, which
            // enables that option's inputs.
            switch (Settings.CurrentSettings.UpdateProxyChoice)
            {
                case Settings.ProxyChoice.Manual:
                    this.rdoUpdateProxyManual.Checked = true;
                    break;
                case Settings.ProxyChoice.URL:
                    this.rdoUpdateProxyURL.Checked = true;
                    break;
                case Settings.ProxyChoice.None:
                case Settings.ProxyChoice.System:
                default:
                    this.rdoUpdateProxySystem.Checked = true;
                    break;
            }
            this.txtUpdateProxyIP.Text = Settings.CurrentSettings.UpdateProxyIP;
            // The designer limits this box to 1–65535. A stored port outside that range makes the
            // assignment throw, and the Load handler then logs the error and closes the dialog.
            this.numUpdateProxyPort.Value = Settings.CurrentSettings.UpdateProxyPort;
            switch (Settings.CurrentSettings.UpdateProxyType)
            {
                case Settings.ProxyType.SOCKS4:
                    this.rdoUpdateProxyType4.Checked = true;
                    break;
                case Settings.ProxyType.SOCKS5:
                    this.rdoUpdateProxyType5.Checked = true;
                    break;
                case Settings.ProxyType.HTTP:
                default:
                    this.rdoUpdateProxyTypeHTTP.Checked = true;
                    break;
            }
            this.txtUpdateProxyURL.Text = Settings.CurrentSettings.UpdateProxyURL;
            // Works only because the constructor bound these boxes to {Description, Value} lists,
            // so SelectedValue matches an enum value.
            this.cmbUpdateCheckFrequency.SelectedValue = Settings.CurrentSettings.UpdateCheckFrequency;
            this.cmbCommitReminderFrequency.SelectedValue = Settings.CurrentSettings.CommitReminderFrequency;

            // Opened read-only. OpenSubKey returns null when the key does not exist, and that case
            // counts as no proxy.
            using (RegistryKey serverKey = Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath))
            {
                // The proxy is treated as enabled only when a host value is present. The other
                // values are read only in that case, so without a host the group keeps its
                // designer defaults.
                if ((serverKey == null) ||
                    (serverKey.GetValue("http-proxy-host") == null))
                {
                    this.chkSubversionProxyEnable.Checked = false;
                }
                else
                {
                    this.chkSubversionProxyEnable.Checked = true;
                    this.txtSubversionProxyServerAddress.Text = serverKey.GetValue("http-proxy-host")?.ToString() ?? "";
                    this.txtSubversionProxyPassword.Text = serverKey.GetValue("http-proxy-password")?.ToString() ?? "";
                    int port = 0;
                    // TryParse leaves 0 when parsing fails, and the value is clamped to the box's
                    // range. For example, "70000" becomes 65535 and "abc" becomes 0. A port of 0
                    // is shown as blank text, which SaveSettings then skips writing.
                    int.TryParse((serverKey.GetValue("http-proxy-port")?.ToString() ?? "0"), out port);
                    this.numSubversionProxyServerPort.Value = Math.Min(this.numSubversionProxyServerPort.Maximum, Math.Max(this.numSubversionProxyServerPort.Minimum, port));
                    if (port == 0) { this.numSubversionProxyServerPort.Text = ""; }
                    int timeout = 0;
                    // Same parse, clamp and blank-on-zero handling as the port. For example, a
                    // stored "30" shows 30 and a missing value shows an empty box.
                    int.TryParse((serverKey.GetValue("http-timeout")?.ToString() ?? "0"), out timeout);
                    this.numSubversionProxyServerTimeout.Value = Math.Min(this.numSubversionProxyServerTimeout.Maximum, Math.Max(this.numSubversionProxyServerTimeout.Minimum, timeout));
                    if (timeout == 0) { this.numSubversionProxyServerTimeout.Text = ""; }
                    this.txtSubversionProxyUsername.Text = serverKey.GetValue("http-proxy-username")?.ToString() ?? "";
                    this.txtSubversionProxyExceptions.Text = serverKey.GetValue("http-proxy-exceptions")?.ToString() ?? "";
                }
            }

            try
            {
                // The temporary repository exists only to reach libgit2's config API. Every read
                // here is at ConfigurationLevel.Global, and the repository is disposed at the end
                // of the block.
                using (var tmpRepo = new DummyGitRepo())
                {
                    this.txtGitUserInfoName.Text = tmpRepo.Repo.Config.Get<string>("user.name", ConfigurationLevel.Global)?.Value ?? "";
                    this.txtGitUserInfoEmail.Text = tmpRepo.Repo.Config.Get<string>("user.email", ConfigurationLevel.Global)?.Value ?? "";

                    Uri curGitProxy;
                    if (tmpRepo.TryGetGlobalProxy(out curGitProxy))
                    {
                        this.numGitProxyPort.Value = curGitProxy.Port;

                        this.txtGitProxyAddress.Text = curGitProxy.Host;
                        if (curGitProxy.GetLeftPart(UriPartial.Scheme) != "http://")
                        {
                            this.txtGitProxyAddress.Text = curGitProxy.GetLeftPart(UriPartial.Scheme) + this.txtGitProxyAddress.Text;
                        }

                        curGitProxy.GetUsernamePassword(out string username, out string password);
                        this.txtGitProxyUsername.Text = username;
                        this.txtGitProxyPassword.Text = password;

                        // The designer starts this box checked, so when a proxy is found it stays
                        // checked whether or not a username is present.
                        if (!string.IsNullOrWhiteSpace(this.txtGitProxyUsername.Text))
                        {
                            this.chkGitProxyEnable.Checked = true;
                        }
                    }
                    else
                    {
                        // With no global proxy, the box is unchecked and every proxy field is
                        // cleared. SaveSettings then unsets http.proxy unless the user re-enables
                        // it.
                        this.chkGitProxyEnable.Checked = false;
                        this.numGitProxyPort.Text = "";
                        this.numGitProxyPort.Value = 0;
                        this.txtGitProxyAddress.Text = "";
                        this.txtGitProxyPassword.Text = "";
                        this.txtGitProxyUsername.Text = "";
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("LoadSettings-Git", handle: false);
            }

            this.chkFileNameLegacyEncoding.Checked = Settings.CurrentSettings.FileNameLegacyEncoding;
            this.chkGitAlwaysNormalizeLineEndings.Checked = Settings.CurrentSettings.GitAlwaysNormalizeLineEndings;

            this.numMaxSqlConnections.Value = Settings.CurrentSettings.MaxSqlConnections;
            this.chkUseAGNameForServerName.Checked = Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName;
            this.chkScriptInBulk.Checked = Settings.CurrentSettings.ScriptInBulk;
            this.cmbTheme.SelectedValue = Settings.CurrentSettings.Theme;

            // Every item's text ("Success", "Info", "Warning", "Error", "Cancel") is parsed by
            // name into OperationResult_Type. Item text must match an enum member exactly, or
            // Enum.Parse throws.
            for (int i = 0; i < this.chkAutoClose.Items.Count; i++)
            {
                object item = this.chkAutoClose.Items[i];
                Settings.OperationResult_Type result = (Settings.OperationResult_Type)Enum.Parse(typeof(Settings.OperationResult_Type), item.ToString());
                this.chkAutoClose.SetItemCheckState(i, Settings.CurrentSettings.AutoCloseOnResult.Contains(result) ? CheckState.Checked : CheckState.Unchecked);
            }

            this.chkUndoQuickNonTable.Checked = Settings.CurrentSettings.UndoQuick;
        }

        /// <summary>
        /// Sections are assigned to Settings.CurrentSettings in order, and validation can stop
        /// partway. A false return means Settings.Save is never reached, although sections above
        /// the failing check have already been assigned in memory.
        /// </summary>
        private bool SaveSettings()
        {
            // StringSplitOptions.None keeps empty lines. For example, "a", "", "b" on three lines
            // becomes a three-element array. The telemetry detail is that element count.
            var globalIgnore = this.txtGlobalIgnore.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            Telemetry.Telemetry.LogIfSettingChanged(string.Join("", Settings.CurrentSettings.GlobalIgnore ?? new string[] { }), string.Join("", globalIgnore), nameof(Settings.CurrentSettings.GlobalIgnore), $"{globalIgnore.Length}");
            Settings.CurrentSettings.GlobalIgnore = globalIgnore;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.UseInternalDiffViewer,this.chkDiffInternal.Checked, nameof(Settings.CurrentSettings.UseInternalDiffViewer), $"Changed: {(this.chkDiffInternal.Checked ? "true" : "false")}");
            Settings.CurrentSettings.UseInternalDiffViewer = this.chkDiffInternal.Checked;

            // Telemetry compares the paths with "*" removed, but the stored value is only trimmed.
            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.DiffViewerPath?.Replace("*", ""), this.txtDiff.Text.Replace("*", "").Trim(), nameof(Settings.CurrentSettings.DiffViewerPath), "Changed");

            Settings.CurrentSettings.DiffViewerPath = this.txtDiff.Text.Trim();
            // Blank args fall back to "\"%1\" \"%2\"", the same default the drop-down handler in
            // Load is given.
            Settings.CurrentSettings.DiffViewerArgs = string.IsNullOrWhiteSpace(this.cmbDiffArgs.Text) ? "\"%1\" \"%2\"" : this.cmbDiffArgs.Text;

            // An unconfigured viewer triggers auto-detection instead of validation. A configured
            // one must have args containing both %1 and %2 and an executable that can be found.
            // For example, "%1 %2" passes and "\"%1\"" is rejected.
            if (!DiffViewer.IsConfigured())
            {
                DiffViewer.AutoDetectInstalled();
            }
            else
            {
                if (!Settings.CurrentSettings.DiffViewerArgs.Contains("%1") || !Settings.CurrentSettings.DiffViewerArgs.Contains("%2"))
                {
                    // Don't allow save
                    Common.ShowErrorMessageBox($"Diff viewer arguments must contain \"%1\" and \"%2\" for WelraVex to supply input file paths at runtime");
                    return false;
                }
                if (!DiffViewer.IsFound())
                {
                    Common.ShowErrorMessageBox("Diff viewer executable not found");
                    return false;
                }
            }

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.MergeToolPath?.Replace("*", ""), this.txtMerge.Text.Replace("*", "").Trim(), nameof(Settings.CurrentSettings.MergeToolPath), "Changed");

            // Mirrors the diff viewer checks. %out is not required, because the merge help label
            // says %2 is watched for output when %out is omitted.
            Settings.CurrentSettings.MergeToolPath = this.txtMerge.Text.Trim();

            Settings.CurrentSettings.MergeToolArgs = string.IsNullOrWhiteSpace(this.cmbMergeArgs.Text) ? "\"%1\" \"%2\" -o \"%out\"" : this.cmbMergeArgs.Text;

            if (!MergeTool.IsConfigured())
            {
                MergeTool.AutoDetectInstalled();
            }
            else
            {
                if (!Settings.CurrentSettings.MergeToolArgs.Contains("%1") || !Settings.CurrentSettings.MergeToolArgs.Contains("%2"))
                {
                    // Don't allow save
                    Common.ShowErrorMessageBox($"Merge tool arguments must contain \"%1\" and \"%2\" for WelraVex to supply input file paths at runtime");
                    return false;
                }
                if (!MergeTool.IsFound())
                {
                    Common.ShowErrorMessageBox("Merge tool executable not found");
                    return false;
                }
            }

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.UpdateCheckEnabled, this.chkCheckForUpdates.Checked, nameof(Settings.CurrentSettings.UpdateCheckEnabled), this.chkCheckForUpdates.Checked.ToString());
            // Captured before the radio choice overwrites it, so the telemetry call below can
            // compare the old and new choice.
            var originalProxyChoice = Settings.CurrentSettings.UpdateProxyChoice;
            Settings.CurrentSettings.UpdateCheckEnabled = this.chkCheckForUpdates.Checked;
            if (this.rdoUpdateProxyManual.Checked)
            {
                if (string.IsNullOrWhiteSpace(this.txtUpdateProxyIP.Text))
                {
                    Common.ShowWarningMessageBox("Please enter a proxy URL/path or select a different proxy type");
                    return false;
                }
                Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.Manual;
            }
            else if (this.rdoUpdateProxyURL.Checked)
            {
                if (!Uri.IsWellFormedUriString(this.txtUpdateProxyURL.Text, UriKind.Absolute))
                {
                    Common.ShowWarningMessageBox("Please enter a valid proxy URL or select a different proxy type");
                    return false;
                }
                Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.URL;
            }
            else if (this.rdoUpdateProxySystem.Checked)
            {
                Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.System;
            }

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.UpdateProxyChoice, originalProxyChoice, nameof(Settings.CurrentSettings.UpdateProxyChoice), Settings.CurrentSettings.UpdateProxyChoice.ToString());
            // Address, URL, port and type are saved whatever option is chosen, so switching back
            // to an option restores what was last typed for it.
            Settings.CurrentSettings.UpdateProxyURL = this.txtUpdateProxyURL.Text;
            Settings.CurrentSettings.UpdateProxyIP = this.txtUpdateProxyIP.Text;
            Settings.CurrentSettings.UpdateProxyPort = (int)this.numUpdateProxyPort.Value;
            if (this.rdoUpdateProxyType4.Checked)
            {
                Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.SOCKS4;
            }
            else if (this.rdoUpdateProxyType5.Checked)
            {
                Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.SOCKS5;
            }
            else if (this.rdoUpdateProxyTypeHTTP.Checked)
            {
                Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.HTTP;
            }

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.UpdateCheckFrequency, (Settings.UpdateCheckFrequency_Type)this.cmbUpdateCheckFrequency.SelectedValue, nameof(Settings.CurrentSettings.UpdateCheckFrequency), ((Settings.UpdateCheckFrequency_Type)this.cmbUpdateCheckFrequency.SelectedValue).ToString());
            Settings.CurrentSettings.UpdateCheckFrequency = (Settings.UpdateCheckFrequency_Type)this.cmbUpdateCheckFrequency.SelectedValue;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.CommitReminderFrequency, (Settings.ReminderFrequency_Type)this.cmbCommitReminderFrequency.SelectedValue, nameof(Settings.CurrentSettings.CommitReminderFrequency), ((Settings.ReminderFrequency_Type)this.cmbCommitReminderFrequency.SelectedValue).ToString());
            Settings.CurrentSettings.CommitReminderFrequency = (Settings.ReminderFrequency_Type)this.cmbCommitReminderFrequency.SelectedValue;

            // Opened writable, and every known proxy value is removed first. The enabled block
            // below then writes back only the current non-blank values, so unchecking the option
            // leaves no proxy values behind.
            using (RegistryKey serverKey = Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath, true))
            {
                DeleteValueIfPresent(serverKey, "http-proxy-host");
                DeleteValueIfPresent(serverKey, "http-proxy-password");
                DeleteValueIfPresent(serverKey, "http-proxy-port");
                DeleteValueIfPresent(serverKey, "http-timeout");
                DeleteValueIfPresent(serverKey, "http-proxy-username");
                DeleteValueIfPresent(serverKey, "http-proxy-exceptions");
            }

            // A blank address forces the proxy off. A port of 0 becomes blank text so
            // SetValueIfAny skips writing it.
            if (string.IsNullOrWhiteSpace(this.txtSubversionProxyServerAddress.Text))
            {
                this.chkSubversionProxyEnable.Checked = false;
            }
            if (this.numSubversionProxyServerPort.Value == 0)
            {
                this.numSubversionProxyServerPort.Text = "";
            }
            if (this.chkSubversionProxyEnable.Checked)
            {
                // The first read-only open only tests whether the key exists and creates it if
                // not. The writable open that follows therefore always finds the key.
                using (RegistryKey serverKey = Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath))
                {
                    if (serverKey == null)
                    {
                        Registry.CurrentUser.CreateSubKey(subversionServerRegistryPath);
                    }
                }
                using (RegistryKey serverKey = Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath, true))
                {
                    // All values are stored as strings taken from the control text. For example,
                    // port 8080 is written as "8080", and blank fields are left unset.
                    SetValueIfAny(serverKey, "http-proxy-host", this.txtSubversionProxyServerAddress.Text);
                    SetValueIfAny(serverKey, "http-proxy-password", this.txtSubversionProxyPassword.Text);
                    SetValueIfAny(serverKey, "http-proxy-port", this.numSubversionProxyServerPort.Text);
                    SetValueIfAny(serverKey, "http-timeout", this.numSubversionProxyServerTimeout.Text);
                    SetValueIfAny(serverKey, "http-proxy-username", this.txtSubversionProxyUsername.Text);
                    SetValueIfAny(serverKey, "http-proxy-exceptions", this.txtSubversionProxyExceptions.Text);
                }
            }

            // Passed to ex.Log in the catch below along with any git exception.
            bool gitConfigChanged = false;
            try
            {
                if (string.IsNullOrWhiteSpace(this.txtGitProxyAddress.Text))
                {
                    this.chkGitProxyEnable.Checked = false;
                }
                if (this.numGitProxyPort.Value == 0)
                {
                    this.numGitProxyPort.Text = "";
                }
                using (var tmpRepo = new DummyGitRepo())
                {
                    // When libgit2 has no global search path, the user profile is used. The first
                    // existing .gitconfig wins. If none exists, the search path equal to the user
                    // profile is sorted first (the true key sorts ahead under OrderByDescending),
                    // and .gitconfig is placed there.
                    if (!GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global).Any()) { GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Global, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); }
                    string globConfig = GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global).Select(x => Path.Combine(x, ".gitconfig")).FirstOrDefault(x => File.Exists(x)) ?? Path.Combine(GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global).OrderByDescending(x => x.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)).First(), ".gitconfig");

                    // An empty file is created so that Set and Unset at the Global level have a
                    // file to act on.
                    if (!File.Exists(globConfig))
                    {
                        File.WriteAllText(globConfig, "");
                    }

                    var curUserName = tmpRepo.Repo.Config.Get<string>("user.name", ConfigurationLevel.Global)?.Value ?? "";
                    var curUserEmail = tmpRepo.Repo.Config.Get<string>("user.email", ConfigurationLevel.Global)?.Value ?? "";
                    var newUserName = this.txtGitUserInfoName.Text.Trim();
                    var newUserEmail = this.txtGitUserInfoEmail.Text.Trim();
                    Telemetry.Telemetry.LogIfSettingChanged(curUserName, newUserName, "GitConfigName", $"{!string.IsNullOrWhiteSpace(newUserName)}");
                    Telemetry.Telemetry.LogIfSettingChanged(curUserEmail, newUserEmail, "GitConfigEmail", $"{!string.IsNullOrWhiteSpace(newUserEmail)}");
                    // User name and email are written only when they differ from the current
                    // values, and an empty new value unsets the key instead of storing "".
                    if (curUserName != newUserName)
                    {
                        gitConfigChanged = true;
                        if (string.IsNullOrEmpty(newUserName))
                        {
                            tmpRepo.Repo.Config.Unset("user.name", ConfigurationLevel.Global);
                        }
                        else
                        {
                            tmpRepo.Repo.Config.Set("user.name", newUserName, ConfigurationLevel.Global);
                        }
                    }
                    if (curUserEmail != newUserEmail)
                    {
                        gitConfigChanged = true;
                        if (string.IsNullOrEmpty(newUserEmail))
                        {
                            tmpRepo.Repo.Config.Unset("user.email", ConfigurationLevel.Global);
                        }
                        else
                        {
                            tmpRepo.Repo.Config.Set("user.email", newUserEmail, ConfigurationLevel.Global);
                        }
                    }

                    // When the proxy is disabled, http.proxy is unset on every save, whether or
                    // not it was set before.
                    if (!this.chkGitProxyEnable.Checked)
                    {
                        gitConfigChanged = true;
                        tmpRepo.Repo.Config.Unset("http.proxy", ConfigurationLevel.Global);
                    }
                    else
                    {
                        // Credentials are percent-escaped so reserved characters cannot break the
                        // URI. For example, "p@ss" becomes "p%40ss".
                        var encodedUsername = Uri.EscapeDataString(this.txtGitProxyUsername.Text);
                        var encodedPassword = Uri.EscapeDataString(this.txtGitProxyPassword.Text);

                        string proxyUrl = this.txtGitProxyAddress.Text;
                        string proxyUri = "";
                        if (proxyUrl.Contains("//"))
                        {
                            var proto = proxyUrl.Split('/')[0] + "//";
                            proxyUri += proto;
                            proxyUrl = proxyUrl.Replace(proto, "");
                        }
                        else
                        {
                            proxyUri += "http://";
                        }

                        // User info is added only when both escaped username and password are
                        // non-blank. A username alone is dropped.
                        if (!string.IsNullOrWhiteSpace(encodedUsername) && !string.IsNullOrWhiteSpace(encodedPassword))
                        {
                            proxyUri += $"{encodedUsername}:{encodedPassword}@";
                        }
                        proxyUri += proxyUrl;
                        if (!string.IsNullOrWhiteSpace(this.numGitProxyPort.Text))
                        {
                            proxyUri += $":{this.numGitProxyPort.Text}";
                        }

                        // A malformed result aborts the save before anything is written to the
                        // Advanced settings or Settings.Save is called. Returning from inside the
                        // using block still disposes the repository.
                        if (Uri.IsWellFormedUriString(proxyUri, UriKind.Absolute))
                        {
                            gitConfigChanged = true;
                            tmpRepo.Repo.Config.Set("http.proxy", proxyUri, ConfigurationLevel.Global);
                        }
                        else
                        {
                            Common.ShowErrorMessageBox($"Not a valid http URI: {proxyUri}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A git exception is logged and the save continues with the remaining settings, so
                // it does not stop the dialog from closing.
                ex.Log("GlobalSettingsForm.SaveSettings.Git", null, gitConfigChanged);
            }

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.FileNameLegacyEncoding, this.chkFileNameLegacyEncoding.Checked, nameof(Settings.CurrentSettings.FileNameLegacyEncoding), this.chkFileNameLegacyEncoding.Checked.ToString());
            Settings.CurrentSettings.FileNameLegacyEncoding = this.chkFileNameLegacyEncoding.Checked;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.GitAlwaysNormalizeLineEndings, this.chkGitAlwaysNormalizeLineEndings.Checked, nameof(Settings.CurrentSettings.GitAlwaysNormalizeLineEndings), this.chkGitAlwaysNormalizeLineEndings.Checked.ToString());
            Settings.CurrentSettings.GitAlwaysNormalizeLineEndings = this.chkGitAlwaysNormalizeLineEndings.Checked;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.MaxSqlConnections, (int)this.numMaxSqlConnections.Value, nameof(Settings.CurrentSettings.MaxSqlConnections), this.numMaxSqlConnections.Value.ToString());
            Settings.CurrentSettings.MaxSqlConnections = (int)this.numMaxSqlConnections.Value;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName, this.chkUseAGNameForServerName.Checked, nameof(Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName), this.chkUseAGNameForServerName.Checked.ToString());
            Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName = this.chkUseAGNameForServerName.Checked;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.ScriptInBulk, this.chkScriptInBulk.Checked, nameof(Settings.CurrentSettings.ScriptInBulk), this.chkScriptInBulk.Checked.ToString());
            Settings.CurrentSettings.ScriptInBulk = this.chkScriptInBulk.Checked;

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.Theme, (Settings.Theme_Type)this.cmbTheme.SelectedValue, nameof(Settings.CurrentSettings.Theme), ((Settings.Theme_Type)this.cmbTheme.SelectedValue).ToString());
            Settings.CurrentSettings.Theme = (Settings.Theme_Type)this.cmbTheme.SelectedValue;

            // Both sides are sorted and joined by name, for example "Error,Success", so reordering
            // alone does not register as a change.
            var curAutoCloseOnResult = String.Join(",", Settings.CurrentSettings.AutoCloseOnResult.OrderBy(x => x));
            var newAutoCloseOnResult = String.Join(",", this.chkAutoClose.CheckedItems.Cast<string>().OrderBy(x => x));
            Telemetry.Telemetry.LogIfSettingChanged(curAutoCloseOnResult, newAutoCloseOnResult, nameof(Settings.CurrentSettings.AutoCloseOnResult), newAutoCloseOnResult);
            // Stored as enums parsed from the checked item text, in alphabetical order of that
            // text.
            Settings.CurrentSettings.AutoCloseOnResult = this.chkAutoClose.CheckedItems.Cast<string>().OrderBy(x => x).Select(x => (Settings.OperationResult_Type)Enum.Parse(typeof(Settings.OperationResult_Type), x)).ToArray();

            Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.UndoQuick, this.chkUndoQuickNonTable.Checked, nameof(Settings.CurrentSettings.UndoQuick), this.chkUndoQuickNonTable.Checked.ToString());
            Settings.CurrentSettings.UndoQuick = this.chkUndoQuickNonTable.Checked;

            // Reached only when every validation above passed, so this is the only point where all
            // sections are persisted together.
            Settings.Save();
            return true;
        }

        /// <summary>
        /// A blank value leaves the name absent, which works together with the delete-all step
        /// before it. The key is assumed to be non-null here.
        /// </summary>
        private void SetValueIfAny(RegistryKey key, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { return; }
            key.SetValue(name, value);
        }

        /// <summary>
        /// Tolerates a missing key and a missing value. RegistryKey.DeleteValue(string) throws when
        /// the name is absent, which the GetValue check prevents.
        /// </summary>
        private static void DeleteValueIfPresent(RegistryKey key, string name)
        {
            if (key == null) { return; }
            if (key.GetValue(name) == null) { return; }
            key.DeleteValue(name);
        }

        /// <summary>
        /// Closes without calling SaveSettings, so every edit made in the dialog is discarded.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// Only the update proxy group and the check frequency follow this box. The commit reminder
        /// stays editable either way.
        /// </summary>
        private void chkCheckForUpdates_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                this.grpUpdateProxy.Enabled = this.chkCheckForUpdates.Checked;
                this.cmbUpdateCheckFrequency.Enabled = this.chkCheckForUpdates.Checked;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// Radio buttons raise CheckedChanged both when checked and when unchecked, so this single
        /// handler also disables the manual inputs when another option is chosen.
        /// </summary>
        private void rdoUpdateProxyManual_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                this.txtUpdateProxyIP.Enabled = this.rdoUpdateProxyManual.Checked;
                this.lblUpdateProxyManualPort.Enabled = this.rdoUpdateProxyManual.Checked;
                this.numUpdateProxyPort.Enabled = this.rdoUpdateProxyManual.Checked;
                this.pnlUpdateProxyManualType.Enabled = this.rdoUpdateProxyManual.Checked;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void rdoUpdateProxyURL_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Same on/off pattern as the manual option, applied to the URL box alone.
                this.txtUpdateProxyURL.Enabled = this.rdoUpdateProxyURL.Checked;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private async void btnUpdates_Click(object sender, EventArgs e)
        {
            try
            {
                // The button is disabled while the check is awaited so it cannot start overlapping
                // checks. The finally block re-enables it even after an exception.
                this.btnUpdates.Enabled = false;
                await btnUpdates_Click_Handler();
            }
            catch (Exception ex)
            {
                ex.Log("GlobalSettingsForm.btnUpdates_Click");
            }
            finally
            {
                this.btnUpdates.Enabled = true;
            }
        }

        private static async Task btnUpdates_Click_Handler()
        {
            // An empty result means there is no new version text. In that case the update status
            // decides between the connection-problem message and the up-to-date message.
            string newVersion = await UpdateCheck.GetNewVersionText(false);
            if (string.IsNullOrEmpty(newVersion))
            {
                if (UpdateCheck.UpdateStatus == UpdateCheck.UpdateStatus_Type.Vist_Website)
                {
                    // Failed to connect
                    Common.ShowInfoMessageBox("There has been a problem communicating with the update server.  Please try again later.");
                }
                else
                {
                    Common.ShowInfoMessageBox("WelraVex is up to date");
                }
            }
            else
            {
                Common.ShowInfoMessageBox(newVersion);
            }
        }

        /// <summary>
        /// Cancel is the default button. The method returns true only when the user explicitly
        /// presses OK.
        /// </summary>
        private bool ConfirmValue(string message) => MessageBox.Show(message, "Confirm value", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK;

        private void chkSubversionProxyEnable_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Enables the proxy group whenever the checkbox is checked. LoadSettings and
                // SaveSettings set the checkbox, so this handler also runs at those points.
                this.grpSubversionProxy.Enabled = this.chkSubversionProxyEnable.Checked;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void btnSubversionProxySettingsFileEdit_Click(object sender, EventArgs e)
        {
            try
            {
                // The path is the servers file in the Subversion folder under the roaming
                // application data folder. It is opened in Notepad only if the file already
                // exists.
                string subversionServers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Subversion", "servers");
                if (!File.Exists(subversionServers))
                {
                    Common.ShowWarningMessageBox("Subversion servers file does not exist");
                    return;
                }
                Process.Start("notepad.exe", subversionServers);
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void numSubversionProxyServerPort_Enter(object sender, EventArgs e)
        {
            try
            {
                // Selects the whole text on entry so that typing replaces a blank or old port
                // instead of appending to it.
                this.numSubversionProxyServerPort.Select(0, this.numSubversionProxyServerPort.Text.Length);
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void numSubversionProxyServerTimeout_Enter(object sender, EventArgs e)
        {
            try
            {
                // Same select-all-on-entry behavior as the port box.
                this.numSubversionProxyServerTimeout.Select(0, this.numSubversionProxyServerTimeout.Text.Length);
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void chkGitProxyEnable_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                this.grpGitProxySettings.Enabled = this.chkGitProxyEnable.Checked;
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void numGitProxyPort_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                // Selects the whole text after each value change, so the next digit typed replaces
                // it.
                this.numGitProxyPort.Select(0, this.numGitProxyPort.Text.Length);
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void btnDiffBrowse_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.dlgBrowse.ShowDialog() == DialogResult.OK)
                {
                    // The chosen file is copied to the text box, and the initial folder set during
                    // Load is cleared so it no longer overrides later browsing.
                    this.txtDiff.Text = this.dlgBrowse.FileName;
                    this.dlgBrowse.InitialDirectory = null;
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void btnMergeBrowse_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.dlgBrowse.ShowDialog() == DialogResult.OK)
                {
                    // Same as the diff browse button, but fills the merge tool path.
                    this.txtMerge.Text = this.dlgBrowse.FileName;
                    this.dlgBrowse.InitialDirectory = null;
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void lnkIgnoreDocs_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Common.OpenUrl("https://www.product.example/help/documentation/global-settings/global-ignore-patterns/");
                // The link click is logged under the LicenseFormLink type with the detail
                // "GitIgnore".
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseFormLink, "GitIgnore");
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private void GlobalSettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Logs every close, whether by OK, Cancel or other means, with its reason. For
            // example, "GlobalSettingsForm.UserClosing".
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DialogClose, $"{nameof(GlobalSettingsForm)}.{e.CloseReason}");
        }

        /// <summary>
        /// The path, browse, args and help controls are enabled only while the internal viewer is
        /// not selected. Load also calls this handler directly to sync the initial state.
        /// </summary>
        private void chkDiffInternal_CheckedChanged(object sender, EventArgs e)
        {
            this.txtDiff.Enabled = !this.chkDiffInternal.Checked;
            this.btnDiffBrowse.Enabled = !this.chkDiffInternal.Checked;
            this.cmbDiffArgs.Enabled = !this.chkDiffInternal.Checked;
            this.lblDiffArgs.Enabled = !this.chkDiffInternal.Checked;
            this.lblDiffPath.Enabled = !this.chkDiffInternal.Checked;
            this.lblDiffHelp.Enabled = !this.chkDiffInternal.Checked;
        }
    }
}
