/*
 * Shows a troubleshooting task dialog for unexpected exceptions and lets callers retry the failed
 * operation. Try runs an async operation in a loop: non-routine failures open the dialog, a Retry
 * answer runs the operation again, and any other answer rethrows. While the dialog is open, a
 * timer polls a troubleshooter task, showing a spinner until it finishes. It then shows the
 * resolution messages and adds command-link buttons whose async operations decide the dialog
 * result. The chosen result is written into each exception's Data, so a dialog for an exception
 * that already has an answer returns that answer without showing again.
 */
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using static WelraVex.Troubleshooting.Troubleshooter;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;

namespace WelraVex.Utils
{
    internal static class ErrorDialog
    {
        /// <summary>
        /// The Exception.Data key that holds the user's answer, so that nested handlers reuse it.
        /// </summary>
        private const string DialogResultExceptionDataKey = "ErrorDialogResponse";
        /// <summary>
        /// A pseudo-link href in the footer that the HyperlinkClicked handler recognises.
        /// </summary>
        private const string ContactSupportAction = "action:contactsupport";

        /// <summary>
        /// Loops until func succeeds or the user gives an answer other than Retry. Exceptions that
        /// IsRoutine reports as routine pass through without a dialog.
        /// </summary>
        public static async Task<T> Try<T>(Func<Task<T>> func, ErrorContext context, IWin32Window window, AdditionalInformation info)
        {
            while (true)
            {
                try
                {
                    return await func.Invoke();
                }
                catch (Exception ex)
                when (!ex.IsRoutine())
                {
                    // "throw;" keeps the original stack trace. The answer is stored on the
                    // exception, so an outer Try catching the same exception gets it back without
                    // a second dialog.
                    var dialogResult = ShowDialog(new State(context, window, ex, info, true));
                    if (dialogResult != DialogResult.Retry)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a task with no result to the generic overload by returning a dummy true.
        /// </summary>
        public static Task Try(Func<Task> func, ErrorContext context, IWin32Window window, AdditionalInformation info)
        {
            return Try(
                async () =>
                {
                    await func.Invoke();
                    return true;
                },
                context,
                window,
                info);
        }

        /// <summary>
        /// The spinner frame index is static, so it is shared across dialogs. It advances on each
        /// timer tick.
        /// </summary>
        private static int frame = 0;
        private static readonly string[] frames = new[] { "●∙∙", "∙●∙", "∙∙●", "∙●∙" };

        /// <summary>
        /// On .NET Framework this attribute lets the catch block also receive corrupted-state
        /// exceptions such as access violations. Any failure falls back to a plain message box.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static DialogResult ShowDialog(State state)
        {
            try
            {
                return ShowDialog_Exec(state);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(ShowDialog), alertUser: true);
                return Common.ShowErrorMessageBox(state.ErrorMessage);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private static DialogResult ShowDialog_Exec(State state)
        {
            if (!TaskDialog.OSSupportsTaskDialogs)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgTaskDialogNotSupported, propertyObject: null);
                return Common.ShowErrorMessageBox(state.ErrorMessage);
            }
            // An earlier dialog has already answered this exception, so its result is returned
            // as-is.
            if (state.BaseException?.Data.Contains(DialogResultExceptionDataKey) == true &&
                state.BaseException.Data[DialogResultExceptionDataKey] is DialogResult dialogResult)
            {
                return dialogResult;
            }
            // Times how long the dialog stays open, for the closing telemetry event.
            var sendTelemetryData = new Stopwatch();
            sendTelemetryData.Start();
            using (var dlg = new TaskDialog
            {
                EnableHyperlinks = true,
                WindowTitle = "WelraVex Troubleshooter",
                MainInstruction = "WelraVex hit a snag" + state.Context switch
                {
                    ErrorContext.Database => " while communicating with the database",
                    ErrorContext.VCS => " while communicating with the version control server",
                    ErrorContext.FileRead => " while reading a file",
                    ErrorContext.FileWrite => " while writing a file",
                    _ => "",
                },
                ExpandFooterArea = false,
                CollapsedControlText = "Show original error message text",
                ExpandedControlText = "Hide original error message text",
                ExpandedInformation = $"Original error message:{Environment.NewLine}{state.ErrorMessage}",
                ExpandedByDefault = true,
                RaiseTimerEvent = true,
                Footer = $"Need help? <a href=\"{ContactSupportAction}\">Click here</a> to contact support",
                FooterIcon = TaskDialogIcon.Information,
            })
            {
                // Cancel is the only built-in button. Custom buttons are added by the timer
                // handler once troubleshooting finishes.
                dlg.Buttons.Add(new TaskDialogButton(ButtonType.Cancel) { Default = false });
                // https links are opened with tracking appended. The contact-support pseudo-link
                // opens the web form with the error message.
                dlg.HyperlinkClicked += delegate (object sender, HyperlinkClickedEventArgs e)
                {
                    try
                    {
                        if (e.Href.StartsWith("https://"))
                        {
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgLink, e.Href);
                            Common.OpenUrl(e.Href.AppendGaTracking(nameof(ErrorDialog), "Click"));
                        }
                        else if (e.Href == ContactSupportAction)
                        {
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgContactSupport, propertyObject: null);
                            ContactSupportTroubleshooter.OpenWebContactForm(state.ErrorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(dlg.HyperlinkClicked), alertUser: true);
                    }
                };
                dlg.HelpRequested += delegate (object sender, EventArgs e)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgHelpRequested, propertyObject: null);
                };
                dlg.ExpandButtonClicked += delegate (object sender, ExpandButtonClickedEventArgs e)
                {
                    try
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgExpand, e.Expanded.ToString());
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, nameof(dlg.ExpandButtonClicked), alertUser: false);
                    }
                };

                var cancellationTokenSource = new CancellationTokenSource();
                // The troubleshooter starts before the dialog is shown and runs while it is open.
                // Its token is canceled once the dialog closes.
                var troubleshooterTask = state.Troubleshoot(cancellationTokenSource.Token);
                // Fires repeatedly because RaiseTimerEvent is true, and polls the troubleshooter
                // until HandleDialogTimerEvent turns the timer off.
                dlg.Timer += async delegate (object sender, TimerEventArgs e)
                {
                    try
                    {
                        await HandleDialogTimerEvent((TaskDialog)sender, state.ErrorMessage, troubleshooterTask).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, nameof(dlg.Timer), alertUser: false);
                    }
                };
                TaskDialogButton answer;
                try
                {
                    // Blocks until the dialog closes.
                    answer = dlg.ShowDialog();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(ShowDialog_Exec) + "." + nameof(dlg.ShowDialog), alertUser: true);
                    return Common.ShowErrorMessageBox(state.ErrorMessage);
                }

                cancellationTokenSource.Cancel();
                // Only a custom button whose operation stored a DialogResult in Tag gives a real
                // result. Cancel, closing the window, or a custom button without a stored result
                // all count as Cancel.
                var result = answer.ButtonType == ButtonType.Custom &&
                                dlg.Tag is DialogResult dlgResult
                                ? dlgResult
                                : DialogResult.Cancel;
                Telemetry.Telemetry.Log(
                    result switch
                    {
                        DialogResult.Retry => Telemetry.Telemetry.Type.ErrDlgRetry,
                        DialogResult.Cancel => Telemetry.Telemetry.Type.ErrDlgCancel,
                        DialogResult.Abort => Telemetry.Telemetry.Type.ErrDlgAbort,
                        _ => Telemetry.Telemetry.Type.ErrDlgClose
                    },
                    new TimedProperties(sendTelemetryData.Elapsed, string.IsNullOrEmpty(answer.Text) ? answer.ButtonType.ToString() : answer.Text));
                // A Retry answer is downgraded to Cancel when the state is not retriable, and this
                // is logged with an alert.
                if (result == DialogResult.Retry &&
                    !state.Retriable)
                {
                    ExceptionHandler.Log(
                        new InvalidOperationException("Dialog returned retry but retry is unavailable", state.TopLevelException),
                        $"{state.Context}: {state.ErrorMessage}",
                        alertUser: true);
                    result = DialogResult.Cancel;
                }
                // Data.Add would throw on a duplicate key, so exceptions that already hold an
                // answer are skipped.
                foreach (var exception in state.Exceptions)
                {
                    if (!exception.Data.Contains(DialogResultExceptionDataKey))
                    {
                        exception.Data.Add(DialogResultExceptionDataKey, result);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns false while the task is still running and shows the spinner frame. Once it
        /// completes, it fills in the messages and buttons and returns true. A faulted task
        /// rethrows at the await.
        /// </summary>
        private static async Task<bool> TroubleshooterResolve(TaskDialog dlg, Task<List<TroubleshootingResolution>> task, string spinnerText, string errorMessage)
        {
            if (!task.IsCompleted)
            {
                SetContentSafely(dlg, "Troubleshooting " + spinnerText);
                return false;
            }
            var results = await task.ConfigureAwait(false);
            // Joins the non-empty messages, one per line. If none remain, a fallback text is
            // shown.
            var content = string.Join(
                    Environment.NewLine,
                    results
                        .Where(x => !string.IsNullOrEmpty(x.Message))
                        .Select(x => x.Message));
            if (string.IsNullOrWhiteSpace(content))
            {
                SetContentSafely(dlg, "Sorry, WelraVex doesn't know what to do with this exception.");
            }
            else
            {
                SetContentSafely(dlg, content);
            }

            // Each option of each resolution becomes one command-link button that carries its
            // async operation.
            foreach (var button in
                results
                    .Where(x => x.Options?.Count > 0)
                    .SelectMany(x => x.Options)
                    .Select(x => new TaskDialogActionButton(x.Operation, x.Title, x.Description)))
            {
                dlg.Buttons.Add(button);
            }
            // Switches to command-link style and hooks the click handler only when at least one
            // custom button was added.
            if (dlg.Buttons.Any(x => x.ButtonType == ButtonType.Custom))
            {
                dlg.ButtonStyle = TaskDialogButtonStyle.CommandLinks;
                TaskDialogActionButton completedButton = null;
                dlg.ButtonClicked += async delegate (object sender, TaskDialogItemClickedEventArgs e)
                {
                    try
                    {
                        // The first click cancels the normal close and runs the operation. If the
                        // result is not None, it is stored, the button is marked completed and
                        // clicked again in code. That second click matches completedButton and
                        // lets the dialog close with the stored Tag. A None result keeps the
                        // dialog open.
                        if (e.Item is TaskDialogActionButton button && button != completedButton)
                        {
                            e.Cancel = true;
                            var dlgResult = await button.Operation.Invoke();
                            SetTagSafely((TaskDialog)sender, dlgResult);
                            if (dlgResult != DialogResult.None)
                            {
                                completedButton = button;
                                button.Click();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(TaskDialog.ButtonClicked), alertUser: true);
                    }
                };
            }
            return true;
        }

        [HandleProcessCorruptedStateExceptions]
        private static async Task HandleDialogTimerEvent(TaskDialog dialog, string errorMessage, Task<List<TroubleshootingResolution>> troubleshooterTask)
        {
            try
            {
                // Turning off RaiseTimerEvent after the first full resolution stops later ticks
                // from adding the buttons again.
                if (await TroubleshooterResolve(dialog, troubleshooterTask, frames[frame], errorMessage).ConfigureAwait(false))
                {
                    dialog.RaiseTimerEvent = false;
                }

                // Cycles through the four frames, so frame 3 becomes (3 + 1) % 4 = 0.
                frame = (frame + 1) % frames.Length;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(HandleDialogTimerEvent), alertUser: true);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private static void SetTagSafely(TaskDialog dialog, DialogResult tag)
        {
            try
            {
                dialog.Tag = tag;
            }
            catch (AccessViolationException ex)
            {
                ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(SetTagSafely), alertUser: true);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private static void SetContentSafely(TaskDialog dialog, string content)
        {
            try
            {
                if (string.IsNullOrEmpty(content))
                {
                    // it sets 'Content' to an empty string below anyway in some circumstances, so as a workaround set it to a blank space so it doesn't crash
                    content = " ";
                }
                dialog.Content = content;
            }
            catch (AccessViolationException ex)
            {
                ExceptionHandler.Log(ex, nameof(ErrorDialog) + "." + nameof(SetContentSafely), alertUser: true);
            }
        }
    }

    /// <summary>
    /// A custom task-dialog button that carries an async operation returning the dialog result. The
    /// command-link note is set only when a description is given.
    /// </summary>
    internal class TaskDialogActionButton : TaskDialogButton
    {
        public TaskDialogActionButton(Func<Task<DialogResult>> operation, string title, string description = null)
            : base(ButtonType.Custom)
        {
            Text = title;
            if (!string.IsNullOrEmpty(description))
            {
                CommandLinkNote = description;
            }
            Operation = operation;
        }
        public Func<Task<DialogResult>> Operation { get; }
    }
}
