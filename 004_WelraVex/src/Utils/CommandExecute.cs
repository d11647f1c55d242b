/*
 * Runs a shell command through cmd.exe after substituting variables into it, and reports progress
 * through an IProgress sink. Some variables prompt the user for a value. RunCommandAsync wraps the
 * synchronous RunCommand in Task.Run. RunCommandInProgressDialogAsync shows a CommitProgressForm,
 * feeds it progress and closes it with a completion or warning entry. The resulting CommandResult
 * counts as successful when no standard-error line was seen. Such lines are captured only in
 * autoClose mode, and standard output is collected only when readOutput is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ookii.Dialogs.WinForms;
using WelraVex.Forms;
using WelraVex.Tools;
using static System.String;

namespace WelraVex.Utils
{
    using static CommitProgressForm;
    using static Extensions.Extensions;
    using Common = WelraVex.Tools.Common;

    internal static class CommandExecute
    {

        [Obsolete("Untested")]
        public static async Task RunCommandInProgressDialogAsync(string workingDirectoryPath, string command, List<Variable> variables, bool autoClose = false)
        {
            // The form hands out the cancellation token that is passed to the command run.
            var progressForm = new CommitProgressForm("Commit Progress", out var cancellationToken);
            progressForm.Show();

            var progress = new Progress<ProgressLog>(progressForm.LogMessage);
            progress.Report("Running command", MessageType.Preparing);
            var result = await RunCommandAsync(workingDirectoryPath, command, variables, progress, cancellationToken, autoClose).ConfigureAwait(false);
            // A null result also takes the warning branch.
            if (result is { Success: true })
            {
                await progressForm.Done(ProgressLog.Complete("Command finished")).ConfigureAwait(false);
            }
            else
            {
                await progressForm.Done(ProgressLog.Warn("Command finished with errors")).ConfigureAwait(false);
            }

        }
        /// <summary>
        /// A null token is replaced by default, i.e. no cancellation.
        /// </summary>
        public static Task<CommandResult> RunCommandAsync(string workingDirectoryPath, string command, List<Variable> variables, IProgress<ProgressLog> progress = null, CancellationToken? cancellationToken = null, bool autoClose = false, bool readOutput = false) => Task.Run(() => Task.FromResult(RunCommand(workingDirectoryPath, command, variables, progress, cancellationToken, autoClose, readOutput)), cancellationToken ?? default).AbortOnCancellation(cancellationToken ?? default);
        public static CommandResult RunCommand(string workingDirectoryPath, string command, List<Variable> variables, IProgress<ProgressLog> progress = null, CancellationToken? cancellationToken = null, bool autoClose = false, bool readOutput = false)
        {
            try
            {
                // Longest keys go first so that a key containing a shorter one is replaced intact,
                // e.g. "$PathFull" before "$Path", which would otherwise leave value+"Full".
                foreach (var variable in variables.OrderByDescending(x => x.Key.Length))
                {
                    command = InjectVariable(command, variable);
                }

                // cmd.exe cannot use a UNC path as its current directory, so "\\server\share" with
                // "dir" becomes "pushd \\server\share & (dir) & popd", mapping a temporary drive
                // for the command.
                var isUncPath = workingDirectoryPath.StartsWith(@"\\");
                if (isUncPath)
                {
                    command = "pushd " + workingDirectoryPath + " & (" + command + ") & popd";
                }

                // /c closes the window when the command ends; /k keeps it open until the user
                // closes it, which is what WaitForExit then waits for.
                var processStartInfo = new ProcessStartInfo("cmd.exe", (autoClose ? "/c " : "/k ") + command)
                {
                    UseShellExecute = false
                };
                if (!isUncPath)
                {
                    processStartInfo.WorkingDirectory = workingDirectoryPath;
                }

                if (autoClose)
                {
                    // Without autoClose, standard error stays in the visible window and cannot
                    // mark the result as failed.
                    processStartInfo.RedirectStandardError = true;
                }

                if (readOutput)
                {
                    processStartInfo.RedirectStandardOutput = true;
                }

                using var process = new Process
                {
                    StartInfo = processStartInfo
                };

                // Keeps only the first non-empty error line for the result, while every line is
                // also sent to progress.
                var reportError = (string)null;
                if (autoClose)
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        try
                        {
                            if (!IsNullOrEmpty(e.Data))
                            {
                                progress?.Error(e.Data);
                                if (reportError == null)
                                    reportError = e.Data;
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Log(ex, null, "ErrorDataReceived", null, true, true, true);
                        }
                    };

                var output = (List<string>)null;
                if (readOutput)
                {
                    output = new List<string>();
                    process.OutputDataReceived += (sender, e) =>
                    {
                        try
                        {
                            if (!IsNullOrEmpty(e.Data))
                            {
                                output.Add(e.Data);
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Log(ex, null, "OutputDataReceived", null, true, true, true);
                        }
                    };
                }

                // Asynchronous reads may only begin after Start.
                process.Start();
                if (autoClose)
                {
                    process.BeginErrorReadLine();
                }

                if (readOutput)
                {
                    process.BeginOutputReadLine();
                }

                if (autoClose)
                {
                    progress?.Info("Waiting for command to complete");
                }
                else
                {
                    progress?.Info("Waiting for command window to close");
                }
                // The parameterless overload also waits for redirected streams to reach end of
                // file, so reportError and output are complete before the result is built.
                process.WaitForExit();
                return new(reportError == null, reportError, output);
            }
            catch (OperationCanceledException ex)
            {
                // Raised when the user cancels a variable prompt; other exceptions propagate to
                // the caller.
                return new(false, ex.Message);
            }
        }

        /// <summary>
        /// Leaves the input unchanged, without prompting, when the key does not occur. Otherwise it
        /// replaces every occurrence with the prompted or stored value, in which each double quote
        /// becomes \"\", e.g. a"b becomes a\"\"b.
        /// </summary>
        private static string InjectVariable(string input, Variable variable)
        {
            if (input.Contains(variable.Key))
            {
                var value = variable.Value;
                if (!IsNullOrEmpty(variable.PromptUserWithMessage))
                {
                    var dialog = new InputDialog()
                    {
                        WindowTitle = "Enter value",
                        MainInstruction = variable.PromptUserWithMessage,
                    };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) throw new OperationCanceledException("User canceled " + variable.Key + " dialog");
                    value = dialog.Input;
                }
                value = value.Replace("\"", "\\\"\\\"");
                return input.Replace(variable.Key, value);
            }
            return input;
        }

        /// <summary>
        /// A non-empty PromptUserWithMessage makes the dialog input replace Value.
        /// </summary>
        public record Variable(
            string Key,
            string Value,
            string PromptUserWithMessage = null
            );
        public record CommandResult(bool Success, string Error = null, List<string> Output = null);
    }
}
