namespace WelraVex.Forms
{
	partial class TrialPromptForm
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrialPromptForm));
			this.btnOK = new System.Windows.Forms.Button();
			this.btnLicense = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnPurchasePro = new System.Windows.Forms.Button();
			this.btnStartTrial = new System.Windows.Forms.Button();
			this.panel2 = new System.Windows.Forms.Panel();
			this.pnlPro_TrialExpired = new System.Windows.Forms.Panel();
			this.grpExt = new System.Windows.Forms.GroupBox();
			this.btnExt = new System.Windows.Forms.Button();
			this.label6 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.lnkPro = new System.Windows.Forms.LinkLabel();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.pnlTrialText = new System.Windows.Forms.Panel();
			this.label1 = new System.Windows.Forms.Label();
			this.lblMessage = new System.Windows.Forms.Label();
			this.lnkTrial = new System.Windows.Forms.LinkLabel();
			this.label2 = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.pnlPro_TrialExpired.SuspendLayout();
			this.grpExt.SuspendLayout();
			this.pnlTrialText.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(379, 9);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 33;
			this.btnOK.Text = "&OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnLicense
			// 
			this.btnLicense.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnLicense.Location = new System.Drawing.Point(246, 9);
			this.btnLicense.Name = "btnLicense";
			this.btnLicense.Size = new System.Drawing.Size(127, 23);
			this.btnLicense.TabIndex = 39;
			this.btnLicense.Text = "&Import License Key...";
			this.btnLicense.UseVisualStyleBackColor = true;
			this.btnLicense.Click += new System.EventHandler(this.btnLicense_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.btnPurchasePro);
			this.panel1.Controls.Add(this.btnStartTrial);
			this.panel1.Controls.Add(this.btnOK);
			this.panel1.Controls.Add(this.btnLicense);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 94);
			this.panel1.Margin = new System.Windows.Forms.Padding(2);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(463, 44);
			this.panel1.TabIndex = 50;
			// 
			// btnPurchasePro
			// 
			this.btnPurchasePro.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnPurchasePro.Location = new System.Drawing.Point(10, 9);
			this.btnPurchasePro.Margin = new System.Windows.Forms.Padding(2);
			this.btnPurchasePro.Name = "btnPurchasePro";
			this.btnPurchasePro.Size = new System.Drawing.Size(127, 23);
			this.btnPurchasePro.TabIndex = 41;
			this.btnPurchasePro.Text = "&Purchase";
			this.btnPurchasePro.UseVisualStyleBackColor = true;
			this.btnPurchasePro.Visible = false;
			this.btnPurchasePro.Click += new System.EventHandler(this.btnPurchasePro_Click);
			// 
			// btnStartTrial
			// 
			this.btnStartTrial.Location = new System.Drawing.Point(10, 9);
			this.btnStartTrial.Margin = new System.Windows.Forms.Padding(2);
			this.btnStartTrial.Name = "btnStartTrial";
			this.btnStartTrial.Size = new System.Drawing.Size(127, 23);
			this.btnStartTrial.TabIndex = 40;
			this.btnStartTrial.Text = "&Start Free Trial";
			this.btnStartTrial.UseVisualStyleBackColor = true;
			this.btnStartTrial.Click += new System.EventHandler(this.btnStartTrial_Click);
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.pnlPro_TrialExpired);
			this.panel2.Controls.Add(this.pnlTrialText);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Location = new System.Drawing.Point(0, 0);
			this.panel2.Margin = new System.Windows.Forms.Padding(2);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(463, 94);
			this.panel2.TabIndex = 51;
			// 
			// pnlPro_TrialExpired
			// 
			this.pnlPro_TrialExpired.Controls.Add(this.grpExt);
			this.pnlPro_TrialExpired.Controls.Add(this.label3);
			this.pnlPro_TrialExpired.Controls.Add(this.lnkPro);
			this.pnlPro_TrialExpired.Controls.Add(this.label4);
			this.pnlPro_TrialExpired.Controls.Add(this.label5);
			this.pnlPro_TrialExpired.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlPro_TrialExpired.Location = new System.Drawing.Point(0, 0);
			this.pnlPro_TrialExpired.Margin = new System.Windows.Forms.Padding(2);
			this.pnlPro_TrialExpired.Name = "pnlPro_TrialExpired";
			this.pnlPro_TrialExpired.Size = new System.Drawing.Size(463, 94);
			this.pnlPro_TrialExpired.TabIndex = 53;
			this.pnlPro_TrialExpired.Visible = false;
			// 
			// grpExt
			// 
			this.grpExt.Controls.Add(this.btnExt);
			this.grpExt.Controls.Add(this.label6);
			this.grpExt.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.grpExt.Location = new System.Drawing.Point(80, 98);
			this.grpExt.Name = "grpExt";
			this.grpExt.Size = new System.Drawing.Size(292, 68);
			this.grpExt.TabIndex = 56;
			this.grpExt.TabStop = false;
			this.grpExt.Text = "Need more time?";
			this.grpExt.Visible = false;
			// 
			// btnExt
			// 
			this.btnExt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnExt.Location = new System.Drawing.Point(83, 31);
			this.btnExt.Margin = new System.Windows.Forms.Padding(2);
			this.btnExt.Name = "btnExt";
			this.btnExt.Size = new System.Drawing.Size(134, 23);
			this.btnExt.TabIndex = 56;
			this.btnExt.Text = "&Start Extended Trial";
			this.btnExt.UseVisualStyleBackColor = true;
			this.btnExt.Click += new System.EventHandler(this.btnExt_Click);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(79, 16);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(144, 13);
			this.label6.TabIndex = 55;
			this.label6.Text = "Click for a free extended trial:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(10, 33);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(440, 27);
			this.label3.TabIndex = 49;
			this.label3.Text = "This free license of WelraVex is limited to SQL Server Express edition basic operations.\r\nTo continue with the current operation, please purchase a license.";
			// 
			// lnkPro
			// 
			this.lnkPro.AutoSize = true;
			this.lnkPro.Location = new System.Drawing.Point(33, 71);
			this.lnkPro.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lnkPro.Name = "lnkPro";
			this.lnkPro.Size = new System.Drawing.Size(167, 13);
			this.lnkPro.TabIndex = 50;
			this.lnkPro.TabStop = true;
			this.lnkPro.Text = "https://www.vendor.example/buy/";
			this.lnkPro.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkPro_LinkClicked);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(10, 71);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(380, 13);
			this.label4.TabIndex = 49;
			this.label4.Text = "Visit https://www.vendor.example/buy/   or click \"Purchase\" below to continue.";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(10, 9);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(444, 13);
			this.label5.TabIndex = 41;
			this.label5.Text = "Thank you for trying WelraVex! Your trial license has expired and reverted to a free license.";
			// 
			// pnlTrialText
			// 
			this.pnlTrialText.Controls.Add(this.label1);
			this.pnlTrialText.Controls.Add(this.lblMessage);
			this.pnlTrialText.Controls.Add(this.lnkTrial);
			this.pnlTrialText.Controls.Add(this.label2);
			this.pnlTrialText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlTrialText.Location = new System.Drawing.Point(0, 0);
			this.pnlTrialText.Margin = new System.Windows.Forms.Padding(2);
			this.pnlTrialText.Name = "pnlTrialText";
			this.pnlTrialText.Size = new System.Drawing.Size(463, 94);
			this.pnlTrialText.TabIndex = 51;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(10, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(206, 13);
			this.label1.TabIndex = 53;
			this.label1.Text = "Thank you for your interest in WelraVex!";
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(10, 33);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(440, 27);
			this.lblMessage.TabIndex = 49;
			this.lblMessage.Text = "This free license of WelraVex is limited to SQL Server Express edition basic operations.\r\nTo continue with the current operation, please sign up for a free trial of WelraVex.";
			// 
			// lnkTrial
			// 
			this.lnkTrial.AutoSize = true;
			this.lnkTrial.Location = new System.Drawing.Point(33, 71);
			this.lnkTrial.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lnkTrial.Name = "lnkTrial";
			this.lnkTrial.Size = new System.Drawing.Size(166, 13);
			this.lnkTrial.TabIndex = 50;
			this.lnkTrial.TabStop = true;
			this.lnkTrial.Text = "https://www.vendor.example/trial/";
			this.lnkTrial.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkTrial_LinkClicked);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(10, 71);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(388, 13);
			this.label2.TabIndex = 49;
			this.label2.Text = "Visit https://www.vendor.example/trial/   or click \"Start Free Trial\" below to begin.";
			// 
			// TrialPromptForm
			// 
			this.AcceptButton = this.btnStartTrial;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.CancelButton = this.btnOK;
			this.ClientSize = new System.Drawing.Size(463, 138);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TrialPromptForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "WelraVex License Required";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TrialPromptForm_FormClosing);
			this.Load += new System.EventHandler(this.TrialPromptForm_Load);
			this.Shown += new System.EventHandler(this.TrialPromptForm_Shown);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.pnlPro_TrialExpired.ResumeLayout(false);
			this.pnlPro_TrialExpired.PerformLayout();
			this.grpExt.ResumeLayout(false);
			this.grpExt.PerformLayout();
			this.pnlTrialText.ResumeLayout(false);
			this.pnlTrialText.PerformLayout();
			this.ResumeLayout(false);

		}

		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnLicense;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Button btnStartTrial;
		private System.Windows.Forms.Panel pnlTrialText;
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.LinkLabel lnkTrial;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnPurchasePro;
		private System.Windows.Forms.Panel pnlPro_TrialExpired;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.LinkLabel lnkPro;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox grpExt;
		private System.Windows.Forms.Button btnExt;
		private System.Windows.Forms.Label label6;
	}
}
