/*
 * Maps the profile endpoint's JSON reply to the display name and email used for the credential.
 */
using System.Reflection;

namespace WelraVex.VCS.OAuth2
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class AzureUserInfoResponse
    {
        public string displayName { get; set; }
        public string emailAddress { get; set; }
    }
}
