namespace WelraVex.Forms
{
    partial class LogMessageForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lnkTop = new System.Windows.Forms.LinkLabel();
            this.lnkCommit = new System.Windows.Forms.LinkLabel();
            this.lblException = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnSuccess = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lnkTop
            // 
            this.lnkTop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lnkTop.Location = new System.Drawing.Point(12, 9);
            this.lnkTop.Name = "lnkTop";
            this.lnkTop.Size = new System.Drawing.Size(560, 32);
            this.lnkTop.TabIndex = 0;
            this.lnkTop.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkTop_LinkClicked);
            // 
            // lnkCommit
            // 
            this.lnkCommit.AutoSize = true;
            this.lnkCommit.Location = new System.Drawing.Point(12, 44);
            this.lnkCommit.Name = "lnkCommit";
            this.lnkCommit.Size = new System.Drawing.Size(44, 13);
            this.lnkCommit.TabIndex = 1;
            this.lnkCommit.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkCommit_LinkClicked);
            // 
            // lblException
            // 
            this.lblException.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblException.ForeColor = System.Drawing.Color.Red;
            this.lblException.Location = new System.Drawing.Point(12, 62);
            this.lblException.Name = "lblException";
            this.lblException.Size = new System.Drawing.Size(560, 32);
            this.lblException.TabIndex = 2;
            // 
            // txtLog
            // 
            this.txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLog.Font = new System.Drawing.Font("Courier New", 9F);
            this.txtLog.Location = new System.Drawing.Point(12, 97);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(560, 223);
            this.txtLog.TabIndex = 3;
            this.txtLog.WordWrap = false;
            // 
            // btnCopy
            // 
            this.btnCopy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCopy.Location = new System.Drawing.Point(12, 330);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(110, 23);
            this.btnCopy.TabIndex = 4;
            this.btnCopy.Text = "&Copy to Clipboard";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnSuccess
            // 
            this.btnSuccess.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSuccess.AutoSize = true;
            this.btnSuccess.Location = new System.Drawing.Point(386, 330);
            this.btnSuccess.Name = "btnSuccess";
            this.btnSuccess.Size = new System.Drawing.Size(105, 23);
            this.btnSuccess.TabIndex = 5;
            this.btnSuccess.UseVisualStyleBackColor = true;
            this.btnSuccess.Visible = false;
            this.btnSuccess.Click += new System.EventHandler(this.btnSuccess_Click);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(497, 330);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // LogMessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(584, 365);
            this.Controls.Add(this.lnkTop);
            this.Controls.Add(this.lnkCommit);
            this.Controls.Add(this.lblException);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.btnSuccess);
            this.Controls.Add(this.btnClose);
            this.Icon = global::WelraVex.Properties.Resources.welravex;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 300);
            this.Name = "LogMessageForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Commit Log";
            this.Load += new System.EventHandler(this.LogMessageForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.LinkLabel lnkTop;
        private System.Windows.Forms.LinkLabel lnkCommit;
        private System.Windows.Forms.Label lblException;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Button btnCopy;
        private System.Windows.Forms.Button btnSuccess;
        private System.Windows.Forms.Button btnClose;
    }
}
