/*
 * Supplies credentials to a Git credential callback by trying, in a fixed order, stored
 * username/password, default (NTLM) credentials, an OAuth dialog, and a username/password prompt.
 * Each source is tried at most once per GitAuth instance, so repeated callbacks after a failed
 * attempt move on to the next source. Successful logins are recorded through RegisterLoginSuccess
 * into static fields shared by all instances. Those fields hold the last URL, username and author,
 * which later code reads back per URL.
 */
using System;
using System.Windows.Forms;
using LibGit2Sharp;
using WelraVex.VCS;
using WelraVex.Forms;
using WelraVex.Extensions;
using System.Security;
using static WelraVex.VCS.Author;

namespace WelraVex.VCS
{
    internal class GitAuth
    {
        /// <summary>
        /// One-shot flags that are set and never cleared, so one instance cannot offer the same
        /// source twice.
        /// </summary>
        private bool triedStoredUNPW = false;
        private bool triedNTLM = false;
        private bool triedPromptingUser = false;
        private bool triedOAuth = false;
        private readonly IWin32Window _getCredentialsParentWindow;
        /// <summary>
        /// Pending results from the latest GetCredentials call, persisted only when
        /// RegisterLoginSuccess runs.
        /// </summary>
        private Credentials credsToSave = null;
        private string refreshTokenToSave;
        private Author authorInfoToSave = null;
        private string lastURL = null;
        private string lastUsername;
        /// <summary>
        /// Static, so these values survive across instances and describe only the most recent
        /// successful URL.
        /// </summary>
        private static string _lastSuccessfulUsername;
        private static string _lastSuccessfulURL;
        private static Author _lastSuccessfulAuthor;
        private readonly ConnectionInfo _connectionInfo;

        public static string GetLastSuccessfulUsernameForURL(string url)
        {
            if (url != _lastSuccessfulURL) { return null; }
            return _lastSuccessfulUsername;
        }

        public static void SetLastSuccessfulAuthor(string url, ConnectionInfo connInfo, bool callSave = false)
        {
            if (url != _lastSuccessfulURL) { return; }
            if (_lastSuccessfulAuthor == null) { return; }
            // Because && binds tighter than ||, the stored author replaces connInfo.Author when
            // the current author is missing or invalid, or when the current author is not Manual
            // and the stored one came from OAuth, or when the stored one is Manual. For example, a
            // valid Manual author is kept against a stored Auto_OAuth author.
            if (!(connInfo.Author?.IsValid() ?? false) || (connInfo.Author?.Source != Author.AuthorSource_Type.Manual && _lastSuccessfulAuthor?.Source == Author.AuthorSource_Type.Auto_OAuth || _lastSuccessfulAuthor?.Source == Author.AuthorSource_Type.Manual))
            {
                connInfo.Author = _lastSuccessfulAuthor;
                if (callSave) { connInfo.Save(null, true); }
            }
        }

        public (string password, string username, bool canRetry) GetLatestAttemptCreds(string url)
        {
            SecureUsernamePasswordCredentials creds = credsToSave as SecureUsernamePasswordCredentials;
            // Returns data only when the latest call issued credentials for this same URL and they
            // are a SecureUsernamePasswordCredentials. The last element stays true until the
            // manual prompt has been used.
            if (url != lastURL || creds == null) { return (null, null, false); }
            return (creds.Username, creds.Password.ToInsecureString(), !triedPromptingUser);
        }

        public GitAuth(ConnectionInfo connectionInfo, IWin32Window parent = null)
        {
            _getCredentialsParentWindow = parent;
            _connectionInfo = connectionInfo;
        }

        public void RegisterLoginSuccess()
        {
            // Keeps the earlier author only when the URL is unchanged and this attempt produced no
            // author. This must run before _lastSuccessfulURL is overwritten on the next line.
            _lastSuccessfulAuthor = authorInfoToSave ?? (_lastSuccessfulURL == lastURL ? _lastSuccessfulAuthor : null);
            _lastSuccessfulURL = lastURL;
            _lastSuccessfulUsername = lastUsername;
            // Stored credentials that were just loaded leave credsToSave null, so they are not
            // written back.
            if (credsToSave is SecureUsernamePasswordCredentials) { CredentialStore.Save(lastURL, credsToSave as SecureUsernamePasswordCredentials); }
            if (refreshTokenToSave != null) { CredentialStore.SaveToken(lastURL, refreshTokenToSave, Microsoft.Alm.Authentication.TokenType.Refresh); }
            if (_connectionInfo.Server != null && _connectionInfo.Database != null) { SetLastSuccessfulAuthor(_lastSuccessfulURL, _connectionInfo, true); }
        }


        public Credentials GetCredentials(string url, string usernameFromUrl, SupportedCredentialTypes types)
        {
            // lastURL is cleared here and set again only when credentials are issued. lastUsername
            // is kept across calls.
            credsToSave = null; // start clean on every credentials check
            refreshTokenToSave = null;
            authorInfoToSave = null;
            lastURL = null;
            if (lastUsername == null) { lastUsername = usernameFromUrl; }
            bool supportsNTLM = (types & SupportedCredentialTypes.Default) != 0;
            bool supportsUsernamePassword = (types & SupportedCredentialTypes.UsernamePassword) != 0;

            // The message shows the flag value as an integer.
            if (!supportsNTLM && !supportsUsernamePassword) { throw new NotImplementedException($"Credential type {(int)types} not recognized"); }

            if (supportsUsernamePassword && !triedStoredUNPW)
            {
                triedStoredUNPW = true;
                SecureUsernamePasswordCredentials loadedCreds = CredentialStore.Load(url);
                if (loadedCreds != null)
                {
                    this.lastURL = url;
                    // Keeps the earlier username if the stored one is blank. The credential itself
                    // gets "unknown" instead, so a stored empty name becomes "unknown" while
                    // lastUsername stays as it was.
                    lastUsername = string.IsNullOrWhiteSpace(loadedCreds.Username) ? lastUsername : loadedCreds.Username;
                    loadedCreds.Username = FillEmptyWithUnknown(loadedCreds.Username);
                    return loadedCreds;
                }
            }

            if (supportsNTLM && !triedNTLM)
            {
                triedNTLM = true;
                return new DefaultCredentials();
            }

            // A dialog result other than OK or Abort falls through to the manual prompt.
            if (supportsUsernamePassword && !triedOAuth)
            {
                triedOAuth = true;
                LoginOAuthForm newCreds = new LoginOAuthForm(new Uri(url), CredentialStore.LoadToken(url));
                DialogResult authDialogResult = newCreds.ShowDialogWithinSsms(_getCredentialsParentWindow);
                if (DialogResult.OK == authDialogResult)
                {
                    lastUsername = string.IsNullOrWhiteSpace(newCreds.Creds.Account) ? lastUsername : newCreds.Creds.Account;
                    lastURL = url;
                    SecureUsernamePasswordCredentials creds = new SecureUsernamePasswordCredentials
                    {
                        Username = FillEmptyWithUnknown(newCreds.Creds.Account),
                        Password = newCreds.Creds.Password.ToSecureString() ?? new SecureString()
                    };
                    credsToSave = creds;
                    refreshTokenToSave = newCreds.Creds.RefreshToken;
                    authorInfoToSave = new Author { Name = newCreds.Creds.Name, Email = newCreds.Creds.Email, Source = Author.AuthorSource_Type.Auto_OAuth };
                    // Success is registered right after the dialog closes, before the Git
                    // operation uses these credentials.
                    RegisterLoginSuccess();
                    return creds;
                }
                else if (DialogResult.Abort == authDialogResult)
                {
                    // Abort returns null at once, which skips the manual prompt on this call.
                    return null;
                }
            }
            
            if (supportsUsernamePassword && !triedPromptingUser)
            {
                triedPromptingUser = true;
                LoginUsernamePasswordForm credGetter = new LoginUsernamePasswordForm("git", url, lastUsername);
                if (DialogResult.OK == credGetter.ShowDialogWithinSsms(_getCredentialsParentWindow))
                {
                    lastUsername = string.IsNullOrWhiteSpace(credGetter.Username) ? lastUsername : credGetter.Username;
                    lastURL = url;
                    SecureUsernamePasswordCredentials creds = new SecureUsernamePasswordCredentials
                    {
                        Username = FillEmptyWithUnknown(credGetter.Username),
                        Password = credGetter.Password ?? new SecureString()
                    };
                    // Only remembered credentials are saved on success. Otherwise they are used
                    // once and discarded.
                    if (credGetter.Remember) { credsToSave = creds; }
                    return creds;
                }
            }
            // Reached once every applicable source has been tried.
            return null;
        }

        private string FillEmptyWithUnknown(string s)
        {
            // Both null and empty strings become "unknown", but whitespace is kept as it is.
            if (string.IsNullOrEmpty(s)) { return "unknown"; }
            return s;
        }
    }
}
