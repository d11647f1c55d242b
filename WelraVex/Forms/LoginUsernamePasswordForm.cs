using System.Security;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
	/// <summary>
	/// Asks for the username and password of a repository ("git" or "svn") and whether to remember them.
	/// </summary>
	internal partial class LoginUsernamePasswordForm : Form
	{
		public LoginUsernamePasswordForm(string protocol, string url, string lastUsername)
		{
			InitializeComponent();
			DarkExtension.ApplyTheme(this);
			lblMessage.Text = "Please enter your " + protocol + " credentials for:\r\n" + url;
			txtUsername.Text = lastUsername ?? "";
			// With a username known the cursor starts in the password box.
			ActiveControl = string.IsNullOrEmpty(lastUsername) ? (Control)txtUsername : txtPassword;
		}

		public string Username => txtUsername.Text;
		public SecureString Password => txtPassword.Text.ToSecureString();
		public bool Remember => chkRemember.Checked;
	}
}
