// Stand-in for SharpSvn.UI (not in the SharpSvn package; its dialogs are Windows-only): SvnUI.Bind makes a client
// context ask the user, in a small WinForms login dialog, when a server wants credentials, and whether to accept
// a server certificate that fails verification. A saved login goes to Subversion's own auth cache.
using System;
using System.Drawing;
using System.Windows.Forms;
using SharpSvn.Security;

namespace SharpSvn.UI
{
    public static class SvnUI
    {
        public static void Bind(SvnClientContext client, IWin32Window owner)
        {
            client.UIBound = true;
            client.UIOwner = owner;
        }

        private static T OnOwnerThread<T>(IWin32Window owner, Func<T> show) =>
            owner is Control c && c.InvokeRequired ? (T)c.Invoke(show) : show();

        /// <summary>Asks for a user name and password for the server of uri; true when the user gave them.</summary>
        internal static bool PromptLogin(SvnClientContext context, Uri uri, SvnException error)
        {
            var key = SvnAuthentication.KeyOf(uri);
            var last = context.Authentication.Credentials.FindLast(c => c.Key == key);
            return OnOwnerThread(context.UIOwner, () =>
            {
                using (var form = new Form { Text = "Subversion Login", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(380, 200), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
                {
                    var user = new TextBox { Bounds = new Rectangle(110, 78, 255, 23), Text = last.User ?? Environment.UserName };
                    var password = new TextBox { Bounds = new Rectangle(110, 108, 255, 23), UseSystemPasswordChar = true };
                    var save = new CheckBox { Bounds = new Rectangle(110, 136, 255, 22), Text = "Save password" };
                    var ok = new Button { Bounds = new Rectangle(204, 166, 75, 26), Text = "OK", DialogResult = DialogResult.OK };
                    var cancel = new Button { Bounds = new Rectangle(290, 166, 75, 26), Text = "Cancel", DialogResult = DialogResult.Cancel };
                    form.Controls.AddRange(new Control[]
                    {
                        new Label { Bounds = new Rectangle(12, 10, 356, 60), Text = $"Server: {key}\n{error.Message}", AutoEllipsis = true },
                        new Label { Bounds = new Rectangle(12, 81, 95, 20), Text = "User name:" }, user,
                        new Label { Bounds = new Rectangle(12, 111, 95, 20), Text = "Password:" }, password, save, ok, cancel
                    });
                    form.AcceptButton = ok;
                    form.CancelButton = cancel;
                    if (form.ShowDialog(context.UIOwner) != DialogResult.OK) return false;
                    context.Authentication.Credentials.Add((key, user.Text, password.Text, save.Checked));
                    return true;
                }
            });
        }

        /// <summary>Asks whether to accept the server's certificate for this client; true when accepted.</summary>
        internal static bool PromptTrust(SvnClientContext context, Uri uri, SvnException error)
        {
            var accepted = OnOwnerThread(context.UIOwner, () => MessageBox.Show(context.UIOwner,
                $"The certificate of {SvnAuthentication.KeyOf(uri)} failed verification:\n{error.RootCause.Message}\n\nAccept it for this session?",
                "Subversion Server Certificate", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
            context.Authentication.TrustServerCertificate = accepted;
            return accepted;
        }
    }
}
