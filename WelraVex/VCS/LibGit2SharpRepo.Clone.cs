using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibGit2Sharp;
using WelraVex.Telemetry;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.VCS
{
    internal partial class LibGit2SharpRepo
    {
        /// <summary>
        /// Clones the remote as a bare repository at the connection's checkout path, which is what
        /// Open expects: it adds a separate index and work tree of its own each time. Anything
        /// already at that path is removed first.
        /// </summary>
        private static async Task Clone(IWin32Window? parentWindow, ConnectionInfo connInfo, IProgress<ProgressLog> progress, CancellationToken cancellationToken, bool ignoreMissingBranches = false)
        {
            using var perf = new Performance(nameof(LibGit2SharpRepo) + "." + nameof(Clone));
            using var steadyProgress = new SteadyProgress(progress, cancellationToken);
            var checkoutPath = connInfo.GetCheckoutPath();
            var credentialsProvider = GetGitCredentialProvider(parentWindow, connInfo, out var RegisterLoginSuccess);

            Task CloneBranch(string? branchName)
            {
                var options = new CloneOptions
                {
                    IsBare = true,
                    Checkout = false,
                    BranchName = branchName,
                };
                options.FetchOptions.CredentialsProvider = credentialsProvider;
                options.FetchOptions.CertificateCheck = CertificateChecker.LibGit2SharpHandler;
                // Returning false from the callbacks stops the transfer, which is how a cancel
                // reaches the native clone.
                options.FetchOptions.OnProgress = serverProgressOutput =>
                {
                    var longestOutput = serverProgressOutput.Split('\r').Aggregate((max, cur) => max.Length > cur.Length ? max : cur);
                    if (!string.IsNullOrWhiteSpace(longestOutput))
                        steadyProgress.Report(longestOutput, MessageType.Progress);
                    return !cancellationToken.IsCancellationRequested;
                };
                options.FetchOptions.OnTransferProgress = p =>
                {
                    steadyProgress.Progress($"{p.ReceivedBytes} bytes received ({p.ReceivedObjects}/{p.TotalObjects} objects)", "0C1F2B9E-5D1A-4E43-9B7C-2A0F6E3D8B51");
                    return !cancellationToken.IsCancellationRequested;
                };
                connInfo.DeleteCheckoutDirectory();
                return Task.Run(() => Repository.Clone(connInfo.VersionControlUrl, checkoutPath, options), cancellationToken);
            }

            try
            {
                using (steadyProgress.GetConstantThrobber(new ProgressLog(MessageType.Preparing, "Cloning repository... {0}", null)))
                {
                    var branch = string.IsNullOrEmpty(connInfo.Branch) ? null : connInfo.Branch;
                    try
                    {
                        await CloneBranch(branch);
                    }
                    catch (NotFoundException) when (branch != null && !cancellationToken.IsCancellationRequested)
                    {
                        // The configured branch is not on the remote (or differs in case): the
                        // default branch is cloned, and opening the repository then switches to a
                        // branch of a similar name. With no such branch the missing branch is
                        // reported, with the remote's branches, unless missing branches are ignored.
                        await CloneBranch(null);
                        if (!ignoreMissingBranches)
                        {
                            using var repo = new Repository(checkoutPath);
                            var branches = RemoteBranchReference.GetFromClone(repo).Where(x => x.Name != "HEAD").ToList();
                            if (RemoteBranchReference.FindBranch_Fuzzy(branches, branch) == null)
                                throw new BranchNotFoundException(connInfo, branch, branches.Count == 0 ? null : string.Join(", ", branches.Select(x => x.Name)));
                        }
                    }
                    RegisterLoginSuccess();
                }
            }
            catch (UserCancelledException e)
            {
                // A rejected certificate surfaces as a user cancellation carrying its message.
                if (e.Message == new CertificateRejectedException().Message)
                    throw new CertificateRejectedException();
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
