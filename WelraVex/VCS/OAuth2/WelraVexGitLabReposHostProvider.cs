/*
 * Gives the token base class GitLab's sign-in page, token endpoint and client data, and fills the
 * credential from the GitLab profile, read with the access token the base class has just obtained.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using Newtonsoft.Json.Linq;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// gitlab.com: Git signs in as "oauth2" with the access token.
    /// </summary>
    class WelraVexGitLabReposHostProvider : WelraVexTokenReposHostProviderBase
    {
        public WelraVexGitLabReposHostProvider(ICommandContext context, IWin32Window parentWindow, Uri repoUri, string refreshToken, CancellationToken cancellationToken)
            : base(context, parentWindow, repoUri, refreshToken, cancellationToken)
        {
        }

        /// <summary>
        /// response_type=code is sent here; the base class adds client_id before these parameters
        /// and redirect_uri after them.
        /// </summary>
        protected override Uri AuthorizeUri => Authorize("https://gitlab.com/oauth/authorize", "&response_type=code&scope=write_repository%20read_user");
        /// <summary>
        /// The base class serves only https requests whose host is this URL's host, gitlab.com.
        /// </summary>
        protected override string TokenUrl => "https://gitlab.com/oauth/token";
        protected override string ClientId => "YOUR_GITLAB_CLIENT_ID";
        protected override string ClientSecret => "YOUR_GITLAB_CLIENT_SECRET";

        protected override async Task<(string account, string name, string email)> GetUserInfoAsync(HttpClient httpClient)
        {
            var user = await GetJsonAsync(httpClient, "https://gitlab.com/api/v4/user").ConfigureAwait(false);
            // The name falls back to the username when the profile has none; a missing e-mail
            // stays null.
            return ("oauth2", user.Value<string>("name") ?? user.Value<string>("username"), user.Value<string>("email"));
        }
    }
}
