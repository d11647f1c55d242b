using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using Newtonsoft.Json.Linq;
using static WelraVex.VCS.GcmHelper;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// The OAuth authorization-code flow of the cloud Git hosts (GitHub, GitLab, Bitbucket) over HTTPS: a stored
    /// refresh token is tried first, else the user signs in in the browser window; the token endpoint trades the
    /// code or refresh token for an access token, and the user's profile fills in the credential.
    /// </summary>
    abstract class WelraVexTokenReposHostProviderBase : WelraVexReposHostProviderBase
    {
        // The browser window stops at this address and reads the code from it; nothing listens there.
        protected static readonly Uri _redirectUri = new Uri("http://127.0.0.1/welravex/oauth2/callback");

        readonly string _refreshToken;
        protected readonly CancellationToken _cancellationToken;

        protected WelraVexTokenReposHostProviderBase(ICommandContext context, IWin32Window parentWindow, Uri repoUri, string refreshToken, CancellationToken cancellationToken)
            : base(context, parentWindow, repoUri, null)
        {
            _refreshToken = refreshToken;
            _cancellationToken = cancellationToken;
        }

        protected abstract Uri AuthorizeUri { get; }
        /// <summary>On the host the provider serves.</summary>
        protected abstract string TokenUrl { get; }
        protected abstract string ClientId { get; }
        protected abstract string ClientSecret { get; }

        /// <summary>The host's authorization page for this client, with the given parameters.</summary>
        protected Uri Authorize(string url, string parameters) => new Uri(url + "?client_id=" + ClientId + parameters + "&redirect_uri=" + Uri.EscapeDataString(_redirectUri.AbsoluteUri));

        /// <summary>
        /// The account Git signs in with, and the user's name and e-mail; the client sends the access token.
        /// </summary>
        protected abstract Task<(string account, string name, string email)> GetUserInfoAsync(HttpClient httpClient);

        public override bool IsSupported(InputArguments input)
        {
            return string.Equals(input.Protocol, "https", StringComparison.OrdinalIgnoreCase) && string.Equals(input.Host, new Uri(TokenUrl).Host, StringComparison.OrdinalIgnoreCase);
        }

        public override async Task<ICredential> GetCredentialAsync(InputArguments input)
        {
            using (var httpClient = _context.HttpClientFactory.CreateClient())
            {
                if (_refreshToken != null)
                {
                    try
                    {
                        return await GetCredentialAsync(httpClient, "refresh_token", _refreshToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!_cancellationToken.IsCancellationRequested)
                    {
                        ExceptionHandler.Log(ex, GetType().Name + ".GetCredentialAsync.RefreshToken");
                    }
                }

                var authorizationCode = GetAuthorizationCode(AuthorizeUri, _redirectUri);
                if (authorizationCode == null)
                {
                    throw new AuthenticationUnhandledException(_repoUri, "Authorization code is null");
                }

                return await GetCredentialAsync(httpClient, "authorization_code", authorizationCode).ConfigureAwait(false);
            }
        }

        async Task<ICredential> GetCredentialAsync(HttpClient httpClient, string grantType, string grant)
        {
            var contentData = new Dictionary<string, string>
            {
                { "grant_type", grantType },
                { grantType == "refresh_token" ? "refresh_token" : "code", grant },
                { "redirect_uri", _redirectUri.AbsoluteUri }
            };
            var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl);
            AddClientAuthentication(request, contentData);
            request.Content = new FormUrlEncodedContent(contentData);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var response = await httpClient.SendAsync(request, _cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var accessToken = json.Value<string>("access_token");
            if (accessToken == null)
            {
                throw new AuthenticationUnhandledException(_repoUri, "No access token: " + json.Value<string>("error"));
            }

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            var (account, name, email) = await GetUserInfoAsync(httpClient).ConfigureAwait(false);

            // A host that issues no new refresh token keeps the old one valid.
            return new OAuthCredential(account, accessToken, json.Value<string>("refresh_token") ?? (grantType == "refresh_token" ? grant : null), name, email);
        }

        /// <summary>
        /// The client's id and secret go in the form by default.
        /// </summary>
        protected virtual void AddClientAuthentication(HttpRequestMessage request, Dictionary<string, string> contentData)
        {
            contentData["client_id"] = ClientId;
            contentData["client_secret"] = ClientSecret;
        }

        protected async Task<JToken> GetJsonAsync(HttpClient httpClient, string url)
        {
            var response = await httpClient.GetAsync(url, _cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new NotAuthorizedException();
            }
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
