/*
 * Decides which notification toast to show for an application event and handles what happens when
 * the user activates one. GetToastContent takes a snapshot of several saved and in-memory flags
 * and maps a trigger to a walkthrough, reminder or general toast builder. ButtonHelper writes an
 * action key and extra values into button arguments, and OnToastActivated parses them back to send
 * feedback, defer the walkthrough, open connection settings or offer a whole-database commit
 * through wg. ReminderToasts decides from saved commit and reminder times whether a commit
 * reminder is due, and records a reminder on each call that builds one.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.VisualStudio.Shell;
using System;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Licensing;
using WelraVex.Properties;
using WelraVex.Telemetry;
using WelraVex.VCS;

namespace WelraVex.Utils.Toasts
{
    /// <summary>
    /// Encapsulates how toasts work together, and which to show
    /// </summary>
    internal static partial class Logic
    {
        /// <summary>
        /// A false value counts as a first open; the DelayWalkthrough action saves it back to
        /// false.
        /// </summary>
        private static bool HasBeenShownInitialWelcome => Settings.CurrentSettings.HadFirstRun;
        /// <summary>
        /// A null URL list counts as no database connected, because null compared with true is
        /// false.
        /// </summary>
        private static bool HasConnectedAnyDatabase => VCS.ConnectionInfo.GetUrls()?.Any() == true;
        private static bool IsTimeForAReminder => ReminderToasts.IsTimeForAReminder();
        private static bool IsTimeForAReview => GeneralToasts.IsTimeForAReview();
        /// <summary>
        /// Held only in memory, so it is lost when the process ends, while the HadFirstRun reset
        /// that goes with it is saved.
        /// </summary>
        private static bool HasRequestedWalkthroughDeferral;
        /// <summary>
        /// Triggers that GetToastContent maps to toasts; OnObjectExplorerContextChange raises both
        /// server-connect kinds, and a sent reply raises UserSubmittedFeedback.
        /// </summary>
        public enum TriggerEventType
        {
            Startup,
            ServerConnect,
            ServerConnectFirstTime,
            DbConnectSettingsOpen,
            CommitSuccess,
            UserSubmittedFeedback
        }

        /// <summary>
        /// Main toast logic function, determines which toast is needed
        /// for the given trigger event
        /// </summary>
        /// <returns>Content of the toast to display, or null if no toast to be displayed</returns>
        public static ToastContentBuilder GetToastContent(TriggerEventType triggerEvent)
        {
            // Each flag is read once, so every switch arm sees the same snapshot and settings- or
            // clock-based properties are not re-evaluated per arm.
            var isFirstOpen = !HasBeenShownInitialWelcome;
            var hasAnyDbConnected = HasConnectedAnyDatabase;
            var hasCompletedWalkthrough = HasFinishedWalkthrough;
            var hasRequestedWalkthroughDeferral = HasRequestedWalkthroughDeferral;
            var isReminderDue = IsTimeForAReminder;
            var isReviewTime = IsTimeForAReview;

            // Arms are tested top down and the first match wins. Example: Startup with HadFirstRun
            // false, no database URLs, walkthrough unfinished and no deferral returns Welcome; the
            // same trigger with any saved URL falls to null.
            return triggerEvent switch
            {
                TriggerEventType.Startup when isFirstOpen && !hasAnyDbConnected && !hasCompletedWalkthrough && !hasRequestedWalkthroughDeferral =>
                    WalkthroughToasts.Welcome(),
                TriggerEventType.ServerConnectFirstTime when !hasAnyDbConnected && !hasCompletedWalkthrough && !hasRequestedWalkthroughDeferral =>
                    WalkthroughToasts.PickDatabase(),
                TriggerEventType.DbConnectSettingsOpen when !hasAnyDbConnected && !hasCompletedWalkthrough =>
                    WalkthroughToasts.ConnectToVcs(),
                TriggerEventType.CommitSuccess when !hasCompletedWalkthrough =>
                    WalkthroughToasts.CommitSuccess(),
                TriggerEventType.ServerConnect when !isFirstOpen && hasAnyDbConnected && hasCompletedWalkthrough && isReminderDue =>
                    ReminderToasts.GlobalCommitReminder(),
                TriggerEventType.CommitSuccess when hasCompletedWalkthrough && isReviewTime =>
                    GeneralToasts.NpsSurvey(),
                TriggerEventType.UserSubmittedFeedback =>
                    GeneralToasts.ThankYouForSendingMessage(),

                _ => null//default no toast
            };
        }

        /// <summary>
        /// Runs when the user clicks a toast or one of its buttons; the action and values come from
        /// arguments that ButtonHelper and GetToastBase put on the toast.
        /// </summary>
        public static async void OnToastActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            try
            {
                var args = ToastArguments.Parse(toastArgs.Argument);
                // Without an action key the toast body itself was clicked, so it is treated as
                // ToastClick.
                ButtonHelper.Action_Type action = args.Contains(ButtonHelper.ACTION_KEY) ? args.GetEnum<ButtonHelper.Action_Type>(ButtonHelper.ACTION_KEY) : ButtonHelper.Action_Type.ToastClick;
                // The toast name comes from the argument GetToastBase adds, and is null when the
                // toast has none.
                var name = args.Where(x => x.Key == TOAST_NAME_ARGS_KEY).Select(x => x.Value).FirstOrDefault();
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastAction, new ToastProperties(name, action));//all we have to go off of is buttons in our toasts, so they need to be always set.

                // User input is keyed by the id of each text box or selection box on the toast.
                var inlineText = toastArgs.UserInput;//input from selection boxes and text boxes
                if (action == ButtonHelper.Action_Type.Send)
                {
                    // Only the input with id "reply" is read, so an inline Send button needs a
                    // text box with that id for its message to arrive.
                    if (inlineText.TryGetValue("reply", out var message))
                    {
                        string prompt = args.Contains("prompt") ? args["prompt"] : "";
                        var feedbackModel = new ContactFormModel(prompt, "", Purpose.Review, "Walkthrough")
                        {
                            Message = message.ToString(),
                            Action = FormAction.Send,
                        };
                        // The thank-you toast follows once sending finishes; ContinueWith runs
                        // whether the send task succeeded or faulted.
                        var task = feedbackModel.Send(true).ContinueWith(_ => Notify.ShowIfAvailable(TriggerEventType.UserSubmittedFeedback));
                        task.FireAndForget();
                        return;
                    }

                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, "Toast send no reply found");
                    return;
                }

                if (action == ButtonHelper.Action_Type.Feedback)
                {
                    // FeedbackButton stores its own label under "content", so the message sent is
                    // the text of the clicked button.
                    var message = args.Contains("content") ? args["content"].ToString() : null;
                    if (message != null)
                    {
                        // The sentiment is parsed from the member name FeedbackButton wrote, and
                        // is None when the button carried none.
                        var sentiment = args.Contains(ButtonHelper.SENTIMENT_KEY) ? args.GetEnum<ButtonHelper.Sentiment_Type>(ButtonHelper.SENTIMENT_KEY) : ButtonHelper.Sentiment_Type.None;
                        string prompt = args.Contains("prompt") ? args["prompt"] : "";
                        var feedbackModel = new ContactFormModel(prompt, "", Purpose.Review, "Feedbck")
                        {
                            Message = message,
                            Action = FormAction.Send,
                        };
                        var task = feedbackModel.Send(true).ContinueWith(_ => 
                        { 
                            // The rating passed is the sentiment's numeric value, 1 to 5, or 0 for
                            // None.
                            ContactForm.PostRating(prompt, (int)sentiment).ShowDialogWithinSsms(); 
                        });
                        task.FireAndForget();
                        return;
                    }

                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, "Toast send no reply found");
                    return;
                }

                if (action == ButtonHelper.Action_Type.DelayWalkthrough)
                {
                    // The in-memory flag blocks Welcome and PickDatabase for the rest of this
                    // process; saving HadFirstRun as false makes a later startup count as a first
                    // open again.
                    HasRequestedWalkthroughDeferral = true;
                    Settings.CurrentSettings.HadFirstRun = false;
                    Settings.Save();
                    return;
                }

                if (action == ButtonHelper.Action_Type.OpenConnSettings)
                {
                    // The selection box with id "CSO_Database" holds the chosen database's URN as
                    // a string.
                    if (inlineText.TryGetValue("CSO_Database", out var id))
                    {
                        var urn = new Urn(id.ToString());
                        var dbCtx = DatabaseContext.Load(urn);

                        // When the dialog returns false, no commit is offered.
                        if (!await VersionControlSystem.ShowSettingsDialogOnUIThreadAsync(dbCtx).ConfigureAwait(false))
                        {
                            return;
                        }

                        // After ConfigureAwait(false) this may run off the UI thread; wg switches
                        // to the main thread itself before loading objects and committing.
                        await wg(dbCtx);
                    }
                    else
                    {
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, "Toast CSO no database found");
                    }
                    return;
                }

                // Only a body click on the thank-you toast opens a mail link; other body clicks
                // only produce the telemetry entry above.
                if (action == ButtonHelper.Action_Type.ToastClick && name == nameof(GeneralToasts.ThankYouForSendingMessage))
                {
                    Common.OpenUrl("mailto:support@product.example");
                }
            }
            catch (Exception ex)
            {
                // Because the method is async void, an exception could not reach the caller, so
                // every exception is logged here instead.
                ExceptionHandler.LogSilently(ex);
            }
        }
        /// <summary>
        /// Stores the new server connection for the walkthrough toasts, then raises the matching
        /// server-connect trigger.
        /// </summary>
        public static void OnObjectExplorerContextChange(SqlConnectionInfoWithConnection info)
        {
            WalkthroughToasts._latestConnection = info.ServerConnection;
            var showed = false;
            // Only the first connection in this process tries the first-time trigger; the flag is
            // set even when no toast resulted, so later connections use ServerConnect only.
            if (!_hadFirstServerConnect)
            {
                showed = Notify.ShowIfAvailable(TriggerEventType.ServerConnectFirstTime);
                _hadFirstServerConnect = true;
            }
            // When the first-time trigger produced no toast, the ordinary ServerConnect trigger
            // gets its chance.
            if (!showed)
            { //if first, let first win
                Notify.ShowIfAvailable(TriggerEventType.ServerConnect);
            }
        }
        static bool _hadFirstServerConnect = false;
        public const string TOAST_NAME_ARGS_KEY = "toast_name";

        /// <summary>
        /// Asks whether to commit the newly configured database. On yes, it loads the database's
        /// objects on the main thread and commits them all through the database's version control
        /// system. A decline, an empty object list or a null VCS ends it without a commit.
        /// </summary>
        internal static async System.Threading.Tasks.Task wg(DatabaseContext dbCtx)
        { //static because different context in callsites
            var success = MessageBox.Show(Common.SsmsWindowHandle, $"Successfully configured version control for [{dbCtx.BaseComponentName}\\{dbCtx.DatabaseName}]\n{"Commit entire database now?"}",
                "WelraVex", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
            // Both answers are logged, so accepted and declined offers can be counted separately.
            Telemetry.Telemetry.Log(success ? Telemetry.Telemetry.Type.CommitNowAccepted : Telemetry.Telemetry.Type.CommitNowDeclined, (IProperties)null);

            if (success)
            { //show commit dialog
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                ThreadHelper.ThrowIfNotOnUIThread("OnToastActivated");

                var objs = await DBObject.LoadAsync(Framework.ObjectContextMenuGroup.Database, dbCtx.ConnectionString, dbCtx);

                // An empty object list stops here with a message, so no commit is attempted on
                // nothing.
                if (objs.Count == 0)
                {
                    Common.ShowInfoMessageBox("No schema objects found in selected database");
                    return;
                }

                var vcs = VersionControlSystem.Load(dbCtx);
                if (vcs != null)
                {
                    await vcs.CommitAsync(objs, VersionControlSystem.CommitContext_Type.Database);
                }
            }
        }
    }

    /// <summary>
    /// Builds commit reminder toasts. Trial-extension offers replace the reminder when a trial is
    /// near or past its end.
    /// </summary>
    static class ReminderToasts
    {
        const string HEADER_ID = "vsql_reminder";
        public static bool IsTimeForAReminder()
        {
            // A lifted nullable comparison is false when either side is null: with no recorded
            // commit a reminder is never due, and with no recorded reminder only the commit age
            // matters. Example, Weekly: last commit 8 days ago and last reminder 10 days ago is
            // due; a reminder 2 days ago is not.
            return SinceLastCommit > Threshold && (SinceLastReminder > Threshold || SinceLastReminder == null);
        }
        static TimeSpan? SinceLastReminder
        {
            get
            {
                var lastReminder = Settings.CurrentSettings.LastCommitReminder.HasValue ? (TimeSpan?)DateTimeOffset.Now.Subtract(Settings.CurrentSettings.LastCommitReminder.Value) : null;
                return lastReminder;
            }
        }
        static TimeSpan? SinceLastCommit
        {
            get
            {
                var lastCommit = Settings.CurrentSettings.LastCommit.HasValue ? (TimeSpan?)DateTimeOffset.Now.Subtract(Settings.CurrentSettings.LastCommit.Value) : null;
                return lastCommit;
            }
        }

        static TimeSpan Threshold
        {
            get
            {
                // Never and any unlisted value give TimeSpan.MaxValue, which no elapsed span
                // exceeds, so no reminder is ever due.
                return Settings.CurrentSettings.CommitReminderFrequency switch
                {
                    Settings.ReminderFrequency_Type.Never => TimeSpan.MaxValue,
                    Settings.ReminderFrequency_Type.Daily => TimeSpan.FromDays(1),
                    Settings.ReminderFrequency_Type.Weekly => TimeSpan.FromDays(7),
                    Settings.ReminderFrequency_Type.Monthly => TimeSpan.FromDays(30),
                    Settings.ReminderFrequency_Type.Automatically => GetAutoThreshold(),
                    _ => TimeSpan.MaxValue
                }; ;
            }
        }
        /// <summary>
        /// The Automatically setting uses a fixed four-day interval.
        /// </summary>
        static TimeSpan GetAutoThreshold()
        {
            return TimeSpan.FromDays(4);
        }
        /// <summary>
        /// Header arguments are prefixed with the class name, for example
        /// "ReminderToasts.InTrialExtended".
        /// </summary>
        static ToastArguments GetHeaderArgs(string name) => new ToastArguments().Add("name", $"{nameof(ReminderToasts)}.{name}");
        /// <summary>
        /// Every toast gets the Reminder scenario and a toast_name argument, which OnToastActivated
        /// reads for its telemetry.
        /// </summary>
        static ToastContentBuilder GetToastBase(string name) => new ToastContentBuilder().SetToastScenario(ToastScenario.Reminder).AddArgument(Toasts.Logic.TOAST_NAME_ARGS_KEY, name);
        public static ToastContentBuilder GlobalCommitReminder()
        {
            ToastContentBuilder InTrialExtended() => GetToastBase(nameof(InTrialExtended))
                    .AddHeader(HEADER_ID, "Need more time with WelraVex? ⏳", GetHeaderArgs(nameof(InTrialExtended)))
                    .AddText(text: "Looks like your trial is about to expire 😱")
                    .AddText(text: "Click \"yes\" below for a free extension! 😀")
                    .AddButton(ButtonHelper.BrowserButton("Yes please!", nameof(InTrialExtended), new Uri("https://www.product.example/trial/")))
                    .AddButton(ButtonHelper.DismissButton("No thanks..."));
            ToastContentBuilder PostTrialExtended() => GetToastBase(nameof(PostTrialExtended))
                    .AddHeader(HEADER_ID, "Need more time with WelraVex? ⏳", GetHeaderArgs(nameof(PostTrialExtended)))
                    .AddText(text: "Looks like your trial has run out 😢")
                    .AddText(text: "Click \"yes\" below for a free extension! 😀")
                    .AddButton(ButtonHelper.BrowserButton("Yes please!", nameof(PostTrialExtended), new Uri("https://www.product.example/trial/")))
                    .AddButton(ButtonHelper.DismissButton("No thanks..."));
            // The finally block records a reminder on every return, including the trial-extension
            // toasts.
            try
            {
                if (LicenseModel.Instance.IsActiveTrial)
                {
                    if (LicenseModel.Instance.TrialInfo?.Type == TrialType.Auto)
                    {
                        // Example with a Weekly threshold: a trial ending in 3 days gets the
                        // in-trial offer, while one ending in 10 days falls through to the commit
                        // reminder.
                        if (LicenseModel.Instance.TrialInfo.EndDate - System.DateTime.Now < Threshold)
                        {
                            return InTrialExtended();
                        }
                    }
                }
                if (LicenseModel.Instance.IsExpiredTrial && !LicenseModel.Instance.IsActivelyUsingFree)
                {
                    if (LicenseModel.Instance.TrialInfo?.Type == TrialType.Auto)
                    {
                        // SinceLastReminder is still the previous value here, because
                        // RecordReminder runs only in finally. Example: a trial that ended 5 days
                        // ago, with the last reminder 8 days ago, shows the offer since 5 < 8;
                        // otherwise a 1-in-4 random draw can still show it.
                        if (!SinceLastReminder.HasValue || (System.DateTime.Now - LicenseModel.Instance.TrialInfo.EndDate).Days < SinceLastReminder.Value.Days || new Random().Next(4) == 0)
                        {
                            return PostTrialExtended();
                        }
                    }
                }
                // The selection box id is reused by the snooze button below, which takes its delay
                // from the chosen item; the default is 15 minutes.
                var toast = GetToastBase(nameof(GlobalCommitReminder))
                        .AddAttributionText("A friendly reminder from WelraVex (disable in settings)")
                        .AddToastInput(new ToastSelectionBox("snoozeTime")
                        {
                            DefaultSelectionBoxItemId = "15",
                            Items =
                            {
                                    new ToastSelectionBoxItem("5", "5 minutes"),
                                    new ToastSelectionBoxItem("15", "15 minutes"),
                                    new ToastSelectionBoxItem("30", "30 minutes"),
                                    new ToastSelectionBoxItem("60", "1 hour")
                            }
                        });
                var newToast = toast.AddButton(new ToastButtonSnooze()
                {
                    SelectionBoxId = "snoozeTime"
                })
                        .AddButton(ButtonHelper.DismissButton())
                        .AddHeader(HEADER_ID, "Have you saved your work lately?", GetHeaderArgs(nameof(GlobalCommitReminder)));

                var finalToast = newToast.AddText("Take a moment to tuck your database changes safely away in version control.")
                        .AddText("In the object explorer panel, right-click on a database and click \"Commit Entire Database\"");
                return finalToast.AddReminderImage();
            }
            finally
            {
                Settings.RecordReminder();
            }
        }
        /// <summary>
        /// Picks one of two images with equal odds and tags the toast with the matching experiment
        /// name.
        /// </summary>
        static ToastContentBuilder AddReminderImage(this ToastContentBuilder toast)
        {
            if (new Random().Next(2) == 0)
            {
                return toast.RecordExperiment("REM_Control")
                    .AddInlineImage(new Uri(Notify.CreateTempImageFrom(Resources.commit_entire)));
            }
            else
            {
                return toast.RecordExperiment("REM_Annotated")
                    .AddInlineImage(new Uri(Notify.CreateTempImageFrom(Resources.commit_entire_annotated)));
            }
        }

        /// <summary>
        /// Logs the start of the experiment and adds its name as a toast argument, so the variant
        /// travels with any activation.
        /// </summary>
        static ToastContentBuilder RecordExperiment(this ToastContentBuilder tcb, string name)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentStart, name);
            return tcb.AddArgument("Experiment", name);
        }
    }

    /// <summary>
    /// Builds toast buttons whose ACTION_KEY argument tells OnToastActivated which branch to run.
    /// </summary>
    static class ButtonHelper
    {
        public const string ACTION_KEY = "vsql-action";
        public const string SENTIMENT_KEY = "vsql-sentiment";
        public enum Action_Type
        {
            None,
            ToastClick,
            Send,
            Feedback,
            OpenConnSettings,
            DelayWalkthrough
        }

        /// <summary>
        /// The numbered members 1 to 5 are the ratings passed to PostRating; None, declared first
        /// without a value, is 0.
        /// </summary>
        public enum Sentiment_Type
        {
            None,
            Neutral = 3,
            Positive = 4,
            Negative = 2,
            VeryPositive = 5,
            VeryNegative = 1
        }
        //clear opts for a 1 button toastContent
        public static ToastButtonDismiss DismissButton(string content = null)
        {
            // With null content, the library's default dismiss button is used.
            return content != null ? new ToastButtonDismiss(content) : new ToastButtonDismiss();
        }
        public static ToastButton DelayWalkthroughButton()
        {
            // Carries only the DelayWalkthrough action, which defers the walkthrough when clicked.
            return new ToastButton().AddArgument(ButtonHelper.ACTION_KEY, Action_Type.DelayWalkthrough).SetDelayButtonText();
        }
        static ToastButton SetDelayButtonText(this ToastButton button)
        {
            // The label is also stored under "prompt", so the button's text travels with its
            // arguments.
            string text = "I'm busy right now";
            button.SetContent(text);
            button.AddArgument("prompt", text);
            return button;
        }
        public static ToastButton BrowserButton(string content, string actionName, Uri uri) => new ToastButton()
                    .SetProtocolActivation(uri.AppendGaTracking("Toast", actionName))
                    .SetContent(content);
        public static ToastButton SendButton(string content = "Send", string prompt = null, bool inline = false, string inputControlId = null)
        {
            var button = new ToastButton()
                    .AddArgument(ButtonHelper.ACTION_KEY, Action_Type.Send)
                    .SetContent(content);
            if (inline)
            {
                // An inline button must name its text box, otherwise this throws
                // ArgumentNullException; the Send handler reads input only from id "reply".
                button = button.SetTextBoxId(inputControlId ?? throw new ArgumentNullException(nameof(inputControlId)));
            }
            if (prompt != null)
            {
                button = button.AddArgument("prompt", prompt);
            }
            return button;
        }
        public static ToastButton FeedbackButton(string content, string prompt = null, Sentiment_Type? sentiment = null)
        {
            var button = new ToastButton()
                    .AddArgument(ButtonHelper.ACTION_KEY, Action_Type.Feedback)
                    .SetContent(content);

            // The label doubles as the feedback message the Feedback handler sends.
            button.AddArgument("content", content);
            if (prompt != null)
            {
                button = button.AddArgument("prompt", prompt);
            }
            if (sentiment.HasValue)
            {
                // ToString on a nullable holding a value gives the enum member's name, which the
                // Feedback handler parses back with GetEnum.
                button = button.AddArgument(ButtonHelper.SENTIMENT_KEY, sentiment.ToString());
            }
            return button;
        }
        public static ToastButton ConnectButton(string content = "Connect", string prompt = null, bool inline = false, string inputControlId = null)
        {
            // When clicked, the handler reads the chosen database from input id "CSO_Database" and
            // opens its settings dialog.
            var button = new ToastButton()
                    .AddArgument(ButtonHelper.ACTION_KEY, Action_Type.OpenConnSettings)
                    .SetContent(content);
            if (inline)
            {
                button = button.SetTextBoxId(inputControlId ?? throw new ArgumentNullException(nameof(inputControlId)));
            }
            if (prompt != null)
            {
                button = button.AddArgument("prompt", prompt);
            }
            return button;
        }
    }
}
