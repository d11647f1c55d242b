using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Forms
{
    /// <summary>
    /// The branches of a Git connection's remote, and the switch to one of them or to a new branch
    /// made from one of them and pushed.
    /// </summary>
    internal class SwitchBranchFormModel
    {
        private readonly ConnectionInfo _connection;

        public SwitchBranchFormModel(ConnectionInfo connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public record BranchEntry(string Display, string Value);

        /// <summary>
        /// The remote's branches by name; first a placeholder for a configured branch the remote does
        /// not have (Value "[invalid]"), last the entry for a new branch (Value "[new]").
        /// </summary>
        public List<BranchEntry> Branches { get; } = new List<BranchEntry>();

        public IEnumerable<BranchEntry> ExistingBranches => Branches.Where(x => !IsMarker(x.Value));

        public string CurrentBranch => _connection.Branch;

        public static bool IsMarker(string value) => value == HistoryFormModel.NEW_BRANCH_VALUE || value == HistoryFormModel.PLACEHOLDER_VALUE;

        /// <summary>
        /// Reads the branch list from the remote. A configured branch that no longer exists does not
        /// stop the read.
        /// </summary>
        public async Task LoadBranches(IWin32Window parentWindow, IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            List<string> names;
            using (var repo = await LibGit2SharpRepo.Open(_connection, progress, cancellationToken, parentWindow, ignoreMissingBranches: true))
                names = repo.GetBranches().Select(x => x.name).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            Branches.Clear();
            if (!names.Contains(CurrentBranch))
                Branches.Add(new BranchEntry(string.IsNullOrEmpty(CurrentBranch) ? "(no branch)" : $"{CurrentBranch} (not found)", HistoryFormModel.PLACEHOLDER_VALUE));
            Branches.AddRange(names.Select(x => new BranchEntry(x, x)));
            Branches.Add(new BranchEntry("<New branch...>", HistoryFormModel.NEW_BRANCH_VALUE));
        }

        /// <summary>
        /// Null when the name can be used for a new branch, else why not: git's rules for branch
        /// names (as "git check-ref-format --branch"), and no existing branch of that name.
        /// </summary>
        public string GetNewBranchNameError(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Enter a name for the new branch";
            if (name == "@" || name == "HEAD")
                return $"\"{name}\" cannot be used as a branch name";
            if (name.StartsWith("-"))
                return "A branch name cannot start with '-'";
            if (name.StartsWith("/") || name.EndsWith("/") || name.Contains("//"))
                return "A branch name cannot start or end with '/' or contain '//'";
            if (name.EndsWith(".") || name.Contains("..") || name.Contains("@{"))
                return "A branch name cannot end with '.' or contain '..' or '@{'";
            if (name.Any(c => c < ' ' || c == '\x7f' || " ~^:?*[\\".IndexOf(c) >= 0))
                return "A branch name cannot contain spaces, control characters or any of ~ ^ : ? * [ \\";
            if (name.Split('/').Any(x => x.StartsWith(".") || x.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)))
                return "No part of a branch name may start with '.' or end with '.lock'";
            if (ExistingBranches.Any(x => string.Equals(x.Value, name, StringComparison.OrdinalIgnoreCase)))
                return $"A branch named {name} already exists";
            return null;
        }

        /// <summary>
        /// Switches the connection to the branch, first creating it from baseBranch and pushing it
        /// when newBranchName is given. Returns the branch the connection is now on.
        /// </summary>
        public async Task<string> Switch(string branch, string newBranchName, IWin32Window parentWindow, IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            if (newBranchName != null && GetNewBranchNameError(newBranchName) is string error)
                throw new InvalidOperationException(error);
            if (IsMarker(branch))
                throw new InvalidOperationException("Choose a branch");

            using (var repo = await LibGit2SharpRepo.Open(_connection, progress, cancellationToken, parentWindow, ignoreMissingBranches: true))
            {
                await Task.Run(() =>
                {
                    var target = newBranchName == null ? branch : repo.CreateBranch(newBranchName, branch);
                    cancellationToken.ThrowIfCancellationRequested();
                    repo.SwitchBranch(target);
                }, cancellationToken);
            }
            return _connection.Branch;
        }
    }
}
