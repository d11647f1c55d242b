using System.Threading;
using System.Threading.Tasks;
using WelraVex.Extensions;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// Checks if the current version of WelraVex is up to date
    /// </summary>
    internal class UpdateCheckTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public UpdateCheckTroubleshooter()
        {
            // Starts a fresh update check without waiting. Execute reads the cached status, so a
            // check that has not finished yet reports as unresolved.
            Utils.UpdateCheck.CheckForNewUpdate(true).FireAndForget("UpdateCheckTroubleshooter.IsSupported", logExceptions: false);
        }

        /// <summary>
        /// Executes a troubleshooter asynchronously
        /// </summary>
        /// <param name="input">input to the troubleshooter</param>
        /// <param name="cancellationToken">cancellation token for cancel an ongoing operation</param>
        /// <returns>result of the troubleshooting operation</returns>
        public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            // Unresolved unless an update is already known to be available.
            TroubleshootingResolution tr = Resolution.Unresolved.Report();
            if (Utils.UpdateCheck.UpdateStatus == Utils.UpdateCheck.UpdateStatus_Type.Available)
            {
                tr = Resolution.Suggestion.Report(new TroubleshootingResolution.Option(
                    "Update WelraVex",
                    "A new release of WelraVex is available. Click here to download.",
                    () =>
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsUpdateClick);
                        Common.OpenUrl(Common.UpdateDownloadUrl.AppendGaTracking("Troubleshooter", "UpdateCheck"));
                        // Opening the download page in the browser leaves any dialog result
                        // unchanged.
                        return System.Windows.Forms.DialogResult.None;
                    }));
            }
            return Task.FromResult(tr);
        }

        public bool IsSupported(State input)
        {
            return true;
        }
    }
}
