/*
 * Maps the token endpoint's JSON reply; the property names match its snake_case fields, so
 * Json.NET binds them directly.
 */
using System.Reflection;

namespace WelraVex.VCS.OAuth2
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class AzureAuthorizationResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
    }
}
