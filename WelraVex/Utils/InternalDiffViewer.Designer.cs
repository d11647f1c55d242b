namespace WelraVex.Utils
{
    partial class InternalDiffViewer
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
            this.diffViewer = new global::DiffPlex.WindowsForms.Controls.DiffViewer();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.chkSideBySide = new System.Windows.Forms.CheckBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // diffViewer
            // 
            this.diffViewer.BackColor = System.Drawing.SystemColors.Window;
            this.diffViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.diffViewer.IsSideBySide = true;
            this.diffViewer.Location = new System.Drawing.Point(0, 0);
            this.diffViewer.Name = "diffViewer";
            this.diffViewer.Size = new System.Drawing.Size(984, 620);
            this.diffViewer.TabIndex = 0;
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.Add(this.chkSideBySide);
            this.pnlBottom.Controls.Add(this.btnClose);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 620);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(984, 41);
            this.pnlBottom.TabIndex = 1;
            // 
            // chkSideBySide
            // 
            this.chkSideBySide.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.chkSideBySide.AutoSize = true;
            this.chkSideBySide.Checked = true;
            this.chkSideBySide.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSideBySide.Location = new System.Drawing.Point(12, 12);
            this.chkSideBySide.Name = "chkSideBySide";
            this.chkSideBySide.Size = new System.Drawing.Size(85, 17);
            this.chkSideBySide.TabIndex = 1;
            this.chkSideBySide.Text = "&Side by side";
            this.chkSideBySide.UseVisualStyleBackColor = true;
            this.chkSideBySide.CheckedChanged += new System.EventHandler(this.chkSideBySide_CheckedChanged);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(897, 9);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "&Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // InternalDiffViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(984, 661);
            this.Controls.Add(this.diffViewer);
            this.Controls.Add(this.pnlBottom);
            this.Icon = global::WelraVex.Properties.Resources.welravex;
            this.MinimumSize = new System.Drawing.Size(400, 300);
            this.Name = "InternalDiffViewer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Diff";
            this.pnlBottom.ResumeLayout(false);
            this.pnlBottom.PerformLayout();
            this.ResumeLayout(false);

        }

        private global::DiffPlex.WindowsForms.Controls.DiffViewer diffViewer;
        private System.Windows.Forms.Panel pnlBottom;
        private System.Windows.Forms.CheckBox chkSideBySide;
        private System.Windows.Forms.Button btnClose;
    }
}
