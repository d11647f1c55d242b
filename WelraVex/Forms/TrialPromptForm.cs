/*
 * Shows a license prompt in one of two modes. The constructor shows either the trial sign-up text
 * and button or the expired-trial purchase text and button, and sets the matching default button.
 * For an expired automatic trial whose LastCommit setting is more than seven days old, it also
 * reveals an extended-trial offer and logs that the experiment started. Each button and link
 * handler opens a web page with tracking parameters and logs a telemetry event. Exceptions in the
 * handlers go to ExceptionHandler.Log instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Telemetry;

namespace WelraVex.Forms
{
	using Telemetry = WelraVex.Telemetry.Telemetry;
	using Extensions = WelraVex.Extensions.Extensions;

	// ReSharper disable once InconsistentNaming
	internal partial class TrialPromptForm : Form
	{
		private readonly PromptMode _mode;
		public enum PromptMode
		{
			StartTrial,
			TrialExpiredPurchasePro,
		}

		public TrialPromptForm(PromptMode mode)
		{
			_mode = mode;
			InitializeComponent();
			// The theme is applied after InitializeComponent because the controls must exist
			// before they can be styled.
			DarkExtension.ApplyTheme(this);
			if (_mode == PromptMode.TrialExpiredPurchasePro)
			{
				pnlTrialText.Visible = false;
				btnStartTrial.Visible = false;
				pnlPro_TrialExpired.Visible = true;
				btnPurchasePro.Visible = true;
				AcceptButton = btnPurchasePro;
				if (LicenseModel.Instance.IsExpiredTrial)
				{
					if (LicenseModel.Instance.TrialInfo?.Type == TrialType.Auto)
					{
						if (Settings.CurrentSettings.LastCommit != null)
						{
							// TimeSpan.Days counts whole days only, so a LastCommit 7 days and 23
							// hours ago gives 7 and does not qualify, while 8 days does.
							if ((DateTimeOffset.Now - Settings.CurrentSettings.LastCommit.Value).Days > 7 && !grpExt.Visible)
							{
								Telemetry.Log(Telemetry.Type.ExperimentStart, "PromptFormExtTrial");
								grpExt.Visible = true;
								// Grows the form by 110% of the group's height to make room for
								// it. At design size, a 68-pixel group gives 74.8, which is cut to
								// 74 pixels.
								Height += (int)(grpExt.Height * 1.1);
								return;
							}
						}
					}
				}
			}
			else
			{
				pnlTrialText.Visible = true;
				btnStartTrial.Visible = true;
				pnlPro_TrialExpired.Visible = false;
				btnPurchasePro.Visible = false;
				AcceptButton = btnStartTrial;
			}
		}

		private void TrialPromptForm_Load(object sender, EventArgs e)
		{

		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			try
			{
				Close();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm.btnOK_Click", null, true, true, true);
			}
		}

		private void btnLicense_Click(object sender, EventArgs e)
		{
			try
			{
				// All four buttons are disabled while the import dialog is open and are turned
				// back on afterwards. This keeps a second click from starting another action in
				// the meantime.
				btnPurchasePro.Enabled = false;
				btnStartTrial.Enabled = false;
				btnLicense.Enabled = false;
				btnOK.Enabled = false;
				Telemetry.Log(Telemetry.Type.PromptLicenseButton);
				// The prompt closes only when the import dialog returns true. Otherwise it stays
				// open with its buttons enabled again.
				if (LicenseModel.ShowImportLicenseKeyDialog())
				{
					Close();
				}
				btnLicense.Enabled = true;
				btnOK.Enabled = true;
				btnPurchasePro.Enabled = true;
				btnStartTrial.Enabled = true;

			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "btnLicense_Click", null, true, true, true);
			}
		}

		private void lnkTrial_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				Common.OpenUrl(Extensions.AppendGaTracking(@"https://www.vendor.example/trial/", "TrialDialog", "TrialSignupLink"));
				Telemetry.Log(Telemetry.Type.PromptLink, "tl");
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm.lnkTrial_LinkClicked", null, true, true, true);
			}
		}

		private void btnStartTrial_Click(object sender, EventArgs e)
		{
			try
			{
				Common.OpenUrl(Extensions.AppendGaTracking(@"https://www.vendor.example/trial/", "TrialDialog", "TrialSignupButton"));
				Telemetry.Log(Telemetry.Type.PromptLink, "tB");
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm.btnStartTrial_Click", null, true, true, true);
			}
		}

		private void btnPurchasePro_Click(object sender, EventArgs e)
		{
			try
			{
				Common.OpenUrl(Extensions.AppendGaTracking(@"https://www.vendor.example/buy/", "TrialDialog", "ProSignupButton"));
				Telemetry.Log(Telemetry.Type.PromptLink, "pB");
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm.btnPurchasePro_Click", null, true, true, true);
			}
		}

		private void lnkPro_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				Common.OpenUrl(Extensions.AppendGaTracking(@"https://www.vendor.example/buy/", "TrialDialog", "ProSignupLink"));
				Telemetry.Log(Telemetry.Type.PromptLink, "pl");
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm.btnPurchasePro_Click", null, true, true, true);
			}
		}

		private void TrialPromptForm_Shown(object sender, EventArgs e)
		{
			try
			{
				Telemetry.Log(Telemetry.Type.PromptOpen);
				// Focus is set here rather than in the constructor because a control can take
				// focus only after the form is shown.
				if (_mode == PromptMode.TrialExpiredPurchasePro)
				{
					btnPurchasePro.Focus();
				}
				else
				{
					btnStartTrial.Focus();
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm_Shown", null, false, true, true);
			}
		}



		private void TrialPromptForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			Telemetry.Log(Telemetry.Type.PromptClose);
		}

		private void btnExt_Click(object sender, EventArgs e)
		{
			try
			{
				// Logs the experiment success before opening the page. This pairs with the
				// ExperimentStart event logged in the constructor when the offer is revealed.
				Telemetry.Log(Telemetry.Type.ExperimentSuccess, @"PromptFormExtTrial");
				Common.OpenUrl(Extensions.AppendGaTracking(@"https://www.vendor.example/trial/", "TrialDialog", "ExtTrialButton"));
				Telemetry.Log(Telemetry.Type.PromptLink, "xB");
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "TrialPromptForm.btnExt_Click", null, true, true, true);
			}
		}
	}
}
