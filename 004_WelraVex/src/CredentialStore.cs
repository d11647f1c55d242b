/*
 * Stores and reads per-URL secrets through SecretStore instances: username and password pairs go
 * through BasicAuthentication under the welravex-git namespace, and OAuth tokens go under the
 * welravex-oauth namespace. Each call builds a fresh TargetUri and store from the URL string, so
 * no state is kept between calls. The same URL string has to be used to save, load and clear an
 * entry.
 */
using System.Security;
using Microsoft.Alm.Authentication;
using LibGit2Sharp;
using WelraVex.Extensions;

namespace WelraVex
{
    internal static class CredentialStore
    {
        internal static bool Save(string url, SecureUsernamePasswordCredentials creds)
        {
            TargetUri target = new TargetUri(url);
            BasicAuthentication provider = GetBasicAuthentication();
            // The SecureString password is turned back into a plain string here, because
            // Credential is built from a string.
            Credential credential = new Credential(creds.Username, creds.Password.ToInsecureString());

            return provider.SetCredentials(target, credential);
        }

        internal static void ClearCredentials(string url)
        {
            TargetUri target = new TargetUri(url);
            BasicAuthentication provider = GetBasicAuthentication();
            ITokenStore tokenStore = GetTokenStore();

            // Both stores are cleared for the URL, so the saved basic credentials and the saved
            // token are both removed.
            provider.DeleteCredentials(target);
            tokenStore.DeleteToken(target);
        }

        // Throws an exception if there's an issue, but returns null if nothing saved
        internal static SecureUsernamePasswordCredentials Load(string url)
        {
            TargetUri target = new TargetUri(url);
            BasicAuthentication provider = GetBasicAuthentication();
            bool found = provider.GetCredentials(target, out Credential credential);

            return found ? new SecureUsernamePasswordCredentials { Username = credential.Username, Password = credential.Password.ToSecureString() } : null;
        }

        /// <summary>
        /// Entries are keyed as the namespace, a colon, and then the TargetUri's string form, so
        /// each URL gets its own entry.
        /// </summary>
        private static BasicAuthentication GetBasicAuthentication() =>
            new BasicAuthentication(new SecretStore("welravex-git", nameConversionPolicy: (TargetUri targetUri, string ns) => $"{ns}:{targetUri}"));

        #region OAuth

        internal static void SaveToken(string url, string token, TokenType type)
        {
            TargetUri target = new TargetUri(url);
            ITokenStore provider = GetTokenStore();

            provider.WriteToken(target, new Token(token, type));
        }

        // Throws an exception if there's an issue, but returns null if nothing saved
        internal static string LoadToken(string url)
        {
            TargetUri target = new TargetUri(url);
            ITokenStore provider = GetTokenStore();

            if (!provider.ReadToken(target, out Token token))
                return null;

            return token.Value;
        }

        /// <summary>
        /// A separate namespace keeps tokens apart from the basic credentials saved for the same
        /// URL.
        /// </summary>
        private static ITokenStore GetTokenStore() =>
            new SecretStore("welravex-oauth", nameConversionPolicy: (TargetUri targetUri, string ns) => $"{ns}:{targetUri}");

        #endregion OAuth
    }
}
