namespace WelraVex.Forms
{
	partial class LoginOAuthForm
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
			this.lblMessage = new System.Windows.Forms.Label();
			this.btnUsernamePassword = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.lblMessage.Location = new System.Drawing.Point(12, 12);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(360, 70);
			this.lblMessage.TabIndex = 0;
			// 
			// btnUsernamePassword
			// 
			this.btnUsernamePassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnUsernamePassword.Location = new System.Drawing.Point(126, 92);
			this.btnUsernamePassword.Name = "btnUsernamePassword";
			this.btnUsernamePassword.Size = new System.Drawing.Size(165, 23);
			this.btnUsernamePassword.TabIndex = 1;
			this.btnUsernamePassword.Text = "Use &username and password";
			this.btnUsernamePassword.UseVisualStyleBackColor = true;
			this.btnUsernamePassword.Click += new System.EventHandler(this.btnUsernamePassword_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.Location = new System.Drawing.Point(297, 92);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// LoginOAuthForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(384, 127);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnUsernamePassword);
			this.Controls.Add(this.lblMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LoginOAuthForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Sign in";
			this.Shown += new System.EventHandler(this.LoginOAuthForm_Shown);
			this.ResumeLayout(false);

		}

		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.Button btnUsernamePassword;
		private System.Windows.Forms.Button btnCancel;
	}
}
