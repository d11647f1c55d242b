using System;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.VCS;
using WelraVex.VCS.OAuth2;

namespace WelraVex.Forms
{
	/// <summary>
	/// Signs in to the repository's host through the credential manager's OAuth providers while it is shown.
	/// OK: Creds holds the credential. Abort: the user cancelled the sign-in. Ignore or Cancel: no sign-in this way
	/// (host not served, prompt dismissed, not authorized, error), so the caller may ask for a username and password.
	/// </summary>
	internal partial class LoginOAuthForm : Form
	{
		private readonly Uri _repoUri;
		private readonly string _refreshToken;
		private GcmHelper _gcmHelper;

		public OAuthCredential Creds { get; private set; }

		public LoginOAuthForm(Uri repoUri, string refreshToken)
		{
			_repoUri = repoUri;
			_refreshToken = refreshToken;
			InitializeComponent();
			DarkExtension.ApplyTheme(this);
			lblMessage.Text = "Signing in to " + repoUri.Host + "...\r\n\r\nPlease complete the sign-in in the window that opens.";
		}

		private async void LoginOAuthForm_Shown(object sender, EventArgs e)
		{
			DialogResult result;
			try
			{
				using (_gcmHelper = new GcmHelper(this, _repoUri, _refreshToken))
				{
					Creds = await _gcmHelper.GetCredentialsAsync(_repoUri);
				}
				result = DialogResult.OK;
			}
			catch (GcmHelper.AuthenticationUnhandledException)
			{
				// No provider signs in to this host (already logged): the username/password prompt follows.
				result = DialogResult.Ignore;
			}
			catch (GcmHelper.UserCanceledException)
			{
				result = DialogResult.Cancel;
			}
			catch (GcmHelper.NotAuthorizedException)
			{
				MessageBox.Show(this, "The account you signed in with has no access to " + _repoUri + ".", "Not authorized", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				result = DialogResult.Cancel;
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex, "LoginOAuthForm.SignIn");
				result = DialogResult.Cancel;
			}

			// A button may have closed the form meanwhile; its result stands.
			if (!IsDisposed && DialogResult == DialogResult.None)
			{
				DialogResult = result;
			}
		}

		private void btnUsernamePassword_Click(object sender, EventArgs e)
		{
			_gcmHelper?.Dispose();
			DialogResult = DialogResult.Ignore;
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			_gcmHelper?.Dispose();
			DialogResult = DialogResult.Abort;
		}
	}
}
