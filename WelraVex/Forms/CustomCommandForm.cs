/*
 * Dialog that edits a custom command's name, command line and its auto-close and commit-output
 * flags. Choosing a preset copies all four values into the controls. The Command property builds a
 * new value from the controls, trimmed, each time it is read. OK is enabled only while both the
 * name and the command line hold non-whitespace text.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    /// <summary>
    /// Edits one custom command of a Folder connection: its menu name, the command line, and how it
    /// runs. A preset fills all of them.
    /// </summary>
    internal partial class CustomCommandForm : Form
    {
        public CustomCommandForm()
        {
            InitializeComponent();
            // "(none)" is a plain string, so it fails the type test in
            // cmbPreset_SelectedIndexChanged and leaves the fields as they are, which makes index
            // 0 a harmless default.
            cmbPreset.Items.Add("(none)");
            cmbPreset.Items.AddRange(ConnectionInfo.CustomCommandPresets.Cast<object>().ToArray());
            cmbPreset.SelectedIndex = 0;
            this.ApplyTheme();
            UpdateState();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the preset list is built and "(none)"
        /// is selected before the command's own values overwrite the fields.
        /// </summary>
        public CustomCommandForm(ConnectionInfo.CustomCommand command) : this()
        {
            Text = "Edit Custom Command";
            txtName.Text = command.Name;
            txtCommand.Text = command.Command;
            chkAutoClose.Checked = command.AutoClose;
            chkCommitOutput.Checked = command.CommitOutput;
        }

        /// <summary>
        /// The command as entered; read it after the dialog returns OK.
        /// </summary>
        public ConnectionInfo.CustomCommand Command => new ConnectionInfo.CustomCommand(txtName.Text.Trim(), txtCommand.Text.Trim(), chkAutoClose.Checked, chkCommitOutput.Checked);

        /// <summary>
        /// For example, a name of "Build" with a command of "   " trims to an empty command, so OK
        /// stays disabled.
        /// </summary>
        private void UpdateState()
        {
            btnOK.Enabled = txtName.Text.Trim().Length > 0 && txtCommand.Text.Trim().Length > 0;
        }

        private void cmbPreset_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (cmbPreset.SelectedItem is ConnectionInfo.CustomCommand preset)
                {
                    txtName.Text = preset.Name;
                    txtCommand.Text = preset.Command;
                    chkAutoClose.Checked = preset.AutoClose;
                    chkCommitOutput.Checked = preset.CommitOutput;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CustomCommandForm.cmbPreset_SelectedIndexChanged");
            }
        }

        /// <summary>
        /// Errors are logged here rather than rethrown, because an exception leaving an event
        /// handler would reach the UI message loop.
        /// </summary>
        private void Text_Changed(object sender, EventArgs e)
        {
            try
            {
                UpdateState();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CustomCommandForm.Text_Changed");
            }
        }
    }
}
