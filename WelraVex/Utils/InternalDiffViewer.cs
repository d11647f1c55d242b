using System;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Utils
{
    /// <summary>
    /// The built-in diff window: the two scripts side by side (or in one column), changed lines
    /// coloured. Used when no external diff tool is configured.
    /// </summary>
    internal partial class InternalDiffViewer : Form
    {
        public InternalDiffViewer(string leftName, string leftText, string rightName, string rightText)
        {
            InitializeComponent();
            Text = $"Diff - {leftName} / {rightName}";
            diffViewer.OldTextHeader = leftName;
            diffViewer.OldText = leftText ?? "";
            diffViewer.NewTextHeader = rightName;
            diffViewer.NewText = rightText ?? "";
            this.ApplyTheme();
        }

        private void chkSideBySide_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                diffViewer.IsSideBySide = chkSideBySide.Checked;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "InternalDiffViewer.chkSideBySide_CheckedChanged");
            }
        }
    }
}
