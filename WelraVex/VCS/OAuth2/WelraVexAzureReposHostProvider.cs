/*
 * Supplies Git credentials for Azure Repos through OAuth. GetCredentialAsync first tries the
 * stored refresh token. If that token is absent or fails, it gets an authorization code
 * interactively, and either value is exchanged at the token endpoint for an access token. The
 * profile then supplies name and email, and a request to the repository URL checks access before
 * an OAuthCredential is returned. On a 401 from the repository, it checks whether the user is a
 * member of the organization but cannot list its projects; if so it prompts the user to get access
 * and retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using static WelraVex.VCS.GcmHelper;
using Microsoft.AzureRepos;
using Microsoft.Git.CredentialManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelraVex.VCS.OAuth2
{
    class WelraVexAzureReposHostProvider : WelraVexReposHostProviderBase
    {
        const string _tokenUrl = "https://app.vssps.visualstudio.com/oauth2/token";
        const string _redirectUrl = "https://login.microsoftonline.com/common/oauth2/nativeclient";
        readonly static Uri _redirectUri = new Uri("https://login.microsoftonline.com/common/oauth2/nativeclient");

        /// <summary>
        /// The redirect URI in the authorize URL is the same one sent with the token request, as
        /// OAuth requires the two to match.
        /// </summary>
        readonly static Uri _authorizeUri = new Uri("https://app.vssps.visualstudio.com/oauth2/authorize?client_id=YOUR_CLIENT_ID&response_type=Assertion&state=&scope=vso.code_write&redirect_uri=" + _redirectUri.AbsoluteUri);
        private const string _profileUrl = "https://app.vssps.visualstudio.com/_apis/profile/profiles/me";

        /// <summary>
        /// Refresh token from an earlier sign-in; null sends GetCredentialAsync straight to
        /// interactive authorization.
        /// </summary>
        readonly string _refreshToken;

        public WelraVexAzureReposHostProvider(ICommandContext context, IWin32Window parentWindow, Uri repoUri, string refreshToken)
            : base(context, parentWindow, repoUri, new AzureReposHostProvider(context))
        {
            _refreshToken = refreshToken;
        }

        public override async Task<ICredential> GetCredentialAsync(InputArguments input)
        {
            // A single HttpClient serves every call in the flow and keeps the bearer header set by
            // the helpers; it is disposed only after the credential is built.
            using (var httpClient = _context.HttpClientFactory.CreateClient())
            {
                if (_refreshToken != null)
                {
                    try
                    {
                        return await GetCredentialAndWriteProfileAsync(httpClient, _refreshToken, true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failed refresh is only logged, and control falls through to
                        // interactive authorization.
                        ExceptionHandler.Log(ex, "WelraVexAzureReposHostProvider.GetCredentialAsync.RefreshToken");
                    }
                }

                // A null code here makes GetAccessTokenAsync throw
                // AuthenticationUnhandledException.
                var authorizationCode = GetAuthorizationCode(_authorizeUri, _redirectUri);

                return await GetCredentialAndWriteProfileAsync(httpClient, authorizationCode, false).ConfigureAwait(false);
            }
        }

        async Task<ICredential> GetCredentialAndWriteProfileAsync(HttpClient httpClient, string code, bool isRefreshToken)
        {
            // Only the access and refresh tokens are kept. The token call must come first because
            // the profile call and the repository check both need the access token.
            var (accessToken, _, _, refreshToken, _) = await GetAccessTokenAsync(code, httpClient, _repoUri, isRefreshToken).ConfigureAwait(false);

            var (name, email) = await GetUserInfoAsync(httpClient, accessToken).ConfigureAwait(false);

            // Runs before the credential is built, so an unauthorized repository throws and no
            // credential is returned.
            await WriteAzureReposProfileAsync(httpClient, accessToken, _repoUri, _parentWindow).ConfigureAwait(false);

            // The email doubles as the user name, and "unknown" is used when the profile has no
            // email.
            return new OAuthCredential(email ?? "unknown", accessToken, refreshToken, name, email);
        }
        /// <summary>
        /// Posts a form to the token endpoint. grant_type is refresh_token for a stored token and
        /// the jwt-bearer grant for an authorization code, and the value goes in assertion either
        /// way. A non-success status throws from EnsureSuccessStatusCode; missing JSON fields come
        /// back as nulls in the tuple.
        /// </summary>
        internal static async Task<(string accessToken, string tokenType, string expiresIn, string refreshToken, string scope)> GetAccessTokenAsync(string authCode, HttpClient httpClient, Uri repoUri, bool usingRefreshToken)
        {
            if (authCode == null)
            {
                throw new AuthenticationUnhandledException(repoUri, "Authorization code is null");
            }

            var contentData = new Dictionary<string, string>
            {
                { "client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" },
                { "client_assertion", "YOUR_CLIENT_ASSERTION" },
                { "grant_type", usingRefreshToken ? "refresh_token" : "urn:ietf:params:oauth:grant-type:jwt-bearer" },
                { "assertion", authCode },
                { "redirect_uri", _redirectUri.AbsoluteUri }
            };
            var request = new HttpRequestMessage(HttpMethod.Post, _tokenUrl)
            {
                Content = new FormUrlEncodedContent(contentData)
            };
            var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var json = JsonConvert.DeserializeObject<AzureAuthorizationResponse>(content);

            return (json.access_token, json.token_type, json.expires_in, json.refresh_token, json.scope);
        }
        internal static async Task<(string name, string email)> GetUserInfoAsync(HttpClient httpClient, string token)
        {
            // The header is set on the shared client, so every later request on it also carries
            // this token.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await httpClient.GetAsync(_profileUrl).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            var json = JsonConvert.DeserializeObject<AzureUserInfoResponse>(content);
            return (json.displayName, json.emailAddress);
        }

        /// <summary>
        /// Requests the repository URL with the token, and only a 401 counts as failure. On a 401
        /// it retries after a confirmed organization-access prompt. Otherwise, or if the prompt is
        /// declined, it clears cookies and throws NotAuthorizedException. Each confirmed prompt
        /// leads to another request, so retries continue as long as the user keeps confirming.
        /// </summary>
        internal static async Task WriteAzureReposProfileAsync(HttpClient httpClient, string token, Uri repoUri, IWin32Window parentWindow)
        {
            var endpointUrl = repoUri;
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var responseProfile = await httpClient.GetAsync(endpointUrl).ConfigureAwait(false);

            if (responseProfile.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Determine if this is caused by the user lacking access at the organization level.
                if (await TryHandleUnauthorizedAzureReposAsync())
                {
                    var orgName = GetAzureOrgName(repoUri);
                    if (orgName != null && AzureReposOrgAccessPrompt.PromptForOrgAccess(orgName))
                    {
                        // User confirmed that access was granted, so try again.
                        await WriteAzureReposProfileAsync(httpClient, token, repoUri, parentWindow);
                        return;
                    }
                }

                ClearCookies(parentWindow);
                throw new NotAuthorizedException();
            }

            // True only when the organization name is known, listing its projects is refused, and
            // the name appears case-insensitively among the user's memberships.
            async Task<bool> TryHandleUnauthorizedAzureReposAsync()
            {
                var orgName = GetAzureOrgName(repoUri);
                if (orgName == null)
                {
                    return false;
                }

                // If the organization's projects can be listed, the 401 has another cause.
                var hasProjectsAccess = (await httpClient.GetAsync($"https://dev.azure.com/{orgName}/_apis/projects?api-version=7.0").ConfigureAwait(false)).IsSuccessStatusCode;
                if (hasProjectsAccess)
                {
                    return false;
                }

                var membershipOrgs = await GetUserOrganizationsAsync();
                return membershipOrgs?.Any(x => x.Equals(orgName, StringComparison.OrdinalIgnoreCase)) == true;
            }

            // Reads the member id from the profile and lists that member's accounts; any failed
            // step returns null, which the caller treats as not a member.
            async Task<List<string>> GetUserOrganizationsAsync()
            {
                // Looks up the organizations the signed-in user is a member of.
                var profileResponse = await httpClient.GetAsync(_profileUrl).ConfigureAwait(false);
                if (!profileResponse.IsSuccessStatusCode)
                {
                    return null;
                }

                var profileContent = await profileResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (profileContent == null)
                {
                    return null;
                }

                var memberId = JObject.Parse(profileContent)?.Value<string>("id");
                if (string.IsNullOrEmpty(memberId))
                {
                    return null;
                }

                var accountsResponse = await httpClient.GetAsync($"https://app.vssps.visualstudio.com/_apis/accounts?memberId={memberId}&api-version=7.0").ConfigureAwait(false);
                if (!accountsResponse.IsSuccessStatusCode)
                {
                    return null;
                }

                var accountsContent = await accountsResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (accountsContent == null)
                {
                    return null;
                }

                var accountsValue = JObject.Parse(accountsContent)["value"];
                // Collects each entry's accountName; a reply without a value array gives null.
                return accountsValue?.Select(x => x.Value<string>("accountName")).ToList();
            }
        }

        internal static string GetAzureOrgName(Uri repoUri)
        {
            var host = repoUri.Host;

            if (host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
            {
                return host.Substring(0, host.Length - ".visualstudio.com".Length);
            }

            if (host.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase) && repoUri.Segments.Length >= 2)
            {
                return repoUri.Segments[1].TrimEnd('/');
            }

            return null;
        }
    }
}
