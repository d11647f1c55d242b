/*
 * Shows how a commit ended, in a window whose properties the caller sets before showing it. The
 * Load handler copies those properties into the controls and hides each part left empty. The
 * support placeholder in the top message becomes a link that opens the contact form with the
 * exception text. The commit link carries CommitUrl as its link data. Each handler logs its own
 * exceptions instead of letting them leave the window.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Troubleshooting;

namespace WelraVex.Forms
{
    /// <summary>
    /// Tells how a commit ended: the commit made (with a link to it), the error met, and a diagnostic
    /// log to copy and send to support. The properties are set before the window is shown.
    /// </summary>
    internal partial class LogMessageForm : Form
    {
        /// <summary>
        /// Stands in TopMessage for a link to the support form.
        /// </summary>
        private const string SUPPORT_LINK = "%SUPPORT_LINK%";
        /// <summary>
        /// Its length sets the link span: in "Contact %SUPPORT_LINK%." the placeholder is at 8, so
        /// characters 8 to 23 of the shown text become the link.
        /// </summary>
        private const string SUPPORT_LINK_TEXT = "WelraVex support";

        /// <summary>
        /// With no context, the title from the designer stays.
        /// </summary>
        public LogMessageForm(DatabaseContext ctx = null)
        {
            InitializeComponent();
            if (ctx != null)
                Text = $"Commit Log - {ctx.BaseComponentName}\\{ctx.DatabaseName}";
            this.ApplyTheme();
        }

        public string TopMessage { get; set; }
        public string CommitId { get; set; }
        public string CommitUrl { get; set; }
        public string ExceptionMessage { get; set; }
        /// <summary>
        /// The diagnostic log shown in the box.
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The text of an extra button (e.g. a next step after a success); no button when null.
        /// </summary>
        public string SuccessMessage { get; set; }
        public Action SuccessButtonClickCallback { get; set; }

        private void LogMessageForm_Load(object sender, EventArgs e)
        {
            try
            {
                var top = TopMessage ?? "";
                // The index is taken before replacing, and text ahead of the first placeholder
                // does not move, so it still holds; only that first occurrence becomes a link.
                var linkAt = top.IndexOf(SUPPORT_LINK, StringComparison.Ordinal);
                lnkTop.Text = top.Replace(SUPPORT_LINK, SUPPORT_LINK_TEXT);
                // This is cleared because a new link label treats its whole text as one link.
                lnkTop.Links.Clear();
                if (linkAt >= 0)
                    lnkTop.Links.Add(linkAt, SUPPORT_LINK_TEXT.Length);

                lnkCommit.Visible = !string.IsNullOrEmpty(CommitId);
                lnkCommit.Text = "Commit: " + CommitId;
                lnkCommit.Links.Clear();
                if (!string.IsNullOrEmpty(CommitUrl))
                    lnkCommit.Links.Add("Commit: ".Length, CommitId?.Length ?? 0, CommitUrl);

                lblException.Text = ExceptionMessage ?? "";
                lblException.Visible = !string.IsNullOrEmpty(ExceptionMessage);
                // Turning \r\n into \n first makes both line-break styles end as one
                // Environment.NewLine, with no doubled \r.
                txtLog.Text = (ErrorMessage ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                btnCopy.Enabled = txtLog.TextLength > 0;
                btnSuccess.Text = SuccessMessage ?? "";
                // An empty string still shows the button; only null hides it.
                btnSuccess.Visible = SuccessMessage != null;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "LogMessageForm_Load");
            }
        }

        private void lnkTop_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                ContactSupportTroubleshooter.OpenWebContactForm(ExceptionMessage ?? "");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "LogMessageForm.lnkTop_LinkClicked");
            }
        }

        private void lnkCommit_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Common.OpenUrl((string)e.Link.LinkData);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "LogMessageForm.lnkCommit_LinkClicked");
            }
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            try
            {
                // true keeps the text on the clipboard after the application exits.
                Clipboard.SetDataObject(txtLog.Text, true);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "LogMessageForm.btnCopy_Click");
            }
        }

        private void btnSuccess_Click(object sender, EventArgs e)
        {
            try
            {
                // The callback runs only after Close is called; an exception from either call is
                // logged below.
                Close();
                SuccessButtonClickCallback?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "LogMessageForm.btnSuccess_Click");
            }
        }
    }
}
