namespace WelraVex.Forms
{
    partial class ContactForm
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
            this.lblThanks = new System.Windows.Forms.Label();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.pnlRating = new System.Windows.Forms.FlowLayoutPanel();
            this.rdoRating1 = new System.Windows.Forms.RadioButton();
            this.rdoRating2 = new System.Windows.Forms.RadioButton();
            this.rdoRating3 = new System.Windows.Forms.RadioButton();
            this.rdoRating4 = new System.Windows.Forms.RadioButton();
            this.rdoRating5 = new System.Windows.Forms.RadioButton();
            this.lblMessage = new System.Windows.Forms.Label();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.lblEmail = new System.Windows.Forms.Label();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pnlRating.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblThanks
            // 
            this.lblThanks.AutoSize = true;
            this.lblThanks.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblThanks.Location = new System.Drawing.Point(12, 9);
            this.lblThanks.Name = "lblThanks";
            this.lblThanks.Size = new System.Drawing.Size(178, 16);
            this.lblThanks.TabIndex = 0;
            this.lblThanks.Text = "Thank you for your rating!";
            // 
            // lblPrompt
            // 
            this.lblPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblPrompt.Location = new System.Drawing.Point(12, 34);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(410, 30);
            this.lblPrompt.TabIndex = 1;
            // 
            // pnlRating
            // 
            this.pnlRating.Controls.Add(this.rdoRating1);
            this.pnlRating.Controls.Add(this.rdoRating2);
            this.pnlRating.Controls.Add(this.rdoRating3);
            this.pnlRating.Controls.Add(this.rdoRating4);
            this.pnlRating.Controls.Add(this.rdoRating5);
            this.pnlRating.Location = new System.Drawing.Point(12, 67);
            this.pnlRating.Name = "pnlRating";
            this.pnlRating.Size = new System.Drawing.Size(410, 25);
            this.pnlRating.TabIndex = 2;
            // 
            // rdoRating1
            // 
            this.rdoRating1.AutoSize = true;
            this.rdoRating1.Name = "rdoRating1";
            this.rdoRating1.TabIndex = 0;
            this.rdoRating1.Text = "&1";
            this.rdoRating1.UseVisualStyleBackColor = true;
            // 
            // rdoRating2
            // 
            this.rdoRating2.AutoSize = true;
            this.rdoRating2.Name = "rdoRating2";
            this.rdoRating2.TabIndex = 1;
            this.rdoRating2.Text = "&2";
            this.rdoRating2.UseVisualStyleBackColor = true;
            // 
            // rdoRating3
            // 
            this.rdoRating3.AutoSize = true;
            this.rdoRating3.Name = "rdoRating3";
            this.rdoRating3.TabIndex = 2;
            this.rdoRating3.Text = "&3";
            this.rdoRating3.UseVisualStyleBackColor = true;
            // 
            // rdoRating4
            // 
            this.rdoRating4.AutoSize = true;
            this.rdoRating4.Name = "rdoRating4";
            this.rdoRating4.TabIndex = 3;
            this.rdoRating4.Text = "&4";
            this.rdoRating4.UseVisualStyleBackColor = true;
            // 
            // rdoRating5
            // 
            this.rdoRating5.AutoSize = true;
            this.rdoRating5.Name = "rdoRating5";
            this.rdoRating5.TabIndex = 4;
            this.rdoRating5.Text = "&5 (best)";
            this.rdoRating5.UseVisualStyleBackColor = true;
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(12, 100);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(211, 13);
            this.lblMessage.TabIndex = 3;
            this.lblMessage.Text = "&Tell us more: what works, what could be better?";
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.Location = new System.Drawing.Point(12, 117);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMessage.Size = new System.Drawing.Size(410, 100);
            this.txtMessage.TabIndex = 4;
            // 
            // lblEmail
            // 
            this.lblEmail.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblEmail.AutoSize = true;
            this.lblEmail.Location = new System.Drawing.Point(12, 226);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.Size = new System.Drawing.Size(160, 13);
            this.lblEmail.TabIndex = 5;
            this.lblEmail.Text = "&E-mail (optional, for a reply):";
            // 
            // txtEmail
            // 
            this.txtEmail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtEmail.Location = new System.Drawing.Point(175, 223);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Size = new System.Drawing.Size(247, 20);
            this.txtEmail.TabIndex = 6;
            // 
            // btnSend
            // 
            this.btnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSend.Location = new System.Drawing.Point(266, 256);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 7;
            this.btnSend.Text = "&Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(347, 256);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "No, thanks";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ContactForm
            // 
            this.AcceptButton = this.btnSend;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(434, 291);
            this.Controls.Add(this.lblThanks);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.pnlRating);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.txtEmail);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.btnCancel);
            this.Icon = global::WelraVex.Properties.Resources.welravex;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 300);
            this.Name = "ContactForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WelraVex Feedback";
            this.pnlRating.ResumeLayout(false);
            this.pnlRating.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label lblThanks;
        private System.Windows.Forms.Label lblPrompt;
        private System.Windows.Forms.FlowLayoutPanel pnlRating;
        private System.Windows.Forms.RadioButton rdoRating1;
        private System.Windows.Forms.RadioButton rdoRating2;
        private System.Windows.Forms.RadioButton rdoRating3;
        private System.Windows.Forms.RadioButton rdoRating4;
        private System.Windows.Forms.RadioButton rdoRating5;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.TextBox txtMessage;
        private System.Windows.Forms.Label lblEmail;
        private System.Windows.Forms.TextBox txtEmail;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.Button btnCancel;
    }
}
