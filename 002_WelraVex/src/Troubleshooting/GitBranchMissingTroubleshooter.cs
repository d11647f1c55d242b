/*
 * Turns a branch-not-found error from the Git repository layer into one fix the user can pick.
 * When the error lists no available branches, the option clears the branch name on the connection
 * and returns Retry. Otherwise the option opens a branch picker and returns Retry only if the
 * picker returns true. Both options log a click to telemetry first.
 */
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.VCS;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Exception = System.Exception;

namespace WelraVex.Troubleshooting
{
    class GitBranchMissingTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public async Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            var ex = input.BaseException;

            // Execute repeats the type check from IsSupported, so a direct call with any other
            // exception yields Unresolved rather than failing on the cast.
            if (!(ex is LibGit2SharpRepo.BranchNotFoundException bnfex))
            {
                return Resolution.Unresolved.Report();
            }

            if (string.IsNullOrEmpty(bnfex.AvailableBranches))
            {
                return Resolution.Suggestion.Report(new(
                    "Use the default branch now",
                    "Switch to the repository's default branch and proceed with the current operation",
                    Operation: () =>
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuggestionClick, "Default branch");
                        // The change is made on the connection object carried by the exception,
                        // and returning Retry asks the caller to run the current operation again.
                        bnfex.Connection.Branch = "";
                        return DialogResult.Retry;
                    }),
                    message: "This repository appears to be uninitialized and has no branches.  To use this repository, something must be sent that creates the default branch.");
            }
            else
            {
                return Resolution.Suggestion.Report(new(
                    "Pick or create a different branch",
                    "Select from a list of detected branches or create a new one",
                    Operation: async () =>
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuggestionClick);

                        // When the form returns false, None is returned and nothing is retried.
                        if (await SwitchBranchForm.Open(new SwitchBranchFormModel(bnfex.Connection)))
                        {
                            return DialogResult.Retry;
                        }
                        else
                        {
                            return DialogResult.None;
                        }

                    }),
                    message: bnfex.Message);
            }
        }

        public bool IsSupported(State input) => input.BaseException is LibGit2SharpRepo.BranchNotFoundException;
    }
}
