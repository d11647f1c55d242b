/*
 * Handles failures reported as BranchNotFoundException. When the exception lists no available
 * branches, the repository is treated as having none: the offered option clears the connection's
 * branch and asks for a retry. Otherwise, the option opens the switch-branch form for the same
 * connection. Both options act on the connection held by the exception, and IsSupported applies
 * the same type test as Execute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Telemetry;
using static WelraVex.VCS.LibGit2SharpRepo;

namespace WelraVex.Troubleshooting
{
    internal class GitBranchMissingTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        /// <summary>
        /// Executes a troubleshooter asynchronously
        /// </summary>
        /// <param name="input">input to the troubleshooter</param>
        /// <param name="cancellationToken">cancellation token for cancel an ongoing operation</param>
        /// <returns>result of the troubleshooting operation</returns>
        public async Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            var ex = input.BaseException;
            // Any other exception type, or a null exception, reports Unresolved with no option.
            if (!(ex is BranchNotFoundException bnfex))
            {
                return Resolution.Unresolved.Report();
            }

            if (string.IsNullOrEmpty(bnfex.AvailableBranches))
            {
                return Resolution.Suggestion.Report(new TroubleshootingResolution.Option("Use the default branch now",
                    "Switch to the repository's default branch and proceed with the current operation", () =>
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuggestionClick, "Default branch");
                        // According to the option's description, an empty branch name selects the
                        // repository's default branch. Retry is returned so that the current
                        // operation runs again.
                        bnfex.Connection.Branch = "";
                        return System.Windows.Forms.DialogResult.Retry;
                    }), "This repository appears to be uninitialized and has no branches.  To use this repository, something must be sent that creates the default branch.");
            }

            return Resolution.Suggestion.Report(
                new TroubleshootingResolution.Option("Pick or create a different branch", "Select from a list of detected branches or create a new one", async () =>
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuggestionClick);
                    // The result is Retry only when the form's task yields true; otherwise it is
                    // None.
                    if (await Forms.SwitchBranchForm.Open(new Forms.SwitchBranchFormModel(bnfex.Connection)))
                    {
                        return System.Windows.Forms.DialogResult.Retry;
                    }

                    return System.Windows.Forms.DialogResult.None;
                })
                , bnfex.Message);
        }

        public bool IsSupported(State input)
        {
            return input.BaseException is BranchNotFoundException;
        }
    }
}
