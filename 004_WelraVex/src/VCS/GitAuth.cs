/*
 * Supplies LibGit2Sharp credentials by working through sources in a fixed order: stored username
 * and password, default (NTLM) credentials, an OAuth dialog, then a manual prompt. Each source is
 * tried at most once per instance, and returning null ends the attempt. What the latest attempt
 * produced stays in instance fields until RegisterLoginSuccess moves it into static state shared
 * by every instance and saves the password and refresh token to CredentialStore. That static state
 * lets later connections to the same URL reuse the username and author identity.
 */
using LibGit2Sharp;
using System;
using System.Security;
using System.Windows.Forms;
using Microsoft.Alm.Authentication;
using WelraVex.Forms;
using static WelraVex.Extensions.Extensions;

namespace WelraVex.VCS
{
    internal class GitAuth
    {
        //For Git
        private bool triedStoredUNPW = false;

        private bool triedNTLM = false;

        private bool triedPromptingUser = false;

        private bool triedOAuth = false;

        //Source of truth for prompting
        private static string _lastSuccessfulUsername;
        private static string _lastSuccessfulURL;
        private static Author _lastSuccessfulAuthor;
        private readonly IWin32Window _getCredentialsParentWindow;
        /// <summary>
        /// These pending values are cleared at the start of every GetCredentials call and are saved
        /// only by RegisterLoginSuccess.
        /// </summary>
        private Credentials credsToSave = null;
        private string refreshTokenToSave = null;
        private string lastURL = null;
        private string lastUsername = null;
        private Author authorInfoToSave = null;
        private readonly ConnectionInfo _connectionInfo;

        /// <summary>
        /// Requires an exact string match with the last successful URL; any other URL yields null.
        /// </summary>
        public static string GetLastSuccessfulUsernameForURL(string url) => url == _lastSuccessfulURL ? _lastSuccessfulUsername : null;

        /// <summary>
        /// Does nothing unless the URL matches and an author is known. Because &amp;&amp; binds
        /// tighter than ||, the stored author replaces connInfo.Author when the current one is
        /// missing or invalid, when a non-manual current author meets a stored OAuth author, or
        /// whenever the stored author is manual.
        /// </summary>
        public static void SetLastSuccessfulAuthor(string url, ConnectionInfo connInfo, bool callSave = false)
        {
            if (url != _lastSuccessfulURL || _lastSuccessfulAuthor == null)
                return;

            if (!(connInfo.Author?.IsValid() ?? false) || 
                connInfo.Author?.Source != Author.AuthorSource_Type.Manual && _lastSuccessfulAuthor?.Source == Author.AuthorSource_Type.Auto_OAuth 
                || _lastSuccessfulAuthor?.Source == Author.AuthorSource_Type.Manual)
            {
                connInfo.Author = _lastSuccessfulAuthor;
                if (callSave)
                    connInfo.Save();
            }
        }
        /// <summary>
        /// Returns values only for username/password credentials from the same URL. Remember is
        /// true unless the manual prompt was shown.
        /// </summary>
        public (string Username, string Password, bool Remember) GetLatestAttemptCreds(string url)
        {
            SecureUsernamePasswordCredentials credInfo = credsToSave as SecureUsernamePasswordCredentials;
            if (url != lastURL || credInfo == null)
                return (null, null, false);

            return (credInfo.Username, credInfo.Password.ToInsecureString(), !triedPromptingUser);
        }
        public GitAuth(ConnectionInfo connectionInfo, IWin32Window parent = null)
        {
            _getCredentialsParentWindow = parent;
            _connectionInfo = connectionInfo;
        }
        /// <summary>
        /// Keeps the previous author only when the URL is unchanged and no new author is pending.
        /// After a default-credentials attempt lastURL is null, so a null URL is recorded.
        /// </summary>
        public void RegisterLoginSuccess()
        {
            //Assume this username/password will work for all repos. Required for simplicity
            _lastSuccessfulAuthor = authorInfoToSave ?? (_lastSuccessfulURL == lastURL ? _lastSuccessfulAuthor : null);
            _lastSuccessfulURL = lastURL;
            _lastSuccessfulUsername = lastUsername;


            // credsToSave is set only by the OAuth path or by a manual prompt with Remember
            // checked, so stored credentials are not saved again.
            if (credsToSave is SecureUsernamePasswordCredentials securePasswordCreds)
                CredentialStore.Save(lastURL, credsToSave as SecureUsernamePasswordCredentials);

            if (refreshTokenToSave != null)
                CredentialStore.SaveToken(lastURL, refreshTokenToSave, TokenType.Refresh);

            // Updates and saves the connection's author only when the connection has both a server
            // and a database.
            if (_connectionInfo.Server != null && _connectionInfo.Database != null)
                SetLastSuccessfulAuthor(_lastSuccessfulURL, _connectionInfo, callSave: true);
        }

        public Credentials GetCredentials(string url, string usernameFromUrl, SupportedCredentialTypes types)
        {
            credsToSave = null;
            refreshTokenToSave = null;
            authorInfoToSave = null;
            //Save last-entered un/pw in case credentials are bad

            lastURL = null;
            if (lastUsername == null)
                lastUsername = usernameFromUrl;
           
            // SupportedCredentialTypes is tested as bit flags; Default stands for NTLM/integrated
            // credentials.
            bool usernamePasswordSupported = ((((int)types) & ((int)SupportedCredentialTypes.UsernamePassword)) != 0);
            bool includesNtlm = (((int)types) & ((int)SupportedCredentialTypes.Default)) != 0;

            if (!includesNtlm && !usernamePasswordSupported)
                throw new NotImplementedException($"Credential type {(int)types} not recognized");

            if (usernamePasswordSupported && !triedStoredUNPW)
            {
                triedStoredUNPW = true;
                var saved = CredentialStore.Load(url);
                if (saved != null)
                {
                    lastURL = url;
                    lastUsername = string.IsNullOrWhiteSpace(saved.Username) ? lastUsername : saved.Username;
                    // An empty stored username is sent as "unknown", while lastUsername keeps the
                    // last known real name.
                    saved.Username = FillEmptyWithUnknown(saved.Username);
                    return saved;
                }
            }
            if (includesNtlm && !triedNTLM)
            {
                triedNTLM = true;
                return new DefaultCredentials();
            }

            if (usernamePasswordSupported && !triedOAuth)
            {
                triedOAuth = true;
                // The dialog is seeded with any stored refresh token. OK registers success at
                // once, Abort returns null to stop, and any other result falls through to the
                // manual prompt.
                var tempForm = new LoginOAuthForm(new Uri(url), CredentialStore.LoadToken(url));
                DialogResult result = tempForm.ShowDialogWithinSsms(_getCredentialsParentWindow);
                if (result == DialogResult.OK)
                {
                    lastUsername = string.IsNullOrWhiteSpace(tempForm.Creds.Account) ? lastUsername : tempForm.Creds.Account;
                    lastURL = url;
                    var newCreds = new SecureUsernamePasswordCredentials
                    {
                        Username = FillEmptyWithUnknown(tempForm.Creds.Account),
                        Password = tempForm.Creds.Password.ToSecureString() ?? new SecureString()
                    };

                    credsToSave = newCreds;
                    refreshTokenToSave = tempForm.Creds.RefreshToken;
                    authorInfoToSave = new Author { Name = tempForm.Creds.Name, Email = tempForm.Creds.Email, Source = Author.AuthorSource_Type.Auto_OAuth };
                    RegisterLoginSuccess();
                    return newCreds;
                }
                else if (result == DialogResult.Abort)
                {
                    return null; //They clicked to cancel
                }
            }

            if (usernamePasswordSupported && !triedPromptingUser)
            {
                triedPromptingUser = true;
                // Prefilled with the last known username. Success is not registered here, and the
                // credentials are kept for saving only if Remember is checked.
                var tempForm = new LoginUsernamePasswordForm("git", url, lastUsername);
                var result = tempForm.ShowDialogWithinSsms(_getCredentialsParentWindow);
                if (result == DialogResult.OK)
                {
                    lastUsername = string.IsNullOrWhiteSpace(tempForm.Username) ? lastUsername : tempForm.Username;
                    lastURL = url;
                    var newCreds = new SecureUsernamePasswordCredentials
                    {
                        Username = FillEmptyWithUnknown(tempForm.Username),
                        Password = tempForm.Password ?? new SecureString()
                    };

                    if (tempForm.Remember)
                        credsToSave = newCreds;

                    return newCreds;
                }
            }

            // Reached once every applicable source has been tried, which stops LibGit2Sharp from
            // asking again.
            return null;
        }

        /// <summary>
        /// Treats both null and empty as missing; whitespace-only strings pass through unchanged.
        /// </summary>
        string FillEmptyWithUnknown(string s)
        {
            return string.IsNullOrEmpty(s) ? "unknown" : s;
        }
    }
}
