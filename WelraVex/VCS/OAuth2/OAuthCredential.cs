using Microsoft.Git.CredentialManager;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// A sign-in result: the account and access token Git authenticates with, the refresh token kept for the next
    /// sign-in, and the user's name and e-mail for the commit author.
    /// </summary>
    public class OAuthCredential : ICredential
    {
        public OAuthCredential(string account, string password, string refreshToken, string name, string email)
        {
            Account = account;
            Password = password;
            RefreshToken = refreshToken;
            Name = name;
            Email = email;
        }

        public string Account { get; }
        public string Password { get; }
        public string RefreshToken { get; }
        public string Name { get; }
        public string Email { get; }

        /// <summary>
        /// A credential that is not an OAuthCredential carries only the account and password.
        /// </summary>
        public static OAuthCredential FromICredential(ICredential credential)
        {
            return credential as OAuthCredential ?? new OAuthCredential(credential.Account, credential.Password, null, null, null);
        }
    }
}
