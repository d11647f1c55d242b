// Stand-in for Ookii.Dialogs.WinForms' InputDialog and VistaFolderBrowserDialog (the package is not served on NuGet
// here, and the real dialogs draw with Windows-only APIs): small WinForms dialogs with the members the add-in uses.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    /// <summary>Asks for one line of text under a main instruction; OK or Cancel.</summary>
    public class InputDialog : Component
    {
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Input { get; set; } = "";

        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            // Under Mono every thread's message loop reads the one X connection: a dialog looping on a second thread
            // takes events the UI thread waits for and can hang it. A call from another thread shows it on the UI thread.
            var ui = owner as Control ?? Application.OpenForms.Cast<Form>().FirstOrDefault();
            if (ui != null && ui.InvokeRequired)
                return (DialogResult)ui.Invoke(new Func<DialogResult>(() => ShowDialog(owner)));
            using (var form = new Form { Text = WindowTitle ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = owner == null, StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                ClientSize = new Size(420, 0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
            {
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12) };
                panel.Controls.Add(new Label { Text = MainInstruction ?? "", AutoSize = true, MaximumSize = new Size(400, 0), Font = new Font(form.Font.FontFamily, 11f), ForeColor = Color.FromArgb(0, 51, 153), Margin = new Padding(0, 0, 0, 8) });
                var box = new TextBox { Text = Input ?? "", Width = 400 };
                panel.Controls.Add(box);
                var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Size = new Size(400, 32), Margin = new Padding(0, 10, 0, 0) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                panel.Controls.Add(buttons);
                form.Controls.Add(panel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                var result = form.ShowDialog(owner);
                if (result == DialogResult.OK) Input = box.Text;
                return result;
            }
        }
    }

    /// <summary>Lets the user pick a folder (through WinForms' folder browser).</summary>
    public class VistaFolderBrowserDialog : Component
    {
        public string SelectedPath { get; set; } = "";

        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath ?? "", ShowNewFolderButton = true })
            {
                var result = dialog.ShowDialog(owner);
                if (result == DialogResult.OK) SelectedPath = dialog.SelectedPath;
                return result;
            }
        }
    }
}
