namespace WelraVex.Utils.Toasts
{
    internal static partial class Logic
    {
        /// <summary>
        /// The walkthrough ends with the first commit, the last of its steps: once a commit is on
        /// record, walkthrough toasts give way to reminders and surveys.
        /// </summary>
        private static bool HasFinishedWalkthrough => Settings.CurrentSettings.HasKnownCommit;
    }
}
