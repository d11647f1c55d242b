/*
 * Offers one support suggestion whenever the troubleshooting state carries an error message. When
 * the user picks it, the suggestion opens a web support form in the browser with that message
 * placed in the query string. Execute wraps the option in an already-completed task.
 * OpenWebContactForm is public and static, so it can also be called without a troubleshooter
 * instance.
 */
using WelraVex.Extensions;
using WelraVex.Telemetry;

using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelraVex.Troubleshooting
{
    internal class ContactSupportTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            // Picking the option logs a telemetry click before the form opens, and the operation
            // returns DialogResult.None.
            return Task.FromResult(Resolution.Suggestion.Report(new TroubleshootingResolution.Option(
                "Contact Support",
                Operation: () =>
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsContactSupportClick);
                    OpenWebContactForm(input.ErrorMessage);
                    return DialogResult.None;
                })));
        }

        public static void OpenWebContactForm(string errorMessage)
        {
            // don't prepopulate the name, as that breaks the HubSpot form
            string username = null;
            var userEmail = Settings.CurrentSettings.ContactEmail;
            var url = "https://www.welravex.com/support/?";
            // Each query parameter ends with '&', so the next parameter, and finally the message,
            // can be appended directly.
            if (!string.IsNullOrEmpty(username) && username != "Unregistered" && username != "Trial user" && username != "Free user")
            {
                url += $"3name={System.Uri.EscapeDataString(username)}&";
            }
            if (!string.IsNullOrEmpty(userEmail))
            {
                // regardless of if we have a registered name, we have email
                url += $"3email={System.Uri.EscapeDataString(userEmail)}&";
            }

            // The message parameter is always added. In it, %0a encodes a line feed and %20 a
            // space, so the form gets a label line followed by the escaped error text.
            url += $"3message=%0aError%20message:%0a" + System.Uri.EscapeDataString(errorMessage);
            Process.Start(url.AppendGaTracking("ErrorDialog", "ContactSupport"));
        }

        /// <summary>
        /// Without a non-empty error message there is nothing to put in the form, so the
        /// troubleshooter declines.
        /// </summary>
        public bool IsSupported(State input) => !string.IsNullOrEmpty(input.ErrorMessage);
    }
}
