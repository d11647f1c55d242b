/*
 * Runs the modal dialog that connects a database to a Git, Subversion or plain-folder repository,
 * and lets the user edit or remove an existing connection. The constructor fills the controls from
 * the database context and any saved ConnectionInfo. Clicking OK disables the buttons and gives
 * ForwardWorkingDirectoryPathIfNecessary a chance to rewrite the path or switch the type. It then
 * snapshots the controls into FormDataForSave and passes that to the static Save, which validates
 * the root folder, tests the connection with retries, cleans the path and writes the
 * ConnectionInfo. For a Git connection with no valid local repository, a clone runs behind a
 * progress window before the dialog closes with OK. The Advanced panel edits commands, the folder
 * layout and stored credentials, and offers a fuzzy search over the captions of this dialog and
 * the global settings dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelraVex.VCS;
using WelraVex.Utils;
using WelraVex.Telemetry;
using WelraVex.Utils.Toasts;
using WelraVex.Utils.Toasts.Logic;
using WelraVex.Extensions;
using System.ComponentModel;

namespace WelraVex.Forms
{
    /// <summary>
    /// Dialog box that appears on creation of new database connection
    /// </summary>
    internal partial class SettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created from this form before the designer controls exist; NotifyOfEvents is called on
        /// it once the theme has been applied.
        /// </summary>
        private readonly Notification _notification;
        /// <summary>
        /// Started in the constructor. Its Elapsed value is attached to each connection-setup
        /// telemetry event, so it measures time since the dialog opened, not since the last action.
        /// </summary>
        private readonly Stopwatch _userSetupTimer;
        /// <summary>
        /// The database being connected. It is shown read-only in the constructor and passed to
        /// ConnectionInfo.Load and Add and to telemetry.
        /// </summary>
        private readonly Database.DatabaseContext _dbCtx;
        /// <summary>
        /// Bound as the DataSource of lstCustomCommands, so adding, removing or replacing an item
        /// here updates the list box. The constructor replaces it with the saved commands before
        /// binding; a replacement after binding would leave the list box showing the old list.
        /// </summary>
        private BindingList<ConnectionInfo.CustomCommand> _customCommands = new BindingList<ConnectionInfo.CustomCommand>();

        /// <summary>
        /// The control that had focus when ToggleButtons disabled the buttons; it is restored and
        /// cleared when they are re-enabled.
        /// </summary>
        private Control hadFocus;

        /// <summary>
        /// ListView column width sentinels. A width of -1 sizes a column to its widest item, and -2
        /// sizes it to its header or, for the rightmost column, stretches it to fill the remaining
        /// width.
        /// </summary>
        private const int AUTOSIZE_COLUMN_MAGIC_NUMBER = -1;
        private const int AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER = -2;

        /// <summary>
        /// Raw root folder text as entered. Read it through RootDirectory to get the normalized
        /// name that is displayed and saved.
        /// </summary>
        private string _rootDirectory = "WelraVex";
        private string RootDirectory {
            get
            {
                // A blank or whitespace-only value falls back to "WelraVex", and inner whitespace
                // is stripped. For example, " SQL Files " yields "SQLFiles". The backing field
                // keeps the raw text.
                return (string.IsNullOrWhiteSpace(_rootDirectory) ? "WelraVex" : _rootDirectory.RemoveWhitespace());
            }
            // Stores the raw value, mirrors it into the combo box, and refreshes the preview
            // label, which shows the normalized name.
            set
            {
                _rootDirectory = value;

                cmbRootDirectory.Text = _rootDirectory;
                SetWillBeText();
            }
        }

        /// <summary>
        /// Command templates offered in the after-save drop-down; %dbpath and %message are the
        /// placeholders named in the tooltip set in SettingsForm_Load. ForwardWDP_Git selects the
        /// first entry whose Args contain the git commit text.
        /// </summary>
        private readonly List<TextPreset> AFTER_SAVE_PRESETS = new List<TextPreset>()
        {
            new TextPreset { Name = "Git commit (local only)", Args = "(git add %dbpath) & (git commit -o \"%dbpath\" -m \"%message\")" },
            new Extensions.TextPreset { Name = "Mercurial commit (local only)", Args = "hg commit %dbpath -A -m \"%message\"" },
            new Extensions.TextPreset { Name = "Subversion commit", Args = "(svn add %dbpath --force) & (for /F \"tokens=* delims=! \" %A in ('svn status %dbpath ^| findstr /R \"^!\"') do (svn delete \"%A\")) & (svn commit %dbpath -m \"%message\") & (svn update %dbpath)" },
            new Extensions.TextPreset { Name = "Subversion commit and release my locks", Args = "(svn add %dbpath --force) & (for /F \"tokens=* delims=! \" %A in ('svn status %dbpath ^| findstr /R \"^!\"') do (svn delete \"%A\")) & (svn commit %dbpath -m \"%message\") & (svn update %dbpath) & powershell -command \"(svn status \\\"%dbpath\\\" -u --quiet) | foreach{if($_ -match ' K '){ svn unlock $_.Split()[-1]}}\"" },
            new Extensions.TextPreset { Name = "Team Foundation Server check-in", Args = "(tf reconcile %dbpath /recursive /noprompt /promote /adds /deletes) & (tf checkin %dbpath /recursive /noprompt /comment:\"%message\")" },
        };

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="dbCtx">
        /// Database context object representing new database connection receiving version control
        /// </param>
        /// <remarks>
        /// Dialog will prompt developer to either <br/>
        /// 1. URL of Subversion repository, or<br/>
        /// 2. Write to folder containing local or remote repository, or<br/>
        /// 3. Cancel the dialog.<br/>
        /// Version control connection details will be updated in the database context object
        /// when either of the save buttons are used.<br/>
        /// Dialog will report failure to the developer if he/she attempts to save using an invalid
        /// URL
        /// </remarks>
        public SettingsForm(Database.DatabaseContext dbCtx)
        {
            // Every step below runs inside one try. If any step throws, the catch logs the error
            // and cancels the dialog.
            try
            {
                _dbCtx = dbCtx.ThrowIfNull(nameof(dbCtx));
                _notification = new Notification(this);
                // The designer controls must exist before any line below touches them.
                InitializeComponent();
                lblEdition.Font = new Font(lblEdition.Font, System.Drawing.FontStyle.Regular);
                lblEdition.ForeColor = SystemColors.ControlText;

                this.ApplyTheme();

                _notification.NotifyOfEvents();

                ///
                /// Load server information
                /// 
                txtDatabase.Text = dbCtx.DatabaseName;
                // Server and database come from the context and are shown disabled, so this dialog
                // cannot change which database is being connected.
                txtDatabase.Enabled = false;

                txtServer.Text = dbCtx.BaseComponentName;
                txtServer.Enabled = false;

                // Fills the preview label with the default root folder; a saved connection
                // replaces it further down through the RootDirectory setter.
                SetWillBeText();

                var ed = dbCtx.ServerEdition;

                lblEdition.Text = ed;

                // Logged with the Unknown type because no repository type has been read at this
                // point.
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsOpen, new OperationStartProperties(VersionControlSystem.VCS_Type.Unknown, _dbCtx));

                _userSetupTimer = Stopwatch.StartNew();

                // Previously used repository URLs become drop-down choices for the path.
                var urls = ConnectionInfo.GetUrls();
                cmbPath.Items.AddRange(urls.ToArray());

                // A null result means this database has no saved connection. In that case the
                // Remove button stays disabled and the designer defaults remain: Git selected and
                // a WelraVex root folder.
                var vcs = ConnectionInfo.Load(dbCtx);

                btnRemoveConnection.Enabled = (vcs != null);

                if (vcs != null)
                {
                    // A custom root folder from an earlier save is added alongside the three
                    // built-in choices, so the combo box can show it.
                    if(!cmbRootDirectory.Items.Contains(vcs.RootDirectory))
                    {
                        cmbRootDirectory.Items.Add(vcs.RootDirectory);
                    }
                    // Goes through the setter, which updates the combo text and the preview label
                    // together.
                    RootDirectory = vcs.RootDirectory;

                    chkIncludeServerNameInPath.Checked = vcs.IncludeServerNameInPath;
                    cmbPath.Text = vcs.VersionControlUrl;
                    // Checking a radio button raises RepositoryType_CheckedChanged, which shows
                    // the folder options or the branch box for that type. Any other saved type
                    // throws, and the catch below then cancels the dialog.
                    switch (vcs.Type)
                    {
                        case VersionControlSystem.VCS_Type.Subversion:
                            rdoSubversion.Checked = true;
                            break;
                        case VersionControlSystem.VCS_Type.Git:
                            rdoGit.Checked = true;
                            break;
                        case VersionControlSystem.VCS_Type.Folder:
                            rdoFolder.Checked = true;
                            break;
                        default:
                            throw new NotSupportedException("VCS type not yet supported");
                    }

                    cmbFolderAfterSaveCommand.Text = vcs.ExecuteAfterCommit;
                    chkCommandAutoclose.Checked = vcs.AutoCloseCommandWindow;
                    // BindingList built from an existing list uses that list as its storage, so
                    // edits in the dialog also change vcs.CustomCommands.
                    _customCommands = new BindingList<ConnectionInfo.CustomCommand>(vcs.CustomCommands);

                    // A null branch is shown as an empty box, so its placeholder appears.
                    txtBranch.Text = vcs.Branch ?? "";
                }

                // Runs after the radio buttons have been set, so the placeholder matches the
                // loaded type.
                SetComboBoxPlaceholder();
                // Bound only now, after _customCommands may have been replaced with the saved
                // list.
                lstCustomCommands.DataSource = _customCommands;

                // Batch scripting is a global setting rather than part of the connection; Save
                // writes it back only when it has changed.
                chkScriptInBulk.Checked = Settings.CurrentSettings.ScriptInBulk;
                // Evaluated last, after cmbPath may hold a saved URL. OK therefore starts enabled
                // for an existing connection and disabled for a new one.
                SetProceedButtonEnabledState();
            }
            catch (Exception ex)
            {
                // Any failure above is logged, and the dialog then cancels itself through the same
                // method as the Cancel button.
                ExceptionHandler.Log(ex, Connect._applicationObject, "SettingsForm.Constructor");
                btnCancel_Click(null, null);
            }

        }

        /// <summary>
        /// Set placeholder text for <see cref="cmbPath"/> based on selected repository type
        /// </summary>
        private void SetComboBoxPlaceholder()
        {
            // Tested in the same order as GetSelectedType; when no radio button is checked, the
            // placeholder is cleared.
            if (rdoGit.Checked)
            {
                cmbPath.Placeholder = "e.g. https://github.com/MyUsername/MyRepo.git";
            }
            else if (rdoSubversion.Checked)
            {
                cmbPath.Placeholder = "e.g. https://MySvnServer/svn/MyRepo/trunk/";
            }
            else if (rdoFolder.Checked)
            {
                cmbPath.Placeholder = "e.g. C:\\MyFolder\\";
            }
            else
            {
                cmbPath.Placeholder = "";
            }

        }

        /// <summary>
        /// Uses the normalized getter, so a blank root folder is previewed as /WelraVex/.
        /// </summary>
        private void SetWillBeText()
        {
            lblWillBe.Text = $"Schema files will be saved to a /{RootDirectory}/ subfolder in the above path";
        }

        /// <summary>
        /// Disables OK, Advanced and the path box while a save runs, then re-enables each one only
        /// if it was enabled before. Each control's Tag holds that earlier state between the
        /// disabling call and the enabling call.
        /// </summary>
        private void ToggleButtons(bool enabled)
        {
            try 
            {
                var controls = new List<Control>() { btnSave, chkAdvanced, cmbPath };

                if (!enabled)
                {
                    // Focus is remembered and moved to Cancel before disabling, so no disabled
                    // control keeps focus and Cancel stays reachable.
                    hadFocus = this.ActiveControl;
                    btnCancel.Focus();

                    foreach (var c in controls)
                    {
                        c.Tag = c.Enabled;
                        c.Enabled = false;
                    }
                }
                else
                {
                    foreach (var c in controls)
                    {
                        try
                        {
                            if ((bool)c.Tag) c.Enabled = true;
                        }
                        catch (InvalidCastException) { } // throws if control was not in controls at time of disable event
                    }
                    (hadFocus ?? (Control)cmbPath).Focus();
                    hadFocus = null;
                    // Sets OK again as the button that Enter triggers, once the save attempt is
                    // over.
                    AcceptButton = btnSave;
                }
            }
            catch (Exception ex)
            { 
                ExceptionHandler.Log(ex, Connect._applicationObject, "SettingsForm.ToggleButtons");
            }
        }

        private void SetProceedButtonEnabledState()
        {
            // OK needs a path with at least one non-whitespace character. A null Text gives a null
            // length, the comparison is false, and OK is disabled.
            btnSave.Enabled = cmbPath.Text?.Trim().Length > 0;
        }

        /// <summary>
        /// Also called by the constructor's catch with null arguments. It logs the elapsed time and
        /// the selected type, then closes the dialog with Cancel.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // log
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsCancel, new ConnectionSetupProperties(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx));

                Close();
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, Connect._applicationObject, "SettingsForm.btnCancel_Click");
            }
        }

        /// <summary>
        /// async void because it is an event handler. Exceptions from the awaited save are caught
        /// here, and the finally block restores the buttons whether the save succeeded, failed or
        /// threw.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // The buttons are disabled before the first await, so OK cannot be clicked again
                // while the connection test or the clone is running.
                ToggleButtons(false);
                await btnSave_Click_Execute();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, Connect._applicationObject, "SettingsForm.btnSave_Click");
            }
            finally
            {
                ToggleButtons(true);
            }
        }

        /// <summary>
        /// Immutable snapshot of everything Save needs, taken on the UI thread, so the static Save
        /// and its helpers never read controls directly. Branch is null unless Git is selected and
        /// the branch box holds non-whitespace text. CustomCommands is a new List, so later edits
        /// to the bound list do not change it, though the command objects themselves are shared.
        /// </summary>
        record FormDataForSave(
            string RootDirectory,
            string Path,
            VersionControlSystem.VCS_Type VcsType,
            ConnectionInfo.Protocol_Type Protocol,
            bool ScriptInBulk,
            Database.DatabaseContext DbCtx,
            Stopwatch UserSetupTimer,
            IWin32Window ParentWindow,

            string FolderAfterSaveCommand,
            bool CommandAutoclose,
            bool IncludeServerNameInPath,
            List<ConnectionInfo.CustomCommand> CustomCommands,

            /// <summary>
            /// Only applicable when <see cref="VcsType"/> == <see cref="VersionControlSystem.VCS_Type.Git"/>
            /// </summary>
            string? Branch
        )
        {
            /// <summary>
            /// Called after ForwardWorkingDirectoryPathIfNecessary, so it captures any path or type
            /// that the helper switched to. The protocol comes from GetSelectedProtocol.
            /// </summary>
            public static FormDataForSave FromForm(SettingsForm form) => new FormDataForSave(
                RootDirectory: form.RootDirectory,
                Path: form.cmbPath.Text,
                VcsType: form.GetSelectedType(),
                Protocol: form.GetSelectedProtocol(),
                ScriptInBulk: form.chkScriptInBulk.Checked,
                DbCtx: form._dbCtx,
                UserSetupTimer: form._userSetupTimer,
                ParentWindow: form,
                FolderAfterSaveCommand: form.cmbFolderAfterSaveCommand.Text,
                CommandAutoclose: form.chkCommandAutoclose.Checked,
                IncludeServerNameInPath: form.chkIncludeServerNameInPath.Checked,
                CustomCommands: form._customCommands.ToList(),
                Branch: form.GetSelectedType() != VersionControlSystem.VCS_Type.Git ? null : (string.IsNullOrWhiteSpace(form.txtBranch.Text) ? null : form.txtBranch.Text)
            );
        }

        /// <summary>
        /// Logs the start, lets the path helper rewrite the path or abort, takes the snapshot,
        /// saves, clones if needed, and closes with OK only on success. On failure the dialog stays
        /// open for another attempt.
        /// </summary>
        private async Task btnSave_Click_Execute()
        {
            // log
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsSaveStart, new ConnectionSetupProperties(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx));

            // False means the user declined a suggested change in one of the helper prompts.
            // Nothing is saved, and no failure is logged.
            if (!ForwardWorkingDirectoryPathIfNecessary())
            {
                return;
            }

            var data = FormDataForSave.FromForm(this);

            // success is false when the root folder is invalid or the connection test did not
            // pass. connection is then null, and the && below prevents it from being read.
            var (success, connection) = await Save(data);

            // Only a Git connection without a valid local repository triggers the clone step
            // below.
            if (success && connection.Type == VersionControlSystem.VCS_Type.Git)
            {
                var repoExists = await Git.ValidLocalRepoExists(connection);
                if (!repoExists)
                {
                    // The progress window supplies the cancellation token for the clone.
                    // Progress<T> forwards each log message to the window's LogMessage on the UI
                    // thread.
                    CommitProgressForm progressWindow = new CommitProgressForm("Clone Repo", out var cancellationToken);
                    IProgress<CommitProgressForm.ProgressLog> progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);

                    // This dialog is disabled while the modeless progress window is shown, so the
                    // settings cannot be edited during the clone.
                    this.Enabled = false;
                    progressWindow.Show(this);

                    /// Due to the way liby2git calls us back with file progress (with as many as 50tps), we need to
                    /// go through this rigamarole with exception handling rather than just calling <see cref="CommitProgressForm.Done"/> in catch

                    Exception error = null;
                    // 0 means the clone finished, 1 means it was canceled, and 2 means it failed.
                    // The switch below reports the outcome to the progress window after the try
                    // block has ended.
                    int exceptionHandlingCase = 0;

                    try
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CloneInitialAfterSetup);

                        var ai = new Troubleshooting.AdditionalInformation()
                        {
                            VCS = new Troubleshooting.AdditionalInformation.VcsInfo(connection),
                            Database = _dbCtx,
                        };
                        // The repository is opened with the progress reporter and the token and
                        // then disposed at once; the progress window reports completion as the
                        // initial clone.
                        await Utils.ErrorDialog.Try(async () =>
                        {
                            using (await LibGit2SharpRepo.Open(connection, progress, cancellationToken))
                            { }
                        }, Troubleshooting.ErrorContext.VCS, owner: this, state: ai);

                        await progressWindow.Done(CommitProgressForm.ProgressLog.Complete("Initial clone completed"));
                    }
                    catch (OperationCanceledException)
                    {
                        exceptionHandlingCase = 1;
                    }
                    catch (Exception ex)
                    {
                        error = ex;

                        exceptionHandlingCase = 2;
                    }

                    switch (exceptionHandlingCase)
                    {
                        case 1:
                            // A canceled clone leaves success true, so the dialog still closes
                            // with OK, and the message says the clone will happen at the next
                            // commit.
                            await progressWindow.Done(CommitProgressForm.ProgressLog.Cancel("Clone canceled. Repo will be cloned at next commit."));
                            break;
                        case 2:
                            // A failed clone sets success to false. The dialog stays open and a
                            // save failure is logged, even though Save has already written the
                            // connection.
                            await progressWindow.Done(CommitProgressForm.ProgressLog.Error(error.Message));
                            success = false;
                            break;
                        default:
                            break;
                    }

                    // Polls every 250 ms until the user closes the progress window, so its final
                    // message can be read before this dialog is re-enabled or closes.
                    while (progressWindow.Visible)
                    {
                        await Task.Delay(250);
                    }

                    this.Enabled = true;
                }
            }

            if (success)
            {
                // log, save
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsSaveSuccess, new ConnectionSetupProperties(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx));
                // DialogResult is set before Close so that the caller sees OK.
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            else
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsSaveFail, new ConnectionSetupProperties(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx) { Info = "conn" });
            }
        }

        /// <summary>
        /// Special handling for local working directory paths: offer to connect to the
        /// remote repository instead, or to switch to a folder write operation
        /// </summary>
        private bool ForwardWorkingDirectoryPathIfNecessary()
        {
            // Returns true to continue saving with the current, possibly rewritten, path and false
            // to stop. A path that IsWorkingDir does not report as valid is left to the normal
            // connection test.
            bool ForwardWDP_Git()
            {
                var watchLocalGitCheck = Stopwatch.StartNew();
                var orig = cmbPath.Text;

                try
                {
                    var (valid, remote) = LibGit2SharpRepo.IsWorkingDir(orig);
                    if (!valid)
                    {
                        return true;
                    }

                    // Working directory with a remote: OK replaces the path with the remote URL
                    // and saving continues. Cancel stops the save and leaves the path unchanged.
                    if (remote != null)
                    {
                        // developer probably isn't yet aware that git repos don't work this way
                        var goAgain = MessageBox.Show($"Path appears to be a working directory. Click OK to connect to the remote repository:{Environment.NewLine}{remote}", "Non-Bare Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.OK;
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage, new ConnHelperProperties(GetSelectedType(), watchLocalGitCheck.Elapsed, orig, "IsWorkingDirectory", goAgain));
                        if (goAgain)
                        {
                            cmbPath.Text = remote;
                        }
                        return goAgain;
                    }

                    // Working directory without remotes: OK switches to the Folder type, fills the
                    // after-save command with the local Git commit preset, and continues in folder
                    // mode.
                    var folderSaveWithCommand = MessageBox.Show("Path appears to be a local Git repository with no remotes, rather than a Git server as expected. Click OK to switch to a folder write operation with a post-write git.exe commit command.", "Non-Bare Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.OK;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage, new ConnHelperProperties(GetSelectedType(), watchLocalGitCheck.Elapsed, orig, "IsWorkingDirectoryNoRemotes", folderSaveWithCommand));
                    if (folderSaveWithCommand)
                    {
                        rdoFolder.Checked = true;
                        // Picks the first preset whose Args contain the git commit text, which is
                        // the local Git commit entry.
                        cmbFolderAfterSaveCommand.Text = AFTER_SAVE_PRESETS.First(x => x.Args.Contains("git commit")).Args;
                    }
                    return folderSaveWithCommand;
                }
                catch (LibGit2Sharp.RepositoryNotFoundException)
                {
                    // The path is not a Git repository at all; OK switches to Folder with an empty
                    // after-save command.
                    var folderSave = MessageBox.Show("Path does not appear to be a Git repository. Click OK to switch to a folder write operation.", "No Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.OK;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage, new ConnHelperProperties(GetSelectedType(), watchLocalGitCheck.Elapsed, orig, "NonRepo", folderSave));
                    if (folderSave)
                    {
                        rdoFolder.Checked = true;
                        cmbFolderAfterSaveCommand.Text = "";
                    }
                    return folderSave;
                }
            }

            // Paths that are not existing local folders, such as URLs, and paths that
            // Subversion.IsServer accepts go straight to the connection test.
            bool ForwardWDP_Svn()
            {
                var watchLocalGitCheck = Stopwatch.StartNew();
                var orig = cmbPath.Text;

                if (!Directory.Exists(orig))
                {
                    return true;
                }

                if (Subversion.IsServer(orig))
                {
                    return true;
                }

                using (var svn = new SharpSvn.SvnClient())
                {
                    // A working copy maps to its repository URL; a null result means the folder is
                    // not under Subversion.
                    var uri = svn.GetUriFromWorkingCopy(orig);
                    if (uri != null)
                    {
                        var goAgain = MessageBox.Show($"Path appears to be a working directory. Click OK to connect to the remote repository:{Environment.NewLine}{uri}", "Non-Server Path Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.OK;
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage, new ConnHelperProperties(GetSelectedType(), watchLocalGitCheck.Elapsed, orig, "IsWorkingDirectory", goAgain));
                        if (goAgain)
                        {
                            // The URI is stored as text, so the normal path flow continues with
                            // it.
                            cmbPath.Text = uri.ToString();
                        }
                        return goAgain;
                    }

                    // Neither a server nor a working copy. OK switches to Folder with an empty
                    // after-save command, and Cancel stops the save.
                    var folderSave = MessageBox.Show("Path does not appear to be a Subversion repository. Click OK to switch to a folder-based commit.", "No Repo Detected", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.OK;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsHelperMessage, new ConnHelperProperties(GetSelectedType(), watchLocalGitCheck.Elapsed, orig, "NonRepo", folderSave));
                    if (folderSave)
                    {
                        rdoFolder.Checked = true;
                        cmbFolderAfterSaveCommand.Text = "";
                    }
                    return folderSave;
                }
            }


            // Folder and Unknown need no forwarding. Any exception from a helper is logged without
            // notifying the user, and the save proceeds.
            try
            {
                return GetSelectedType() switch
                {
                    VersionControlSystem.VCS_Type.Subversion => ForwardWDP_Svn(),
                    VersionControlSystem.VCS_Type.Git => ForwardWDP_Git(),
                    _ => true,
                };
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "PathHelper", shouldNotify: false);
                return true;
            }
        }

        /// <returns>
        /// Boolean representing whether the connection is valid
        /// </returns>
        private static async Task<(bool valid, ConnectionInfo vcs)> Save(FormDataForSave formData)
        {
            // Collects each root folder character that is an invalid path or file-name character,
            // or either directory separator. For example, "SQL/Out" yields "/", which is named in
            // the error message.
            var validation = from ch in formData.RootDirectory
                             where Path.GetInvalidPathChars().Contains(ch)
                                || Path.GetInvalidFileNameChars().Contains(ch)
                                || new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }.Contains(ch)
                             select ch;
            // Distinct lists a repeated bad character only once in the message.
            var invalidChars = validation.Distinct().ToArray();

            if (invalidChars.Length > 0)
            {
                Common.ShowErrorMessageBox("Root directory contains characters that are not valid in a folder name: " + String.Join(" ", invalidChars));
                return (false, null);
            }

            var path = formData.Path;

            // TestConnection shows its own error dialog and retry loop. False here means the user
            // stopped retrying or no repository type was selected.
            if (!(await TestConnection(path, formData.VcsType, formData.Protocol, formData.DbCtx, formData.UserSetupTimer, formData.ParentWindow)))
            {
                return (false, null);
            }

            // TestConnection cleaned only its local copy of the path, so the path is cleaned again
            // here to get the value that is stored.
            path = CleanRepoPath(path, formData.VcsType, formData.Protocol, formData.ParentWindow);

            // The global batch setting is logged and written only when the checkbox differs from
            // the current value, so an unchanged value does not trigger a settings save.
            if (formData.ScriptInBulk != Settings.CurrentSettings.ScriptInBulk)
            {
                Telemetry.Telemetry.LogIfSettingChanged(Settings.CurrentSettings.ScriptInBulk, formData.ScriptInBulk, nameof(Settings.CurrentSettings.ScriptInBulk), formData.ScriptInBulk.ToString());
                Settings.CurrentSettings.ScriptInBulk = formData.ScriptInBulk;
                Settings.Save();
            }

            // save url to connection info
            var vcs = ConnectionInfo.Add(formData.DbCtx, path, formData.VcsType, formData.Protocol, formData.FolderAfterSaveCommand, formData.CommandAutoclose, formData.RootDirectory, formData.IncludeServerNameInPath, formData.CustomCommands);
            // Branch is not an Add parameter. It is set on the returned object after Add and
            // persisted by the Save call that follows.
            vcs.Branch = formData.Branch;
            vcs.Save();

            return (true, vcs);
        }

        private static string CleanRepoPath(string path, VersionControlSystem.VCS_Type type, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            // Dispatches to the cleaner for the selected type; Unknown leaves the path unchanged.
            // If the cleaned value then fails ValidRepoPath, the original path is returned
            // instead.
            var path2 = type switch
            {
                VersionControlSystem.VCS_Type.Subversion => Subversion.CleanRepoPath(path, protocol, parentWindow),
                VersionControlSystem.VCS_Type.Git => Git.CleanRepoPath(path, protocol),
                VersionControlSystem.VCS_Type.Folder => Folder.CleanRepoPath(path, protocol),
                _ => path
            };

            // Edge case: Bitbucket SVN either doesn't provide us an actual repo root, or else SharpSvn 
            // (the SVN .NET library we use for svn ls) doesn't understand Bitbucket's repo root.
            // We're never going to clean this path if we can't find it... take what we can get
            // and let the workflow function fail if so.
            if (!ValidRepoPath(path2, type, protocol))
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CleanRepoPathFail, $"{type.ToShortNameString()}: {Telemetry.Telemetry.AnonymizeURL(path)}=>{Telemetry.Telemetry.AnonymizeURL(path2)}");

                ExceptionHandler.Log(
                    new Exception($"Clean failed ({type.ToShortNameString()}): {Telemetry.Telemetry.AnonymizeURL(path)}=>{Telemetry.Telemetry.AnonymizeURL(path2)}"),
                    null,
                    "SettingsForm.CleanRepoPath",
                    shouldNotify: false
                );
                return path;
            }

            // Telemetry separates a cleaner that changed nothing from one that rewrote the path;
            // both URLs are anonymized before they are logged.
            if (path2 == path)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CleanRepoPathNop);
            }
            else
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CleanRepoPathSuccess, $"{type.ToShortNameString()}: {Telemetry.Telemetry.AnonymizeURL(path)}=>{Telemetry.Telemetry.AnonymizeURL(path2)}");
            }

            return path2;
        }

        /// <summary>
        /// Checked in the order Git, Subversion, Folder. With none checked the result is Unknown,
        /// which TestConnection rejects.
        /// </summary>
        private VersionControlSystem.VCS_Type GetSelectedType()
        {
            if (rdoGit.Checked)
            {
                return VersionControlSystem.VCS_Type.Git;
            }
            else if (rdoSubversion.Checked)
            {
                return VersionControlSystem.VCS_Type.Subversion;
            }
            else if (rdoFolder.Checked)
            {
                return VersionControlSystem.VCS_Type.Folder;
            }

            return VersionControlSystem.VCS_Type.Unknown;
        }

        /// <summary>
        /// Checks validity of a url for version control server
        /// </summary>
        /// <param name="path">A version control repository URL</param>
        /// <param name="type">Type of version control for this repo</param><param name="protocol">Transport protocol used to retrieve files from repo (Subversion only)</param>
        /// <returns><b>True</b> if the path represents a valid URL for version control repository, <br/> <b>False</b> if the path does not represent URL for repository</returns>
        /// <remarks>
        /// Valid svn urls include Subversion server repository URLs as well as local working copy paths of Subversion tracking folders
        /// </remarks>
        private static bool ValidRepoPath(string path, VersionControlSystem.VCS_Type type, ConnectionInfo.Protocol_Type protocol)
        {
            // HTTPS accepts any string the Uri constructor parses, so this is a syntax check only
            // and contacts nothing.
            switch (protocol)
            {
                case ConnectionInfo.Protocol_Type.HTTPS:

                    try
                    {
                        // Checking if this is a valid URL
                        new Uri(path);

                        return true;
                    }
                    catch (Exception) // catches all exceptions, including invalid URL exceptions
                    {
                        return false;
                    }
                default:


                    // Outside HTTPS, only Git over SSH is handled; every other pairing throws
                    // NotImplementedException.
                    if (type == VersionControlSystem.VCS_Type.Git && protocol == ConnectionInfo.Protocol_Type.SSH)
                    {
                        // Requires a scheme or a git@host prefix, a colon optionally followed by
                        // //, a path, and a .git suffix. For example, git@host:team/repo.git
                        // matches, while the same path without .git does not.
                        var gitSave = new Regex(@"((git|ssh|http(s)?)|(git@[\w\.]+))(:(//)?)([\w\.@\:/\-~]+)(\.git)(/)?");

                        return gitSave.IsMatch(path);
                    }
                    else
                    {
                        throw new NotImplementedException("Type and protocol combination not yet supported");
                    }
            }

        }

        /// <summary>
        /// Test connection to version control server given URL
        /// </summary>
        /// <param name="url">Version control server URL</param><param name="vcsType">Connection type</param><param name="protocol">Protocol chosen for version control connection</param><param name="dbCtx">Database context object that is receiving this connection</param>
        /// <returns>
        /// <b>True</b> if connection attempt is successful, <br/> <b>False</b> if connection attempt fails
        /// </returns>
        private static async Task<bool> TestConnection(string url, VersionControlSystem.VCS_Type vcsType, ConnectionInfo.Protocol_Type protocol, Database.DatabaseContext dbCtx, Stopwatch userSetupTimer, IWin32Window parentWindow)
        {
            // log
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestStart, new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx));

            // Unknown means no repository radio button was checked; the test fails at once without
            // showing a dialog.
            if (vcsType == VersionControlSystem.VCS_Type.Unknown)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestFail, new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx) { Info = "rdo" });
                return false;
            }

            // The path is cleaned before testing, so the test sees the same form of the path that
            // Save will store.
            url = SettingsForm.CleanRepoPath(url, vcsType, protocol, parentWindow);

            VersionControlSystem.TestResponse result;
            // Repeats the same test each time the user picks Retry in the error dialog; the loop
            // exits only by returning.
            do
            {
                // test
                async Task<VersionControlSystem.TestResponse> RunConnectionTest(string url, ConnectionInfo.Protocol_Type protocol)
                {
                    // The local function's parameters shadow url and protocol, while vcsType and
                    // parentWindow are captured. The Subversion test is synchronous, so its result
                    // is returned directly.
                    switch (vcsType)
                    {
                        case VersionControlSystem.VCS_Type.Subversion:
                            return Subversion.TestConnection(url, protocol, parentWindow);
                        case VersionControlSystem.VCS_Type.Git:
                            return await Git.TestConnection(url, protocol, parentWindow);
                        case VersionControlSystem.VCS_Type.Folder:
                            return await Folder.TestConnection(url, protocol, parentWindow);
                        default:
                            throw new NotSupportedException("Version control type not supported");
                    }
                }

                result = await RunConnectionTest(url, protocol);


                // log
                if (result.Success)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestSuccess, new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx));

                    return result.Success;
                }
                else
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConnSettingsTestFail, new ConnectionSetupProperties(userSetupTimer.Elapsed, vcsType, dbCtx) { Info = $"{Telemetry.Telemetry.AnonymizeURL(url)}|msg:{result.Exception}" });

                    // The error dialog receives the exception and the cleaned URL. Only Retry runs
                    // the test again; any other choice returns false.
                    var retry = System.Windows.Forms.DialogResult.Retry == Utils.ErrorDialog.ShowDialog(new Troubleshooting.State(Troubleshooting.ErrorContext.VCS, null, result.Exception, new Troubleshooting.AdditionalInformation() { VCS = new Troubleshooting.AdditionalInformation.VcsInfo(vcsType, url) }));
                    if (!retry)
                    {
                        return result.Success;
                    }
                }
            }
            while (true);
        }

        /// <summary>
        /// Getter for the connection protocol used to connect to version control server
        /// </summary>
        /// <returns>
        /// Value of the <i>Protocol_Type</i> enumeration
        /// </returns>
        private ConnectionInfo.Protocol_Type GetSelectedProtocol()
        {
            // Always HTTPS in this form; Save, CleanRepoPath, ValidRepoPath and the credential
            // check all receive this value.
            return ConnectionInfo.Protocol_Type.HTTPS;
        }

        private void SettingsForm_Load(object sender, EventArgs e)
        {
            try
            {
                // The after-save combo box is filled from AFTER_SAVE_PRESETS each time its
                // drop-down opens, and the closed handler runs when it shuts. Each handler logs
                // its own exceptions, so a failure does not reach the form.
                cmbFolderAfterSaveCommand.DropDown += (object? a, EventArgs? b) =>
                {
                    try
                    {
                        ComboBox source = (ComboBox)a;
                        source.ComboBoxDropDownHandler(AFTER_SAVE_PRESETS);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, null, "DropDown");
                    }
                };

                cmbFolderAfterSaveCommand.DropDownClosed += (object? i, EventArgs? k) =>
                {
                    try
                    {
                        ComboBox source = (ComboBox)i;
                        source.ComboBoxDropDownClosedHandler();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, null, "DropDownClosed");
                    }
                };


                // The tooltip lists the placeholders that an after-save command may use.
                var cmbToolTip = new ToolTip();
                cmbToolTip.SetToolTip(cmbFolderAfterSaveCommand, "Variables: %dbpath %rootdir %message");

                // Shows any pending notification tied to opening this dialog.
                Notify.ShowIfAvailable(TriggerEventType.DbConnectSettingsOpen);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "SettingsForm_Load");
            }
        }

        private void btnClearCredentials_Click(object sender, EventArgs e)
        {
            try
            {
                // log
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvClearCredsStart);

                var path = cmbPath.Text;
                // Checked against the selected type and HTTPS, so any text the Uri constructor
                // parses passes. An invalid path is logged without notifying the user, and a
                // message then asks for a valid path.
                if (!ValidRepoPath(path, GetSelectedType(), GetSelectedProtocol()))
                {
                    ExceptionHandler.Log(new Exception("Repo path is not valid: " + path), null, "SettingsForm.btnClearCredentials_Click", shouldNotify: false);
                    Common.ShowErrorMessageBox("Please enter a valid repository path");
                    return;
                }

                // Cancel is the default button, so pressing Enter does not clear the credentials.
                if (MessageBox.Show("Clear stored credentials for this connection?", "WelraVex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.OK)
                {
                    // clear creds
                    VersionControlSystem.ClearCredentials(cmbPath.Text, this);

                    // log
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvClearCredsSuccess);

                    Common.ShowInfoMessageBox("Credentials cleared");
                }
                else
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvClearCredsCancel);
                }

            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "btnClearCredentials_Click");
            }
        }

        private void btnRemoveConnection_Click(object sender, EventArgs e)
        {
            try
            {
                // log
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRemoveConnStart);

                // Reloaded from storage rather than reusing the constructor's copy, so a
                // connection that was already removed produces a warning instead.
                ConnectionInfo vcs = ConnectionInfo.Load(_dbCtx);

                if (vcs == null)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRemoveConnFail);

                    Common.ShowWarningMessageBox("No version control connection found for this database");

                    return;
                }

                vcs.Delete();

                Common.ShowInfoMessageBox("Connection removed");
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRemoveConnSuccess);

                // Disabled once the connection is deleted; the other fields keep their values.
                btnRemoveConnection.Enabled = false;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "btnRemoveConnection_Click");
            }
        }

        /// <summary>
        /// Keeps OK in step with whether the path is blank.
        /// </summary>
        private void cmbPath_TextChanged(object sender, EventArgs e)
        {
            try
            {
                SetProceedButtonEnabledState();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "cmbPath_TextChanged");
            }
        }

        /// <summary>
        /// Logs only; by the time Click fires, Checked already holds the new value.
        /// </summary>
        private void chkCommandAutoclose_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvCommandAutoClose, chkCommandAutoclose.Checked.ToString());
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "chkCommandAutoclose_Click");
            }
        }

        /// <summary>
        /// The checkbox has already toggled when Click fires, so the log records the new value, and
        /// a refused change flips it back.
        /// </summary>
        private void chkIncludeServerNameInPath_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvServerNameInPath, chkIncludeServerNameInPath.Checked.ToString());

                if (!ApprovePathChangeOnExistingConnection())
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvServerNameInPath, "Cancel");
                    chkIncludeServerNameInPath.Checked = !chkIncludeServerNameInPath.Checked;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "chkIncludeServerNameInPath_Click");
            }
        }

        /// <summary>
        /// Fires on both selection and typing. Text that already matches the normalized name
        /// returns early, which also covers the revert below. A refused change puts the normalized
        /// name back, and an approved change goes through the setter.
        /// </summary>
        private void cmbRootDirectory_Updated(object sender, EventArgs e)
        {
            try
            {
                if (cmbRootDirectory.Text == RootDirectory)
                {
                    return;
                }

                if (!ApprovePathChangeOnExistingConnection())
                {
                    cmbRootDirectory.Text = RootDirectory;
                    return;
                }

                RootDirectory = cmbRootDirectory.Text;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "cmbRootDirectory_Updated");
            }
        }

        /// <summary>
        /// Once true, it stays true for the rest of the dialog's life.
        /// </summary>
        private bool _pathChangeApproved = false;
        /// <summary>
        /// Short-circuits in order: an earlier approval, then no saved connection, then a Yes/No
        /// warning that defaults to No. A Yes is remembered so the warning is not shown again; a No
        /// leaves it to be asked on the next change.
        /// </summary>
        private bool ApprovePathChangeOnExistingConnection()
        {
            return _pathChangeApproved = (
                _pathChangeApproved
                || ConnectionInfo.Load(_dbCtx) == null
                || System.Windows.Forms.DialogResult.Yes == MessageBox.Show($"Commit history will not transfer to the new folder structure.  Any existing folder structure will not be removed or renamed.  Continue?", "Confirm folder structure change", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2));
        }

        /// <summary>
        /// Typed spaces are swallowed; the RootDirectory getter strips any spaces that reach the
        /// text another way.
        /// </summary>
        private void cmbRootDirectory_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Space)
                {
                    e.SuppressKeyPress = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "cmbRootDirectory_KeyDown");
            }
        }

        /// <summary>
        /// Shows or hides the advanced panel and flips the chevrons in the toggle's caption. The
        /// form's GrowAndShrink autosize lets the dialog grow or shrink with the panel.
        /// </summary>
        private void chkAdvanced_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdv, chkAdvanced.Checked ? "Open" : "Close");

                panelAdvanced.Visible = chkAdvanced.Checked;
                chkAdvanced.Text = chkAdvanced.Checked ? "<< &Advanced Options" : "&Advanced Options >>";
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "chkAdvanced_CheckedChanged");
            }
        }

        private void btnCommandAdd_Click(object sender, EventArgs e)
        {
            try
            {
                var form = new CustomCommandForm();
                if (form.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    _customCommands.Add(form.Command);
                }
                // The last item is selected after the dialog closes, whether or not a command was
                // added. With an empty list the index is -1, which clears the selection.
                lstCustomCommands.Select();
                lstCustomCommands.SelectedIndex = lstCustomCommands.Items.Count - 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "btnCommandAdd_Click");
            }
        }

        private void btnCommandRemove_Click(object sender, EventArgs e)
        {
            try
            {
                // Acts only when exactly one item is selected; removing it from the bound list
                // refreshes the list box.
                if (lstCustomCommands.SelectedIndices.Count == 1)
                {
                    _customCommands.Remove(_customCommands[lstCustomCommands.SelectedIndices[0]]);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "btnCommandRemove_Click");
            }
        }

        /// <summary>
        /// Also wired to double-click on the list; it returns without doing anything when no item
        /// is selected.
        /// </summary>
        private void btnCommandEdit_Click(object sender, EventArgs e)
        {
            try
            {
                if (lstCustomCommands.SelectedIndex == -1)
                {
                    return;
                }

                var form = new CustomCommandForm((ConnectionInfo.CustomCommand)lstCustomCommands.SelectedItem);
                if (form.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    // Replacing an item by index raises the BindingList change event, so the list
                    // box redraws that row.
                    _customCommands[lstCustomCommands.SelectedIndex] = form.Command;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "btnCommandEdit_Click");
            }
        }

        private void advTabPanel_Selected(object sender, TabControlEventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvTab, e.TabPage.Name);

                // Opening the Search tab stretches the last column and builds the search index on
                // the first visit.
                if (e.TabPage == advTabSearch)
                {
                    lstSearchResults.Columns[3].Width = -2;
                    ControlSearch_BuildIndex();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "advTabPanel_Selected");
            }
        }

        private void lstCustomCommands_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Edit and Remove are enabled only while a command is selected.
                btnCommandEdit.Enabled = btnCommandRemove.Enabled = lstCustomCommands.SelectedIndex > -1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "lstCustomCommands_SelectedIndexChanged");
            }
        }

        /// <summary>
        /// Logs the final root folder text when focus leaves the combo box.
        /// </summary>
        private void cmbRootDirectory_Leave(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ConSettingsAdvRootDirectory, cmbRootDirectory.Text);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "cmbRootDirectory_Leave");
            }
        }

        /// <summary>
        /// Shows the after-save command panel only for Folder and the branch box only for Git, then
        /// refreshes the path placeholder. It runs for the radio button being unchecked as well as
        /// the one being checked.
        /// </summary>
        private void RepositoryType_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                pnlRepoOptionsFolder.Visible = rdoFolder.Checked;

                txtBranch.Visible = rdoGit.Checked;
                lblBranch.Visible = rdoGit.Checked;

                SetComboBoxPlaceholder();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "cmbRootDirectory_Leave");
            }
        }

        /// <summary>
        /// Null until the Search tab is first opened; after that it holds the searchable controls
        /// for the rest of the dialog's life.
        /// </summary>
        List<Control> _controlIndex;
        void ControlSearch_BuildIndex()
        {
            // only create an index once
            if (_controlIndex != null)
            {
                return;
            }

            _controlIndex = new List<Control>();
            // Descendants of this dialog and of a new global settings dialog, which is never
            // shown, are both indexed, so the search covers both windows.
            _controlIndex.AddRange(this.Descendants<Control>().ToList());
            _controlIndex.AddRange(new GlobalSettingsForm().Descendants<Control>().ToList());


            // Keeps only labels, group boxes, buttons, radio buttons and checkboxes, including
            // subclasses, because the type patterns also match derived types.
            _controlIndex.RemoveAll(x =>
            {
                switch (x)
                {
                    case Label _:
                    case GroupBox _:
                    case Button _: // ugh, subclassing
                    case RadioButton _: // ugh, subclassing
                    case CheckBox _: // ugh, subclassing
                        return false;
                    default:
                        return true;
                }
            });

            // These two filters match exact types only. Plain Buttons with captions under 20
            // characters, such as OK, are dropped, while Clear Stored Credentials (24) stays.
            // Plain Labels stay only with 6 to 20 characters, so Server: (7) stays and the long
            // schema-path note goes.
            _controlIndex.RemoveAll(x => x.GetType() == typeof(Button) && x.Text.Length < 20);
            _controlIndex.RemoveAll(x => x.GetType() == typeof(Label) && (x.Text.Length > 20 || x.Text.Length < 6));

            // Drops example text and chevron toggles, which also removes the Advanced Options
            // checkbox that the exact-type filters above do not touch.
            _controlIndex.RemoveAll(x => x.Text.IndexOf("e.g.", StringComparison.OrdinalIgnoreCase) >= 0);
            _controlIndex.RemoveAll(x => x.Text.Contains("<<") || x.Text.Contains(">>"));
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                dynamic active = ActiveControl;
                // Enter in the search box runs the search and returns true, which consumes the key
                // before the dialog's AcceptButton can trigger OK.
                if (active == txtSearch && keyData == Keys.Return)
                {
                    btnSearch_Click(null, null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "ProcessCmdKey");
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.SettingsSearch, txtSearch.Text);

                // The search box itself is the query: the same Text selector is applied to it and
                // to each indexed control, and PartialRatio scoring returns at most five matches.
                // The query is lazy and runs in the foreach below.
                var search = from c in FuzzySharp.Process.ExtractTop(txtSearch, _controlIndex, key => key.Text, FuzzySharp.SimilarityRatio.ScorerCache.Get<FuzzySharp.SimilarityRatio.Scorer.StrategySensitive.PartialRatioScorer>(), limit: 5)
                             select c;

                lstSearchResults.Items.Clear();

                // One fixed phrase shows a single canned reply in the first column and skips the
                // fuzzy results.
                if (txtSearch.Text == "Open the pod bay doors")
                {
                    lstSearchResults.Items.Add(new ListViewItem(new string[] { "I’m sorry, Dave. I’m afraid I can’t do that." }));
                    lstSearchResults.Columns[0].Width = -1;
                    lstSearchResults.Columns[1].Width = -1;
                    lstSearchResults.Columns[2].Width = -1;
                    lstSearchResults.Columns[3].Width = -2;
                    return;
                }

                foreach (var result in search)
                {
                    // The display text drops a trailing colon and the mnemonic ampersands, so
                    // Repository T&ype: is listed as Repository Type.
                    var text = result.Value.Text.TrimEnd(':').Replace("&", "");
                    var tab = result.Value.GetParentOfType<TabPage>()?.Text;
                    var group = result.Value.GetParentOfType<GroupBox>()?.Text;

                    // The window column names the dialog that owns the control; the group box
                    // caption fills the column headed Panel.
                    string? window = result.Value.GetParentOfType<Form>() switch
                    {
                        SettingsForm _ => "Connect DB",
                        GlobalSettingsForm _ => "Settings",
                        _ => null
                    };

                    var l = lstSearchResults.Items.Add(new ListViewItem(new string[] { text, window, tab, group }));
                    // The matched control is stored in the row's Tag.
                    l.Tag = result.Value;
                }

                // -1 sizes the first three columns to their contents, and -2 lets the last column
                // fill the remaining width.
                lstSearchResults.Columns[0].Width = -1;
                lstSearchResults.Columns[1].Width = -1;
                lstSearchResults.Columns[2].Width = -1;
                lstSearchResults.Columns[3].Width = -2;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "btnSearch_Click");
            }
        }

        /// <summary>
        /// Wired to ItemActivate, Click and DoubleClick; it only logs the text of the selected row.
        /// </summary>
        private void lstSearchResults_ItemActivate(object sender, EventArgs e)
        {
            try
            {
                if (lstSearchResults.SelectedItems.Count > 0)
                {
                    var item = lstSearchResults.SelectedItems[0];
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.SettingsSearchResultClick, item.Text);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, null, "lstSearchResults_ItemActivate");
            }
        }
    }
}
