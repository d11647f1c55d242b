using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using WelraVex.Troubleshooting;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Controller
{
    /// <summary>
    /// Support for the Git commit flow: a running log of its progress in the log folder, and the
    /// troubleshooting content offered when a commit fails.
    /// </summary>
    internal static class VersionController
    {
        public static readonly string CommitLogFile = Path.Combine(Common.LogDir, "commit.log");
        private static readonly object _lock = new object();

        /// <summary>
        /// Appends one progress line to the commit log. A failure to write is logged silently, so
        /// it never stops the commit.
        /// </summary>
        public static void WriteProgress(MessageType type, string message, string info)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Common.LogDir);
                    File.AppendAllText(CommitLogFile, $"{DateTime.Now} [{type}] {message}{(string.IsNullOrEmpty(info) ? "" : " (" + info + ")")}{Environment.NewLine}");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogSilently(ex, nameof(WriteProgress), writeToLogFile: false);
            }
        }

        internal static AdditionalInformation DialogSqlErrorTroubleshootingInfo =>
            new("WelraVex could not read the objects from the database. Please check that the server can be reached and that your login may view the objects' definitions (VIEW DEFINITION), then try again.");

        public static string VCSTroubleshootingWindowContent =>
            "WelraVex could not complete the operation with the version control server. The commit log lists each step of the commit, and the Git log holds the repository's own messages.";

        public static TroubleshootingResolution.Option OpenCommitLogTroubleshootingWindowHyperlink =>
            new("Open commit log", "Shows each step of the commits made so far", () =>
            {
                Common.OpenUrl(CommitLogFile);
                return DialogResult.None;
            });
    }
}
