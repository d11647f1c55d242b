/*
 * Shows the licence held by LicenseModel.Instance in disabled text boxes and lets the user import
 * a new key. The constructor builds the controls, applies the theme and raises notifications. Load
 * logs the open and fills the boxes through SetLicenseText, and the import button runs that fill
 * again after a successful import. The message label's text and link depend on whether the licence
 * is paid, an active trial, an expired trial or none of these. Clicking the link opens the address
 * stored by GenerateLink, and FormClosing logs the close reason.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Telemetry;

namespace WelraVex.Forms
{
	/// <summary>
	/// A modal dialog that displays the current licence and lets the user import a new key.
	/// Opening, closing and clicks are logged to telemetry.
	/// </summary>
	public class LicenseForm : Form
	{
		/// <summary>
		/// Built from this form before the designer runs; NotifyOfEvents is called on it after the
		/// theme is applied and again after each successful import.
		/// </summary>
		private Notification _notification;
		private System.ComponentModel.IContainer components;
		private Button btnOK;
		private Button btnLicense;
		private TextBox txtLicense;
		private Label label1;
		private TextBox txtName;
		private TextBox txtCompany;
		private TextBox txtEmail;
		private TextBox txtQuantity;
		private TextBox txtExpiration;
		private TextBox txtEditions;
		private TextBox txtVersions;
		private LinkLabel lblMessage;
		private Panel panel1;
		private Panel panel2;

		public LicenseForm()
		{
			try
			{
				_notification = new Notification(this);
				InitializeComponent();
				this.ApplyTheme();
				_notification.NotifyOfEvents();
			}
			catch (Exception ex)
			{
				// Any failure during construction is logged and the form closes instead of showing
				// half built.
				ExceptionHandler.Log(ex, "LicenseForm.Constructor");
				Close();
			}
		}
		private void LicenseForm_Load(object sender, EventArgs e)
		{
			try
			{
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DialogOpen, "LicenseForm");
				// Load runs before the form is first shown, so the designer's placeholder text is
				// replaced before the user sees it.
				SetLicenseText();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "LicenseForm.LicenseForm_Load");
				Close();
			}
		}
		/// <summary>
		/// Fills every field from LicenseModel.Instance. This runs again after a successful key
		/// import, so each field is overwritten rather than added to.
		/// </summary>
		private void SetLicenseText()
		{
			// The label starts hidden in the designer; it is cleared and shown here, and one of
			// the branches at the end sets its text.
			lblMessage.Text = "";
			lblMessage.Visible = true;
			// This replaces the designer's "Loading license information..." placeholder.
			txtLicense.Text = $"WelraVex {LicenseModel.Instance.LicenseDescription}";
			txtName.Text = LicenseModel.Instance.Holder?.Name;
			// A missing holder or company shows a placeholder, while a missing name or e-mail
			// leaves its box empty.
			txtCompany.Text = LicenseModel.Instance.Holder?.Company ?? "(No company name)";
			txtEmail.Text = LicenseModel.Instance.Holder?.Email;
			// The count is appended as is, so a quantity of 5 reads "Licenses: 5".
			txtQuantity.Text = "Licenses: " + LicenseModel.Instance.Quantity;
			// Expired is tested before active, so if both flags were set the "expired on" line
			// would be shown.
			if (LicenseModel.Instance.IsExpiredTrial)
			{
				txtExpiration.Text = "Trial license expired on " + LicenseModel.Instance.TrialInfo.EndDate.ToShortDateString();
			}
			else if (LicenseModel.Instance.IsActiveTrial)
			{
				txtExpiration.Text = "Trial license expires on " + LicenseModel.Instance.TrialInfo.EndDate.ToShortDateString();
			}
			else
			{
				// Cleared for non-trial licences so a rerun after an import keeps no stale trial
				// line from the previous licence.
				txtExpiration.Text = "";
			}
			if (LicenseModel.Instance.IsFullVersionLicensed)
			{
				txtEditions.Text = "SQL Server Editions Supported: All";
			}
			else
			{
				txtEditions.Text = $"SQL Server Edition Supported: Express";
			}
			txtVersions.Text = "SQL Server Versions Supported: 2005 through 2022, Azure";
			// A paid licence takes precedence over both trial states when choosing the message.
			// Its upgrade and support lines are appended after any trial line already in
			// txtExpiration.
			if (LicenseModel.Instance.IsPaidLicense)
			{
				// For example, a paid licence whose upgrade cutoff is tomorrow and whose support
				// cutoff was yesterday ends with two lines in txtExpiration: "Free upgrades expire
				// on ..." followed by "Support agreement expired on ...", each ending in a
				// newline.
				lblMessage.Text = "Thank you for purchasing WelraVex!";
				// A cutoff of DateTime.MaxValue means the licence has no upgrade limit, so no line
				// is written for it.
				if (LicenseModel.Instance.UpgradeCutoffDate < DateTime.MaxValue)
				{
					// A cutoff equal to today still counts as current and reads "expire on"; only
					// earlier dates read "expired on".
					if (LicenseModel.Instance.UpgradeCutoffDate >= DateTime.Today.Date)
					{
						txtExpiration.Text += "Free upgrades expire on " + LicenseModel.Instance.UpgradeCutoffDate.ToShortDateString() + Environment.NewLine;
					}
					else
					{
						txtExpiration.Text += "Free upgrades expired on " + LicenseModel.Instance.UpgradeCutoffDate.ToShortDateString() + Environment.NewLine;
					}
				}
				if (LicenseModel.Instance.SupportCutoffDate < DateTime.MaxValue)
				{
					if (LicenseModel.Instance.SupportCutoffDate >= DateTime.Today.Date)
					{
						txtExpiration.Text += "Support agreement expires on " + LicenseModel.Instance.SupportCutoffDate.ToShortDateString() + Environment.NewLine;
					}
					else
					{
						txtExpiration.Text += "Support agreement expired on " + LicenseModel.Instance.SupportCutoffDate.ToShortDateString() + Environment.NewLine;
					}
				}
			}
			else if (LicenseModel.Instance.IsActiveTrial)
			{
				lblMessage.Text = "Thank you for trying WelraVex! Ready to purchase? Visit https://www.welravex.com/buy/";
				// Each non-paid branch passes a different state name (TrialActive, TrialExpired or
				// NotLoaded) to GenerateLink.
				lblMessage.GenerateLink("LicenseForm", "TrialActive");
			}
			else if (LicenseModel.Instance.IsExpiredTrial)
			{
				lblMessage.Text = "Thank you for trying WelraVex! Ready to purchase? Visit https://www.welravex.com/buy/";
				lblMessage.GenerateLink("LicenseForm", "TrialExpired");
			}
			else
			{
				// Reached when the licence is neither paid nor an active or expired trial.
				lblMessage.Text = "Visit https://www.welravex.com/trial/ to begin your free trial of WelraVex Pro";
				lblMessage.GenerateLink("LicenseForm", "NotLoaded");
			}
		}
		private void btnOK_Click(object sender, EventArgs e)
		{
			try
			{
				// Closing raises FormClosing, which logs the close. Enter and Escape also reach
				// this handler, because btnOK is both AcceptButton and CancelButton.
				Close();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "LicenseForm.btnOK_Click");
			}
		}
		private void btnLicense_Click(object sender, EventArgs e)
		{
			try
			{
				// Both buttons stay disabled while the import dialog is open, so the form cannot
				// be closed or a second import started.
				btnLicense.Enabled = false;
				btnOK.Enabled = false;
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseFormButton);
				// The fields are refreshed only when the import dialog returns true; otherwise
				// they keep showing the previous licence.
				if (LicenseModel.ShowImportLicenseKeyDialog())
				{
					SetLicenseText();
					// After a successful import, the fields and notifications are refreshed the
					// same way the constructor and Load do.
					_notification.NotifyOfEvents();
				}
				// Re-enabled whether the import succeeded or was cancelled.
				btnLicense.Enabled = true;
				btnOK.Enabled = true;
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "btnLicense_Click");
			}
		}
		private void lblMessage_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// The link target comes from LinkData, set by GenerateLink, with tracking
				// parameters added before the browser is opened.
				Common.OpenUrl(e.Link.LinkData.ToString().AppendGaTracking("LicenseForm", "MessageLink"));
				// Logs the label's whole message rather than the URL that was opened.
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseFormLink, lblMessage.Text);
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "LicenseForm.lblMessage_LinkClicked");
			}
		}
		private void LicenseForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The close reason is logged along with the form name, so closing by OK can be told
			// apart from other closes.
			Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DialogClose, $"{nameof(LicenseForm)}.{e.CloseReason}");
		}

		protected override void Dispose(bool disposing)
		{
			// Child components are disposed only on an explicit dispose; the base class runs in
			// both cases.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// panel1 is docked to the bottom and holds the two buttons, and panel2 fills the rest with
		/// the licence boxes. ControlBox is false, so the title bar has no close button and the
		/// form closes through btnOK.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseForm));
			this.btnOK = new Button();
			this.btnLicense = new Button();
			this.txtLicense = new TextBox();
			this.label1 = new Label();
			this.txtName = new TextBox();
			this.txtCompany = new TextBox();
			this.txtEmail = new TextBox();
			this.txtQuantity = new TextBox();
			this.txtExpiration = new TextBox();
			this.txtEditions = new TextBox();
			this.txtVersions = new TextBox();
			this.lblMessage = new LinkLabel();
			this.panel1 = new Panel();
			this.panel2 = new Panel();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnOK.DialogResult = DialogResult.OK;
			this.btnOK.Location = new Point(368, 9);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(75, 23);
			this.btnOK.TabIndex = 33;
			this.btnOK.Text = "&OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new EventHandler(this.btnOK_Click);
			// 
			// btnLicense
			// 
			this.btnLicense.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.btnLicense.Location = new Point(10, 9);
			this.btnLicense.Name = "btnLicense";
			this.btnLicense.Size = new Size(127, 23);
			this.btnLicense.TabIndex = 39;
			this.btnLicense.Text = "&Import License Key...";
			this.btnLicense.UseVisualStyleBackColor = true;
			this.btnLicense.Click += new EventHandler(this.btnLicense_Click);
			// 
			// txtLicense
			// 
			this.txtLicense.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtLicense.Enabled = false;
			this.txtLicense.Location = new Point(10, 27);
			this.txtLicense.Name = "txtLicense";
			this.txtLicense.Size = new Size(434, 20);
			this.txtLicense.TabIndex = 40;
			this.txtLicense.Text = "Loading license information...";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(8, 7);
			this.label1.Name = "label1";
			this.label1.Size = new Size(80, 13);
			this.label1.TabIndex = 41;
			this.label1.Text = "Current license:";
			// 
			// txtName
			// 
			this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtName.Enabled = false;
			this.txtName.Location = new Point(10, 53);
			this.txtName.Name = "txtName";
			this.txtName.Size = new Size(434, 20);
			this.txtName.TabIndex = 42;
			// 
			// txtCompany
			// 
			this.txtCompany.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtCompany.Enabled = false;
			this.txtCompany.Location = new Point(10, 79);
			this.txtCompany.Name = "txtCompany";
			this.txtCompany.Size = new Size(434, 20);
			this.txtCompany.TabIndex = 43;
			// 
			// txtEmail
			// 
			this.txtEmail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtEmail.Enabled = false;
			this.txtEmail.Location = new Point(10, 105);
			this.txtEmail.Name = "txtEmail";
			this.txtEmail.Size = new Size(434, 20);
			this.txtEmail.TabIndex = 44;
			// 
			// txtQuantity
			// 
			this.txtQuantity.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtQuantity.Enabled = false;
			this.txtQuantity.Location = new Point(10, 131);
			this.txtQuantity.Name = "txtQuantity";
			this.txtQuantity.Size = new Size(434, 20);
			this.txtQuantity.TabIndex = 45;
			// 
			// txtExpiration
			// 
			this.txtExpiration.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtExpiration.Enabled = false;
			this.txtExpiration.Location = new Point(10, 157);
			this.txtExpiration.Multiline = true;
			this.txtExpiration.Name = "txtExpiration";
			this.txtExpiration.Size = new Size(434, 34);
			this.txtExpiration.TabIndex = 46;
			// 
			// txtEditions
			// 
			this.txtEditions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtEditions.Enabled = false;
			this.txtEditions.Location = new Point(10, 197);
			this.txtEditions.Name = "txtEditions";
			this.txtEditions.Size = new Size(434, 20);
			this.txtEditions.TabIndex = 47;
			// 
			// txtVersions
			// 
			this.txtVersions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtVersions.Enabled = false;
			this.txtVersions.Location = new Point(10, 223);
			this.txtVersions.Name = "txtVersions";
			this.txtVersions.Size = new Size(434, 20);
			this.txtVersions.TabIndex = 48;
			// 
			// lblMessage
			// 
			this.lblMessage.AutoSize = true;
			this.lblMessage.LinkArea = new LinkArea(0, 0);
			this.lblMessage.Location = new Point(7, 247);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new Size(292, 13);
			this.lblMessage.TabIndex = 49;
			this.lblMessage.Text = "Visit https://www.welravex.com/trial/ to begin your free trial";
			this.lblMessage.Visible = false;
			this.lblMessage.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lblMessage_LinkClicked);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.btnOK);
			this.panel1.Controls.Add(this.btnLicense);
			this.panel1.Dock = DockStyle.Bottom;
			this.panel1.Location = new Point(0, 262);
			this.panel1.Margin = new Padding(2);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(452, 44);
			this.panel1.TabIndex = 50;
			// 
			// panel2
			// 
			this.panel2.AutoSize = true;
			this.panel2.Controls.Add(this.label1);
			this.panel2.Controls.Add(this.lblMessage);
			this.panel2.Controls.Add(this.txtLicense);
			this.panel2.Controls.Add(this.txtVersions);
			this.panel2.Controls.Add(this.txtName);
			this.panel2.Controls.Add(this.txtEditions);
			this.panel2.Controls.Add(this.txtCompany);
			this.panel2.Controls.Add(this.txtExpiration);
			this.panel2.Controls.Add(this.txtEmail);
			this.panel2.Controls.Add(this.txtQuantity);
			this.panel2.Dock = DockStyle.Fill;
			this.panel2.Location = new Point(0, 0);
			this.panel2.Margin = new Padding(2);
			this.panel2.Name = "panel2";
			this.panel2.Size = new Size(452, 262);
			this.panel2.TabIndex = 51;
			// 
			// LicenseForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSize = true;
			this.CancelButton = this.btnOK;
			this.ClientSize = new Size(452, 306);
			this.ControlBox = false;
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LicenseForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "WelraVex License Information";
			this.FormClosing += new FormClosingEventHandler(this.LicenseForm_FormClosing);
			this.Load += new EventHandler(this.LicenseForm_Load);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
