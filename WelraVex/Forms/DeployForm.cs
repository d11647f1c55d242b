/*
 * Lets the user pick where a wanted schema comes from, then produces a script that deploys it onto
 * a database. Open shows a progress window, loads databases and version-control connections on
 * worker threads, and builds a DeployFormModel that this dialog edits. Form and model stay in step
 * both ways: control events write into the model through Control_Changed, and each model
 * PropertyChanged redraws the controls through UpdateFromModel. _isUpdating stops that redraw from
 * echoing back into the model. After OK, Open builds the source package from the model and the
 * target package from the live database, then compares them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
    /// <summary>
    /// Picks where a database's wanted schema comes from (another database, a revision of a
    /// repository, or a folder of scripts) for a script that deploys it onto the database.
    /// </summary>
    internal partial class DeployForm : Form
    {
        private readonly DeployFormModel _model;
        /// <summary>
        /// True while code, not the user, is setting control values; Control_Changed ignores every
        /// event raised during that time.
        /// </summary>
        private bool _isUpdating;

        private DeployForm(DeployFormModel model, DatabaseContext target)
        {
            _model = model;
            InitializeComponent();
            // Filling the lists selects their first items; that must not reach the model.
            _isUpdating = true;
            lblTarget.Text = $"Generate a script that deploys to {target.BaseComponentName}\\{target.DatabaseName} the schema of:";
            cmbDatabase.DisplayMember = nameof(DeployFormModel.DatabaseItem.Display);
            cmbDatabase.DataSource = model.Databases;
            cmbConnection.DisplayMember = nameof(DeployFormModel.ConnectionItem.Display);
            cmbConnection.DataSource = model.VersionControlConnections;
            cmbBranch.DisplayMember = nameof(DeployFormModel.Entry.Display);
            cmbBranch.DataSource = model.Branches;
            // With no connections, the version-control choice cannot be picked at all.
            rdoVersionControl.Enabled = model.VersionControlConnections.Count > 0;
            this.ApplyTheme();
            // Subscribed before the first UpdateFromModel, which also clears _isUpdating so that
            // later user edits reach the model.
            model.PropertyChanged += Model_PropertyChanged;
            UpdateFromModel();
        }

        /// <summary>
        /// Shows the dialog over a progress window, builds both schemas and compares them. The result
        /// holds the deployment script (SQLCMD mode); it is a failure when cancelled or when anything
        /// fails, the reason being shown in the progress window.
        /// </summary>
        public static async Task<Envelope<string>> Open(DatabaseContext dbCtx)
        {
            // The window's constructor hands out the cancellation token that the loading,
            // package-building and script steps below all share.
            var progressWindow = new CommitProgressForm($"Deploy Progress - {dbCtx.DatabaseName}", out var cancellationToken);
            var progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            progressWindow.Show();
            try
            {
                progress.Preparing("Reading connected databases");
                var databases = await Task.Run(() => DeployFormModel.GetDatabases().ToList(), cancellationToken);
                // The connections are read from the already loaded database list, so the two loads
                // run one after the other.
                var connections = await Task.Run(() => DeployFormModel.GetConnections(databases).ToList(), cancellationToken);
                var model = new DeployFormModel(databases, connections, dbCtx, progress, cancellationToken, progressWindow);
                using (var form = new DeployForm(model, dbCtx))
                {
                    // A dialog closed without OK becomes an OperationCanceledException, so it
                    // leaves through the same handlers as a cancelled task.
                    if (form.ShowDialog(progressWindow) != DialogResult.OK)
                        throw new OperationCanceledException();
                }

                // Both packages are disposed when the try block ends, on success or on exception.
                // The bypass flag chosen in the dialog applies when reading the target.
                using var source = await model.GetDacpac(progress, cancellationToken);
                using var target = await Dacpac.LoadFromDatabase(dbCtx, progress, cancellationToken, model.DacpacValidationBypass);
                progress.Preparing("Generating deployment script");
                // Passing the live database as the target yields a script that brings it to the
                // source's schema.
                var script = await Task.Run(() => source.GenerateDeployScript(target, dbCtx.DatabaseName), cancellationToken);
                await progressWindow.Done(CommitProgressForm.ProgressLog.Complete("Deployment script generated"));
                return Envelope<string>.Success(script);
            }
            catch (Exception ex) when (ex.IsCancellation())
            {
                await progressWindow.Done(CommitProgressForm.ProgressLog.Cancel("Operation canceled"));
                return Envelope<string>.Failure(ex);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DeployForm.Open", dbCtx.ConnectionString, false);
                // Shows the innermost exception's message rather than the message of an outer
                // wrapper.
                await progressWindow.Done(CommitProgressForm.ProgressLog.Error(ex.GetInnermostException().Message));
                return Envelope<string>.Failure(ex);
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                UpdateFromModel();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DeployForm.Model_PropertyChanged");
            }
        }

        /// <summary>
        /// Pushes every model value into the controls, then enables only the controls of the chosen
        /// target. OK follows the model's IsValid.
        /// </summary>
        private void UpdateFromModel()
        {
            _isUpdating = true;
            rdoDatabase.Checked = _model.TargetIsDatabase;
            rdoVersionControl.Checked = _model.TargetIsVersion;
            rdoFolder.Checked = _model.TargetIsFolder;
            cmbDatabase.SelectedItem = _model.Database;
            cmbConnection.SelectedItem = _model.VersionControlConnection;
            cmbBranch.SelectedItem = _model.Branch;
            txtRevision.Text = _model.Revision;
            // A null folder is compared as "", so an empty box is not rewritten. Assigning only on
            // a real difference keeps text the user is typing from being reassigned as it
            // round-trips through the model.
            if (txtFolder.Text != (_model.Folder ?? ""))
                txtFolder.Text = _model.Folder;
            chkValidationBypass.Checked = _model.DacpacValidationBypass;
            _isUpdating = false;

            cmbDatabase.Enabled = _model.TargetIsDatabase;
            // When no connection is selected, the null-conditional test below is false, so the
            // branch list stays disabled.
            cmbConnection.Enabled = cmbBranch.Enabled = btnRevision.Enabled = _model.TargetIsVersion;
            // Only Git has branches.
            cmbBranch.Enabled &= _model.VersionControlConnection?.Value.Type == VCS.VersionControlSystem.VCS_Type.Git;
            txtFolder.Enabled = btnFolder.Enabled = _model.TargetIsFolder;
            btnOK.Enabled = _model.IsValid;
        }

        private void Control_Changed(object sender, EventArgs e)
        {
            if (_isUpdating)
                return;
            try
            {
                // Unchecking a radio button also raises CheckedChanged, so the Checked test lets
                // only the newly checked button set Target. For example, switching from Database
                // to Folder fires for rdoDatabase, which is ignored, and for rdoFolder, which sets
                // Folder.
                if (sender == rdoDatabase && rdoDatabase.Checked)
                    _model.Target = DeployFormModel.Target_Type.Database;
                else if (sender == rdoVersionControl && rdoVersionControl.Checked)
                    _model.Target = DeployFormModel.Target_Type.VersionControl;
                else if (sender == rdoFolder && rdoFolder.Checked)
                    _model.Target = DeployFormModel.Target_Type.Folder;
                else if (sender == cmbDatabase)
                    _model.Database = cmbDatabase.SelectedItem as DeployFormModel.DatabaseItem;
                else if (sender == cmbConnection)
                    _model.VersionControlConnection = cmbConnection.SelectedItem as DeployFormModel.ConnectionItem;
                else if (sender == cmbBranch)
                    _model.Branch = cmbBranch.SelectedItem as DeployFormModel.Entry;
                else if (sender == txtFolder)
                    _model.Folder = txtFolder.Text;
                else if (sender == chkValidationBypass)
                    _model.DacpacValidationBypass = chkValidationBypass.Checked;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DeployForm.Control_Changed");
            }
        }

        /// <summary>
        /// This is an async void handler, so every exception must be caught here. A cancelled
        /// revision pick is dropped silently, and other failures are logged.
        /// </summary>
        private async void btnRevision_Click(object sender, EventArgs e)
        {
            try
            {
                await _model.SelectRevision();
            }
            catch (Exception ex) when (ex.IsCancellation())
            {
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DeployForm.btnRevision_Click");
            }
        }

        private void btnFolder_Click(object sender, EventArgs e)
        {
            try
            {
                _model.SelectFolder();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DeployForm.btnFolder_Click");
            }
        }
    }
}
