/*
 * Lets the user pick a branch of a Git connection's remote, or a name and base for a new branch,
 * and then runs the switch. Open drives the whole flow. It shows a progress window, has the model
 * read the branches, and shows this dialog modally over that window. It then turns the chosen
 * entries into a target branch and an optional new name, asks the model to switch, and ends the
 * progress window with success, cancel or error. While the dialog is open, UpdateState keeps the
 * new-branch panel, the error label and the OK button in step with the selections.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
    /// <summary>
    /// Picks the Git branch a connection commits to: one of the remote's branches, or a new one made
    /// from one of them.
    /// </summary>
    internal partial class SwitchBranchForm : Form
    {
        private readonly SwitchBranchFormModel _model;

        private SwitchBranchForm(SwitchBranchFormModel model)
        {
            _model = model;
            InitializeComponent();
            lblCurrent.Text = "Current branch: " + (string.IsNullOrEmpty(model.CurrentBranch) ? "(none)" : model.CurrentBranch);
            cmbBranch.DisplayMember = nameof(SwitchBranchFormModel.BranchEntry.Display);
            cmbBranch.DataSource = model.Branches.ToList();
            cmbBase.DisplayMember = nameof(SwitchBranchFormModel.BranchEntry.Display);
            cmbBase.DataSource = model.ExistingBranches.ToList();
            // The base defaults to the current branch when the remote has it; otherwise the
            // selection that data binding made is kept.
            cmbBase.SelectedItem = model.ExistingBranches.FirstOrDefault(x => x.Value == model.CurrentBranch) ?? cmbBase.SelectedItem;
            // Falls back to the first entry. When the current branch is missing from the remote,
            // that entry is the placeholder, so Switch starts disabled.
            cmbBranch.SelectedItem = model.Branches.FirstOrDefault(x => x.Value == model.CurrentBranch) ?? model.Branches.FirstOrDefault();
            this.ApplyTheme();
            // Runs once after all selections are set, because the button and panel state depend on
            // them.
            UpdateState();
        }

        private SwitchBranchFormModel.BranchEntry SelectedBranch => cmbBranch.SelectedItem as SwitchBranchFormModel.BranchEntry;

        private bool IsNewBranch => SelectedBranch?.Value == HistoryFormModel.NEW_BRANCH_VALUE;

        /// <summary>
        /// Shows the branches of the connection's remote, and switches to the one picked (creating and
        /// pushing it if new), with the progress shown in a progress window. True when the connection
        /// is now on the picked branch.
        /// </summary>
        public static async Task<bool> Open(SwitchBranchFormModel model)
        {
            var progressWindow = new CommitProgressForm("Switch/Create Branch", out var cancellationToken);
            IProgress<CommitProgressForm.ProgressLog> progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            progressWindow.Show();
            try
            {
                progress.Preparing("Reading branches");
                await model.LoadBranches(progressWindow, progress, cancellationToken);

                string branch, newBranchName;
                using (var form = new SwitchBranchForm(model))
                {
                    // A dialog closed any way other than OK becomes an OperationCanceledException,
                    // so the switch is skipped and the catch clauses close the progress window.
                    if (form.ShowDialog(progressWindow) != DialogResult.OK)
                        throw new OperationCanceledException();
                    // For a new branch, branch carries the base it is made from, and Switch then
                    // creates newBranchName from it. The values are read here, before the using
                    // block disposes the form.
                    branch = form.IsNewBranch ? (form.cmbBase.SelectedItem as SwitchBranchFormModel.BranchEntry)?.Value : form.SelectedBranch?.Value;
                    // Trimmed the same way UpdateState trims it before validating.
                    newBranchName = form.IsNewBranch ? form.txtNewName.Text.Trim() : null;
                }

                var current = await model.Switch(branch, newBranchName, progressWindow, progress, cancellationToken);
                await progressWindow.Done(CommitProgressForm.ProgressLog.Complete("Now on branch " + current));
                return true;
            }
            catch (Exception ex) when (ex.IsCancellation())
            {
                await progressWindow.Done(CommitProgressForm.ProgressLog.Cancel("Operation canceled"));
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "SwitchBranchForm.Open", null, false);
                await progressWindow.Done(CommitProgressForm.ProgressLog.Error(ex.Message));
            }
            return false;
        }

        private void UpdateState()
        {
            pnlNew.Enabled = IsNewBranch;
            var error = IsNewBranch ? _model.GetNewBranchNameError(txtNewName.Text.Trim()) : null;
            // An empty name is not worth a red message yet.
            lblError.Text = IsNewBranch && txtNewName.TextLength > 0 ? error : "";
            btnOK.Text = IsNewBranch ? "C&reate" : "&Switch";
            // Create needs a valid name and a chosen base. Switch needs a real branch, not a
            // marker, that differs from the current one; with current branch main, picking main
            // leaves the button disabled. An empty name keeps Create disabled, because
            // GetNewBranchNameError returns a message for it even though that message is not
            // shown.
            btnOK.Enabled = IsNewBranch ? error == null && cmbBase.SelectedItem != null
                                        : SelectedBranch != null && !SwitchBranchFormModel.IsMarker(SelectedBranch.Value) && SelectedBranch.Value != _model.CurrentBranch;
        }

        private void Control_Changed(object sender, EventArgs e)
        {
            try
            {
                UpdateState();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "SwitchBranchForm.Control_Changed");
            }
        }
    }
}
