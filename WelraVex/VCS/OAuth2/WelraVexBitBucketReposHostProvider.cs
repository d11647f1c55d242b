using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using Newtonsoft.Json.Linq;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// bitbucket.org: Git signs in as "x-token-auth" with the access token.
    /// </summary>
    class WelraVexBitBucketReposHostProvider : WelraVexTokenReposHostProviderBase
    {
        public WelraVexBitBucketReposHostProvider(ICommandContext context, IWin32Window parentWindow, Uri repoUri, string refreshToken, CancellationToken cancellationToken)
            : base(context, parentWindow, repoUri, refreshToken, cancellationToken)
        {
        }

        /// <summary>
        /// Bitbucket needs response_type=code appended to the common authorize parameters.
        /// </summary>
        protected override Uri AuthorizeUri => Authorize("https://bitbucket.org/site/oauth2/authorize", "&response_type=code");
        protected override string TokenUrl => "https://bitbucket.org/site/oauth2/access_token";
        protected override string ClientId => "YOUR_BITBUCKET_CLIENT_ID";
        protected override string ClientSecret => "YOUR_BITBUCKET_CLIENT_SECRET";

        /// <summary>
        /// Bitbucket takes the client's id and secret as basic authentication.
        /// </summary>
        protected override void AddClientAuthentication(HttpRequestMessage request, Dictionary<string, string> contentData)
        {
            // Example: id "a" and secret "b" give "Basic " + base64("a:b"). contentData is left
            // unchanged, so the secret is not sent in the form body.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret)));
        }

        protected override async Task<(string account, string name, string email)> GetUserInfoAsync(HttpClient httpClient)
        {
            var user = await GetJsonAsync(httpClient, "https://api.bitbucket.org/2.0/user").ConfigureAwait(false);
            var emails = await GetJsonAsync(httpClient, "https://api.bitbucket.org/2.0/user/emails").ConfigureAwait(false);
            // The primary address comes from "values". The result is null if the list is missing
            // or no entry is primary.
            var email = emails["values"]?.FirstOrDefault(x => x.Value<bool>("is_primary"))?.Value<string>("email");
            // The account is always "x-token-auth", whoever signs in.
            return ("x-token-auth", user.Value<string>("display_name"), email);
        }
    }
}
