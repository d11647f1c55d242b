using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using static WelraVex.VCS.GcmHelper;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// A host provider that signs in with WelraVex's own OAuth flow in a browser window over the parent window.
    /// Whether it serves a request is decided by the wrapped credential manager provider, or by the subclass
    /// when there is none.
    /// </summary>
    abstract class WelraVexReposHostProviderBase : IHostProvider
    {
        const int INTERNET_OPTION_END_BROWSER_SESSION = 42;
        const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
        const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;

        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetSetOption(IntPtr hInternet, int dwOption, ref int lpBuffer, int dwBufferLength);

        protected readonly ICommandContext _context;
        protected readonly IWin32Window _parentWindow;
        protected readonly Uri _repoUri;
        readonly IHostProvider _baseProvider;

        protected WelraVexReposHostProviderBase(ICommandContext context, IWin32Window parentWindow, Uri repoUri, IHostProvider baseProvider)
        {
            _context = context;
            _parentWindow = parentWindow;
            _repoUri = repoUri;
            _baseProvider = baseProvider;
        }

        public virtual bool IsSupported(InputArguments input) => _baseProvider?.IsSupported(input) == true;

        public abstract Task<ICredential> GetCredentialAsync(InputArguments input);

        /// <summary>
        /// Shows the authorization page and returns the "code" of the redirect to <paramref name="redirectUri"/>, which
        /// the window stops at instead of loading. Null when the user closes the window first.
        /// </summary>
        protected string GetAuthorizationCode(Uri authorizeUri, Uri redirectUri)
        {
            if (!_context.SessionManager.IsDesktopSession)
            {
                throw new AuthenticationUnhandledException(_repoUri, "No desktop session for the sign-in window");
            }

            string code = null;
            void Show()
            {
                // Sign-in cookies last only for this session, so ClearCookies can drop them all.
                SetInternetOption(INTERNET_OPTION_SUPPRESS_BEHAVIOR, INTERNET_SUPPRESS_COOKIE_PERSIST);
                using (var form = new Form { Text = "Sign in to " + _repoUri.Host, ClientSize = new Size(560, 680), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false })
                using (var browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true })
                {
                    browser.Navigating += (sender, e) =>
                    {
                        if (!e.Url.AbsoluteUri.StartsWith(redirectUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                        e.Cancel = true;
                        code = e.Url.Query.TrimStart('?').Split('&').Select(x => x.Split(new[] { '=' }, 2))
                                .Where(x => x[0] == "code" && x.Length == 2).Select(x => Uri.UnescapeDataString(x[1].Replace('+', ' '))).FirstOrDefault();
                        form.DialogResult = DialogResult.OK;
                    };
                    form.Controls.Add(browser);
                    browser.Navigate(authorizeUri);
                    form.ShowDialog(_parentWindow);
                }
            }

            // The window belongs on the parent's UI thread; providers may get here from a worker thread.
            if (_parentWindow is Control owner && owner.InvokeRequired)
            {
                owner.Invoke((Action)Show);
            }
            else
            {
                Show();
            }
            return code;
        }

        /// <summary>
        /// Ends the browser session of the sign-in window, dropping its cookies, so the next sign-in asks for the
        /// account again.
        /// </summary>
        public static void ClearCookies(IWin32Window parentWindow)
        {
            SetInternetOption(INTERNET_OPTION_END_BROWSER_SESSION, 0);
        }

        static void SetInternetOption(int option, int value)
        {
            try
            {
                InternetSetOption(IntPtr.Zero, option, ref value, value == 0 ? 0 : sizeof(int));
            }
            catch (DllNotFoundException)
            {
                // No WinINet (not Windows): the sign-in window keeps no cookies there.
            }
        }

        public virtual void Dispose()
        {
            _baseProvider?.Dispose();
        }
    }
}
