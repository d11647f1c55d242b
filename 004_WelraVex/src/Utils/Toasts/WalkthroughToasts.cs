/*
 * Builds the Windows toast notifications that walk a new user through setup, one toast per step:
 * Welcome, PickDatabase, ConnectToVcs and CommitSuccess each return a ToastContentBuilder. Every
 * toast starts from a shared base with the reminder scenario and a toast_name argument, uses a
 * common header id, and shows a five-step checklist whose marker points at the current step.
 * Welcome and PickDatabase choose a random variant, and RecordExperiment logs an ExperimentStart
 * telemetry event and tags the toast with an Experiment argument when the toast is built.
 * PickDatabase's dropdown variant reads the shared static _latestConnection to list databases
 * through SMO, and it can make PickDatabase return null.
 */
using System;
using System.Collections.Generic;
using WelraVex.Extensions;
using WelraVex.Telemetry;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.SqlServer.Management.Common;

namespace WelraVex.Utils.Toasts
{
    /// <summary>
    /// Builds the toast notifications of the getting-started walkthrough
    /// </summary>
    internal static class WalkthroughToasts
    {
        /// <summary>
        /// Target of the More Info and Help buttons built in this class.
        /// </summary>
        static readonly Uri GETTING_STARTED_URL = new Uri("https://www.welravex.example/sql-server-database/");
        /// <summary>
        /// Every toast here uses this header id, so Windows groups them under one header;
        /// GetHeaderArgs gives each header its own activation arguments.
        /// </summary>
        const string HEADER_ID = "vsql_walkthrough";
        /// <summary>
        /// AddDatabaseSelectionInterface opens an SMO Server on this connection. While it is null,
        /// the dropdown variant of PickDatabase cannot be built and yields null.
        /// </summary>
        public static ServerConnection _latestConnection;
        /// <summary>
        /// Header activation arguments, prefixed with the class name; for example "Welcome" becomes
        /// name=WalkthroughToasts.Welcome.
        /// </summary>
        static ToastArguments GetHeaderArgs(string name) => new ToastArguments()
            .Add("name", "WalkthroughToasts." + name);
        /// <summary>
        /// The Reminder scenario keeps the toast on screen until the user acts on it. The
        /// toast_name argument is returned with the toast's activation arguments.
        /// </summary>
        static ToastContentBuilder GetToastBase(string name) => new ToastContentBuilder()
            .SetToastScenario(ToastScenario.Reminder)
            .AddArgument("toast_name", name);
        public static ToastContentBuilder Welcome()
        {
            // Next(3) yields 0, 1 or 2 with equal odds, so each variant appears about a third of
            // the time. The three variants differ only in the experiment name and the first text
            // line.
            var choice = new Random().Next(3);
            ToastContentBuilder toast;
            switch (choice)
            {
                case 0: // COntrol version
                    // Checklist(3) marks steps 1 and 2 as done and points at step 3, connecting to
                    // an instance.
                    toast = GetToastBase("Welcome")
                        .RecordExperiment("CON_Control")
                        .AddButton(ButtonHelper.BrowserButton("More Info", "Welcome", GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs("Welcome"))
                        .AddText("To get started, connect to a SQL Server instance.", hintMaxLines: 1)
                        .AddText("You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
                    break;
                case 1: // Emphasize 'favorite'
                    toast = GetToastBase("Welcome")
                        .RecordExperiment("CON_Favorite")
                        .AddButton(ButtonHelper.BrowserButton("More Info", "Welcome", GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs("Welcome"))
                        .AddText("First, pick your favorite SQL Server instance.", hintMaxLines: 1)
                        .AddText("You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
                    break;
                default: // call to action version
                    toast = GetToastBase("Welcome")
                        .RecordExperiment("CON_ToSave")
                        .AddButton(ButtonHelper.BrowserButton("More Info", "Welcome", GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs("Welcome"))
                        .AddText("Which SQL Server instance should I use?", hintMaxLines: 1)
                        .AddText("You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
                    break;
            }

            return toast;
        }
        public static ToastContentBuilder PickDatabase()
        {
            // Next(4) yields 0 to 3, and both 2 and 3 fall to the default case. The dropdown
            // variant therefore gets about half of all PickDatabase toasts, and each image variant
            // gets about a quarter.
            var choice = new Random().Next(4);
            ToastContentBuilder toast;
            switch (choice)
            {
                case 0: // THe control version
                    // Notify.CreateTempImageFrom turns an embedded resource image into a path,
                    // which is wrapped in a Uri for AddInlineImage. Checklist(4) points at step 4.
                    toast = GetToastBase("PickDatabase")
                        .RecordExperiment("CSO_Control")
                        .AddButton(ButtonHelper.DelayWalkthroughButton())
                        .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
                        .AddText("Pick a database to connect to version control")
                        .AddText("In the object explorer panel, right-click on a database and choose \"Connect to Version Control\"")
                        .AddInlineImage(new Uri(Notify.CreateTempImageFrom(Properties.Resources.tour1)))
                        .AddVisualChild(Checklist(4));
                    break;
                case 1: // Showing an annotated version of the control image
                    toast = GetToastBase("PickDatabase")
                        .RecordExperiment("CSO_Annotated")
                        .AddButton(ButtonHelper.DelayWalkthroughButton())
                        .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
                        .AddText("Pick a database to connect to version control")
                        .AddText("In the object explorer panel, right-click on a database and choose \"Connect to Version Control\"")
                        .AddInlineImage(new Uri(Notify.CreateTempImageFrom(Properties.Resources.tour1_annotated)))
                        .AddVisualChild(Checklist(4));
                    break;
                default:
                    // The experiment is logged before the dropdown is attempted. If
                    // AddDatabaseSelectionInterface returns null, the null-conditional skips the
                    // delay button, and this variant, and with it PickDatabase, returns null, so
                    // callers must handle a null builder. This variant has no checklist.
                    toast = GetToastBase("PickDatabase")
                        .RecordExperiment("CSO_DDL")
                        .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
                        .AddText("Now, connect a database to version control.")
                        .AddDatabaseSelectionInterface()?.AddButton(ButtonHelper.DelayWalkthroughButton());
                    break;
            }

            return toast;
        }
        /// <summary>
        /// Adds a Connect button and a database combo box, or warns and returns null when there is
        /// no connection or no eligible database. Each option is a (Urn string, database name)
        /// pair: the Urn is the item id returned with the user's selection, and the name is the
        /// visible text.
        /// </summary>
        static ToastContentBuilder AddDatabaseSelectionInterface(this ToastContentBuilder toast)
        {
            var inputOptions = new List<(string, string)>();

            if (_latestConnection == null)
            {
                ExceptionHandler.Warn(new Exception("No connection"), "wthru-cso-noserverconn");
                return null;
            }

            inputOptions.Clear();
            // Each call opens a new SMO Server on the shared connection. Only user databases in
            // the Existing state qualify.
            foreach (Microsoft.SqlServer.Management.Smo.Database db in new Microsoft.SqlServer.Management.Smo.Server(_latestConnection).Databases)
            {
                if (!db.IsSystemObject && db.State == Microsoft.SqlServer.Management.Smo.SqlSmoState.Existing)
                {
                    // The limit is checked before an item is added, so at most five options are
                    // collected. With five already listed, the next existing user database
                    // triggers the warning and ends the loop.
                    if (inputOptions.Count > 4)
                    {
                        ExceptionHandler.Warn(new Exception("Max DDL items reached"), "wthru-cso-maxddl");
                        break;
                    }
                    // A database is offered only when ConnectionInfo.Load returns null for it;
                    // databases with connection info are skipped.
                    var connInfo = VCS.ConnectionInfo.Load(Database.DatabaseContext.Load(db.Urn, _latestConnection.ConnectionString));
                    if (connInfo == null)
                    {
                        inputOptions.Add((db.Urn.ToString(), db.Name));
                    }
                }
            }

            // Reached when no database qualified. The warning and null return make the
            // PickDatabase dropdown variant return null.
            if (inputOptions.Count == 0)
            {
                ExceptionHandler.Warn(new Exception("No databases"), "wthru-cso-nodb");
                return null;
            }
            // inputOptions[0] exists here because the empty case returned above. Its Urn becomes
            // the preselected combo box item.
            toast
                .AddButton(ButtonHelper.ConnectButton("Connect"))
                .AddComboBox("CSO_Database", "Select a database:", inputOptions[0].Item1, inputOptions.ToArray());
            return toast;
        }
        /// <summary>
        /// The step 5 toast. Unlike Welcome and PickDatabase, it records no experiment, and it
        /// offers Help and Dismiss buttons. Its header activation arguments reuse the PickDatabase
        /// name.
        /// </summary>
        public static ToastContentBuilder ConnectToVcs() => GetToastBase("ConnectToVcs")
            .AddButton(ButtonHelper.BrowserButton("Help", "ConnectToVcs", GETTING_STARTED_URL))
            .AddButton(ButtonHelper.DismissButton())
            .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
            .AddText("Time to get connected!")
            .AddText("Enter the URL to your version control repository, pick the matching repository type, then click \"OK\"")
            .AddVisualChild(Checklist(5));
        public static ToastContentBuilder CommitSuccess()
        {
            // Draws one prompt from 19 equally likely strings: one fixed question, plus every
            // opener + verb phrase + ending combination (3 × 2 × 3 = 18).
            string GetReplyPrompt()
            {
                var rng = new Random();

                var options = new List<string>
                {
                    "What do you think of WelraVex so far?",
                };

                var General = new[]
                {
                    "While you're here, ",
                    "If you have a second, ",
                    "To help improve the software, "
                };
                var Subject = new[]
                {
                    "could you tell me ",
                    "could you write a few words about "
                };
                var Content = new[]
                {
                    "what motivated you try WelraVex?",
                    "what you hope to get out of WelraVex?",
                    "what you want WelraVex to do for you?"
                };
                foreach (var general in General)
                    foreach (var subject in Subject)
                        foreach (var content in Content)
                            options.Add(general + subject + content);

                return options[rng.Next(options.Count)];
            }

            // The prompt is drawn once and is used both as the reply box title and for the Send
            // button, so both show the same question.
            var replyPrompt = GetReplyPrompt();
            // Checklist(6) is above every step number, so all five steps show a check mark.
            return GetToastBase("CommitSuccess")
                .AddHeader(HEADER_ID, "You did it! Congratulations! 🎉", GetHeaderArgs("PickDatabase"))
                .AddText("You successfully saved your database schema")
                .AddText("To keep your repository growing, be sure to save any new changes by right-clicking objects in the Object Explorer and selecting \"Commit\"")
                .AddInputTextBox("reply", "Type a reply", replyPrompt)
                .AddButton(ButtonHelper.SendButton("Send", replyPrompt))
                .AddVisualChild(Checklist(6));
        }
        /// <summary>
        /// Builds the "Steps to success" block: a subheader and five fixed step lines, each
        /// prefixed by EmojiForStep for currentStep. Callers pass 3 to 6; for example, 4 gives ✓ ✓
        /// ✓ ▶ ☐.
        /// </summary>
        static AdaptiveGroup Checklist(int currentStep)
        {
            return new AdaptiveGroup
            {
                Children =
                {
                    new AdaptiveSubgroup
                    {
                        Children =
                        {
                            new AdaptiveText
                            {
                                Text = "Steps to success:", HintStyle = AdaptiveTextStyle.Subheader, HintAlign = AdaptiveTextAlign.Left
                            },
                            new AdaptiveText
                            {
                                Text = EmojiForStep(1, currentStep) + " Download and install WelraVex", HintStyle = AdaptiveTextStyle.Body, HintAlign = AdaptiveTextAlign.Left
                            },
                            new AdaptiveText
                            {
                                Text = EmojiForStep(2, currentStep) + " Run SQL Server Management Studio", HintStyle = AdaptiveTextStyle.Body, HintAlign = AdaptiveTextAlign.Left
                            },
                            new AdaptiveText
                            {
                                Text = EmojiForStep(3, currentStep) + " Connect to a SQL Server instance", HintStyle = AdaptiveTextStyle.Body, HintAlign = AdaptiveTextAlign.Left
                            },
                            new AdaptiveText
                            {
                                Text = EmojiForStep(4, currentStep) + " Connect a database to version control", HintStyle = AdaptiveTextStyle.Body, HintAlign = AdaptiveTextAlign.Left
                            },
                            new AdaptiveText
                            {
                                Text = EmojiForStep(5, currentStep) + " Save the database schema to version control", HintStyle = AdaptiveTextStyle.Body, HintAlign = AdaptiveTextAlign.Left
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// A step equal to currentStep gets the play marker, a lower step a check, and a higher
        /// step an empty box.
        /// </summary>
        static string EmojiForStep(int step, int currentStep) => step == currentStep ? "▶" : step < currentStep ? "✓" : "☐";

        /// <summary>
        /// Logs ExperimentStart when the toast is built, not when it is shown. It also adds the
        /// variant name as the Experiment activation argument.
        /// </summary>
        static ToastContentBuilder RecordExperiment(this ToastContentBuilder tcb, string name)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentStart, name);
            return tcb.AddArgument("Experiment", name);
        }
    }
}
