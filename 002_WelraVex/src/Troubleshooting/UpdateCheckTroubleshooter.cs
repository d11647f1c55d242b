/*
 * Suggests downloading a newer release when the shared update check reports one as available, and
 * reports Unresolved otherwise. The constructor starts that check without awaiting it. Execute
 * therefore only sees whatever UpdateCheck.UpdateStatus holds at the moment it runs. If the check
 * has not finished by then, the result can be Unresolved even though an update exists.
 */
using WelraVex.Extensions;
using WelraVex.Utils;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Exception = System.Exception;

namespace WelraVex.Troubleshooting
{
    class UpdateCheckTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public UpdateCheckTroubleshooter()
        {
            // Get the update state
            UpdateCheck.CheckForNewUpdate(true).FireAndForget("UpdateCheckTroubleshooter.IsSupported", false, true, true);
        }

        public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            TroubleshootingResolution output;
            switch (UpdateCheck.UpdateStatus)
            {
                case UpdateCheck.UpdateStatus_Type.Available:
                    output = Resolution.Suggestion.Report(new TroubleshootingResolution.Option(Title: "Update WelraVex",
                        Description: "A new release of WelraVex is available. Click here to download.",
                        Operation: () =>
                        {
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsUpdateClick);
                            // The download link gets tracking parameters naming the troubleshooter
                            // as the source before the browser is launched with it.
                            Process.Start(Common.UpdateDownloadUrl.AppendGaTracking("Troubleshooter", "UpdateCheck"));
                            return DialogResult.None;
                        }));
                    break;
                default:
                    output = Resolution.Unresolved.Report();
                    break;
            }
            return Task.FromResult(output);
        }

        /// <summary>
        /// The decision does not depend on the input state, so the troubleshooter always accepts it
        /// and the choice is made in Execute.
        /// </summary>
        public bool IsSupported(State input) => true;
    }
}
