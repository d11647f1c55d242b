/*
 * Offers a "Contact Support" troubleshooting option whenever the failure state carries a non-empty
 * error message. Clicking the option logs telemetry and opens the support web page with the error
 * prefilled in the query string, plus the contact email when one is configured.
 */
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Extensions;

namespace WelraVex.Troubleshooting
{
    internal class ContactSupportTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            return Task.FromResult(
                Resolution.Suggestion.Report(new TroubleshootingResolution.Option("Contact Support", () =>
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsContactSupportClick);
                    OpenWebContactForm(input.ErrorMessage);
                    return System.Windows.Forms.DialogResult.None;
                })));
        }

        public static void OpenWebContactForm(string errorMessage)
        {
            var email = Settings.CurrentSettings.ContactEmail;
            // The optional email parameter comes first, with its own trailing '&'. The message
            // parameter follows, starting with encoded line breaks (%0a) and spaces (%20) before
            // the escaped error text. EscapeDataString throws on null, and IsSupported rejects
            // null and empty messages.
            var url = Common.WebBaseUrl + "/support/?";

            if (!string.IsNullOrEmpty(email))
                url += $"3email={System.Uri.EscapeDataString(email)}&";
            url += $"3message=%0aError%20message:%0a{System.Uri.EscapeDataString(errorMessage)}";
            Common.OpenUrl(url.AppendGaTracking("ErrorDialog", "ContactSupport"));
        }
        public bool IsSupported(State input)
        {
            return !string.IsNullOrEmpty(input.ErrorMessage);
        }
    }
}
