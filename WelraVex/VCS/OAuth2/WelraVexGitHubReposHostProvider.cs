/*
 * Gives the token base class GitHub's sign-in page, token endpoint and client data, and fills the
 * credential from the GitHub profile. The base class calls GetUserInfoAsync only after the token
 * exchange, with the access token already set as the bearer header, so both profile requests run
 * as the signed-in user.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using Newtonsoft.Json.Linq;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// github.com: Git signs in with the user's login and the access token.
    /// </summary>
    class WelraVexGitHubReposHostProvider : WelraVexTokenReposHostProviderBase
    {
        public WelraVexGitHubReposHostProvider(ICommandContext context, IWin32Window parentWindow, Uri repoUri, string refreshToken, CancellationToken cancellationToken)
            : base(context, parentWindow, repoUri, refreshToken, cancellationToken)
        {
        }

        /// <summary>
        /// The base class puts client_id before these parameters and redirect_uri after them; %20
        /// separates the two scopes.
        /// </summary>
        protected override Uri AuthorizeUri => Authorize("https://github.com/login/oauth/authorize", "&scope=repo%20user:email");
        /// <summary>
        /// The base class matches each https request's host against this URL's host, github.com, so
        /// only remotes there are served.
        /// </summary>
        protected override string TokenUrl => "https://github.com/login/oauth/access_token";
        protected override string ClientId => "YOUR_GITHUB_CLIENT_ID";
        protected override string ClientSecret => "YOUR_GITHUB_CLIENT_SECRET";

        protected override async Task<(string account, string name, string email)> GetUserInfoAsync(HttpClient httpClient)
        {
            var user = await GetJsonAsync(httpClient, "https://api.github.com/user").ConfigureAwait(false);
            var email = user.Value<string>("email");
            if (email == null)
            {
                // A private address is only listed among the user's e-mails.
                var emails = await GetJsonAsync(httpClient, "https://api.github.com/user/emails").ConfigureAwait(false);
                // The e-mail list is an array; the entry marked primary is taken, and with no such
                // entry the e-mail stays null.
                email = emails.FirstOrDefault(x => x.Value<bool>("primary"))?.Value<string>("email");
            }
            // The account is the login, which also stands in for a profile without a name.
            return (user.Value<string>("login"), user.Value<string>("name") ?? user.Value<string>("login"), email);
        }
    }
}
