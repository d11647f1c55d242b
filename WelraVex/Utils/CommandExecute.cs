/*
 * Runs a shell command through cmd.exe, either in a visible console window or, when auto-close is
 * requested, capturing its error stream and optionally its output lines. RunCommand first
 * substitutes variable keys in the command text, prompting the user for any value marked for
 * input, then starts cmd.exe, waits for it to exit and builds a CommandResult. RunCommandAsync
 * runs that blocking method on the thread pool. RunCommandInProgressDialogAsync wraps the async
 * form in a progress window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Extensions;
using WelraVex.Forms;

namespace WelraVex.Utils
{
    internal static class CommandExecute
    {
        [Obsolete("Untested")]
        public static async Task RunCommandInProgressDialogAsync(string workingDirectoryPath, string command, List<Variable> variables, bool autoClose = false)
        {
            // The form gives back, through the out parameter, the cancellation token used for the
            // whole run.
            var progressForm = new CommitProgressForm("Commit Progress", out var cancellationToken);
            progressForm.Show();
            var progress = new Progress<CommitProgressForm.ProgressLog>(progressForm.LogMessage);
            progress.Report("Running command", CommitProgressForm.MessageType.Preparing);
            var commandResult = await RunCommandAsync(workingDirectoryPath, command, variables, progress, cancellationToken, autoClose).ConfigureAwait(false);
            // A null result counts as success; only a result whose Success is false leads to the
            // warning message.
            if (commandResult == null || commandResult.Success)
            {
                await progressForm.Done(CommitProgressForm.ProgressLog.Complete("Command finished")).ConfigureAwait(false);
            }
            else
            {
                await progressForm.Done(CommitProgressForm.ProgressLog.Warn("Command finished with errors")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Key is literal text searched for in the command. When PromptUserWithMessage is
        /// non-empty, the user's input replaces Value.
        /// </summary>
        public record Variable(string Key, string Value, string PromptUserWithMessage = null);

        /// <summary>
        /// Output is null unless output reading was requested.
        /// </summary>
        public record CommandResult(bool Success, string Error = null, List<string> Output = null);

        /// <summary>
        /// Runs RunCommand on the thread pool. The token is also passed to Task.Run, so a token
        /// that is already canceled stops the command from starting.
        /// </summary>
        public static Task<CommandResult> RunCommandAsync(string workingDirectoryPath, string command, List<Variable> variables, IProgress<CommitProgressForm.ProgressLog> progress = null, CancellationToken? cancellationToken = null, bool autoClose = false, bool readOutput = false)
        {
            return Task.Run(() => Task.FromResult(RunCommand(workingDirectoryPath, command, variables, progress, cancellationToken, autoClose, readOutput)), cancellationToken ?? CancellationToken.None).AbortOnCancellation(cancellationToken ?? CancellationToken.None);
        }

        /// <summary>
        /// Blocks until cmd.exe exits. Success is false only when an error line was captured
        /// (auto-close mode only) or a prompt was canceled. The exit code is not checked, and
        /// exceptions other than OperationCanceledException pass to the caller.
        /// </summary>
        public static CommandResult RunCommand(string workingDirectoryPath, string command, List<Variable> variables, IProgress<CommitProgressForm.ProgressLog> progress = null, CancellationToken? cancellationToken = null, bool autoClose = false, bool readOutput = false)
        {
            try
            {
                // Longer keys go first so a key that contains a shorter one is replaced whole.
                // With "$DIR" and "$DIR_NAME", replacing "$DIR" first would turn "$DIR_NAME" into
                // the directory value followed by "_NAME".
                foreach (var variable in variables.OrderByDescending(x => x.Key.Length))
                {
                    command = InjectVariable(command, variable);
                }

                // cmd.exe cannot use a UNC path as its current directory. pushd maps the share to
                // a temporary drive and popd releases it, and the parentheses keep any "&" chain
                // inside the command grouped.
                var isNetworkPath = workingDirectoryPath.StartsWith(@"\\");
                if (isNetworkPath)
                {
                    command = "pushd " + workingDirectoryPath + " & (" + command + ") & popd";
                }

                // /c closes the window when the command ends, while /k leaves it open until the
                // user closes it.
                var startInfo = new ProcessStartInfo("cmd.exe", (autoClose ? "/c " : "/k ") + command)
                {
                    UseShellExecute = false
                };

                if (!isNetworkPath)
                {
                    startInfo.WorkingDirectory = workingDirectoryPath;
                }
                // Error output is captured only in auto-close mode. With /k, errors stay visible
                // in the open console.
                if (autoClose)
                {
                    startInfo.RedirectStandardError = true;
                }
                if (readOutput)
                {
                    startInfo.RedirectStandardOutput = true;
                }

                using (var process = new Process() { StartInfo = startInfo })
                {
                    string reportError = null;
                    if (autoClose)
                    {
                        // Every non-empty error line goes to progress, but only the first one is
                        // kept as the result's Error.
                        process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(e.Data))
                                {
                                    progress?.Error(e.Data);
                                    reportError ??= e.Data;
                                }
                            }
                            catch (Exception ex)
                            {
                                ExceptionHandler.Log(ex, nameof(process.ErrorDataReceived), alertUser: false);
                            }
                        };
                    }

                    var outputLines = (List<string>)null;
                    if (readOutput)
                    {
                        outputLines = new List<string>();
                        process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(e.Data))
                                {
                                    outputLines.Add(e.Data);
                                }
                            }
                            catch (Exception ex)
                            {
                                ExceptionHandler.Log(ex, nameof(process.OutputDataReceived), alertUser: false);
                            }
                        };
                    }

                    // The handlers are attached before Start. BeginErrorReadLine and
                    // BeginOutputReadLine may only be called after Start and on redirected
                    // streams, so they use the same flags as the redirects.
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
                    // WaitForExit without a timeout also waits for the asynchronous readers to
                    // finish, so reportError and outputLines are complete when the result is
                    // built.
                    process.WaitForExit();
                    return new CommandResult(reportError == null, reportError, outputLines);
                }
            }
            catch (OperationCanceledException ex)
            {
                // Reached when the user cancels a variable prompt, before any process starts.
                return new CommandResult(false, ex.Message);
            }
        }

        /// <summary>
        /// The prompt appears only when the key occurs in the input, and at most once per key,
        /// because Replace swaps every occurrence.
        /// </summary>
        private static string InjectVariable(string input, Variable variable)
        {
            if (input.Contains(variable.Key))
            {
                var value = variable.Value;
                if (!string.IsNullOrEmpty(variable.PromptUserWithMessage))
                {
                    var inputDialog = new Ookii.Dialogs.WinForms.InputDialog
                    {
                        WindowTitle = "Enter value",
                        MainInstruction = variable.PromptUserWithMessage
                    };
                    if (inputDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                    {
                        throw new OperationCanceledException("User canceled " + variable.Key + " dialog");
                    }
                    value = inputDialog.Input;
                }

                // Each double quote becomes backslash, quote, backslash, quote. This applies to
                // both stored and prompted values.
                value = value.Replace("\"", "\\\"\\\"");
                return input.Replace(variable.Key, value);
            }
            return input;
        }
    }
}
