/*
 * Builds the Windows toast notifications for a step-by-step getting-started walkthrough: welcome,
 * picking a database, connecting it to version control, and congratulations after the first
 * commit. Every toast starts from GetToastBase and passes the same header id. Most toasts end with
 * a checklist whose marks show the current step. The database step tries to build a combo box from
 * the server in _latestConnection, and it falls back to a static instruction toast with an
 * annotated image when that fails. Some texts are picked at random, and the welcome toast records
 * which of its three variants was built.
 */
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using WelraVex.Database;
using WelraVex.VCS;
using static WelraVex.Utils.Toasts.ButtonHelper;

namespace WelraVex.Utils.Toasts
{
    static class WalkthroughToasts
    {
        /// <summary>
        /// Every walkthrough toast passes this same header id, so the toasts sit under one header
        /// in the notification center.
        /// </summary>
        const string HEADER_ID = "vsql_walkthrough";

        /// <summary>
        /// Server connection used to list databases for the picker. While it is null, PickDatabase
        /// can only produce the fallback toast.
        /// </summary>
        public static Microsoft.SqlServer.Management.Common.ServerConnection _latestConnection;

        static readonly Uri GETTING_STARTED_URL = new Uri("https://www.welravex.com/sql-server-database/");

        /// <summary>
        /// Header arguments carry the toast name prefixed with the class name; for example,
        /// "Welcome" becomes "WalkthroughToasts.Welcome".
        /// </summary>
        private static ToastArguments GetHeaderArgs(string name) => new ToastArguments().Add("name", "WalkthroughToasts." + name);
        /// <summary>
        /// Every walkthrough toast uses the Alarm scenario, and the toast_name argument tags its
        /// activations with the step name.
        /// </summary>
        private static ToastContentBuilder GetToastBase(string name) => new ToastContentBuilder()
            .SetToastScenario(ToastScenario.Alarm)
            .AddArgument("toast_name", name);

        public static ToastContentBuilder Welcome()
        {
            // Next(3) returns 0, 1 or 2, so each of the three variants below is chosen with
            // roughly equal chance. The variants differ only in the first text line and the
            // experiment name recorded.
            var n = new Random().Next(3);
            switch (n)
            {
                // RecordExperiment logs to telemetry when the builder is created, not when the
                // toast is shown or clicked.
                case 0: return GetToastBase("Welcome")
                        .RecordExperiment("CON_Control")   // control
                        .AddButton(BrowserButton("More Info", "Welcome", GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs("Welcome"))
                        .AddText("To get started, connect to a SQL Server instance.", hintMaxLines: 1)
                        .AddText("You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
                case 1: return GetToastBase("Welcome")
                        .RecordExperiment("CON_Favorite")
                        .AddButton(BrowserButton("More Info", "Welcome", GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs("Welcome"))
                        .AddText("First, pick your favorite SQL Server instance.", hintMaxLines: 1)
                        .AddText("You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
                default: return GetToastBase("Welcome")
                        .RecordExperiment("CON_ToSave") // simplest version, "Which SQL Server instance should I use?"
                        .AddButton(BrowserButton("More Info", "Welcome", GETTING_STARTED_URL))
                        .AddHeader(HEADER_ID, "Welcome to WelraVex!", GetHeaderArgs("Welcome"))
                        .AddText("Which SQL Server instance should I use?", hintMaxLines: 1)
                        .AddText("You'll have your database schemas tucked safely away in version control before you know it 😎")
                        .AddVisualChild(Checklist(3));
            }
        }

        /// <summary>
        /// The null-coalescing operator falls back to the static instruction toast whenever the
        /// interactive picker cannot be built.
        /// </summary>
        public static ToastContentBuilder PickDatabase() =>
            GetDatabasePickerToast() ?? GetDatabasePickFallbackToast();

        /// <summary>
        /// AddDatabaseSelectionInterface returns null when it has nothing to offer. The ?. then
        /// skips adding the delay button, so the whole chain yields null.
        /// </summary>
        private static ToastContentBuilder GetDatabasePickerToast() => GetToastBase("PickDatabase")
            .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
            .AddText("Now, connect a database to version control.")
            .AddDatabaseSelectionInterface()
            ?.AddButton(DelayWalkthroughButton());

        private static ToastContentBuilder GetDatabasePickFallbackToast() => GetToastBase("PickDatabase")
            .AddButton(DelayWalkthroughButton())
            .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
            .AddText("Pick a database to connect to version control")
            .AddText("In the object explorer panel, right-click on a database and choose \"Connect to Version Control\"")
            .AddInlineImage(new Uri(Notify.CreateTempImageFrom(Properties.Resources.tour1_annotated)))
            .AddVisualChild(Checklist(4));

        /// <summary>
        /// Returns the same builder with a Connect button and a database combo box added. It
        /// returns null when there is no connection or no candidate database, and PickDatabase
        /// relies on that null to choose the fallback.
        /// </summary>
        private static ToastContentBuilder AddDatabaseSelectionInterface(this ToastContentBuilder toast)
        {
            // Put the available databases in a combobox for the user
            // 1. Get the current server connection and list all the user databases on the server
            var ddl_databases = new List<(string Urn, string Name)>();
            if (_latestConnection == null)
            {
                ExceptionHandler.Warn(new Exception("No connection"), "wthru-cso-noserverconn");
                return null;
            }
            else
            {
                ddl_databases.Clear();

                var server = new Server(_latestConnection);
                foreach (Microsoft.SqlServer.Management.Smo.Database database in server.Databases)
                {
                    // Only user databases that exist as SMO objects and are in normal status are
                    // considered at all.
                    if (!database.IsSystemObject
                        && database.State == SqlSmoState.Existing
                        && database.Status == DatabaseStatus.Normal)
                    {
                        // The limit is checked before a database is added, so the list holds at
                        // most five entries. When a sixth database passes the filters, a warning
                        // is logged and the scan stops, even if that database is already connected
                        // to version control.
                        if (ddl_databases.Count > 4)
                        {
                            ExceptionHandler.Warn(new Exception("Max DDL items reached"), "wthru-cso-maxddl");
                            break;
                        }
                        else
                        {
                            // 2. Narrow down to databases not yet connected to version control
                            var databaseContext = DatabaseContext.Load(database.Urn, _latestConnection.ConnectionString);
                            // A database is offered only when its connection info loads as the
                            // default value, meaning it has no version-control connection yet.
                            var connectionInfo = ConnectionInfo.Load(databaseContext);
                            if (connectionInfo == default)
                            {
                                // Each entry keeps the URN as the combo box item id and the name
                                // as its label. The first entry's URN becomes the preselected
                                // value.
                                ddl_databases.Add((database.Urn.ToString(), database.Name));
                            }
                        }
                    }
                }

                // If every database fails the filters or is already connected, the list stays
                // empty. The empty list is logged and returns null, so the fallback toast is used.
                if (ddl_databases.Count == 0)
                {
                    ExceptionHandler.Warn(new Exception("No databases"), "wthru-cso-nodb");
                    return null;
                }

                // 3. Populate the combobox with the remainder
                return toast
                    .AddButton(ConnectButton("Connect"))
                    .AddComboBox("CSO_Database", "Select a database:", ddl_databases[0].Urn, ddl_databases.ToArray())
                    ;
            }
        }

        /// <summary>
        /// Checklist(5) shows the first four steps as done and the save step as current.
        /// </summary>
        public static ToastContentBuilder ConnectToVcs() => GetToastBase("ConnectToVcs")
            .AddButton(BrowserButton("Help", "ConnectToVcs", GETTING_STARTED_URL))
            .AddButton(DismissButton())
            .AddHeader(HEADER_ID, "Getting Started with WelraVex", GetHeaderArgs("PickDatabase"))
            .AddText("Time to get connected!")
            .AddText("Enter the URL to your version control repository, pick the matching repository type, then click \"OK\"")
            .AddVisualChild(Checklist(5));

        public static ToastContentBuilder CommitSuccess()
        {
            // Picks one of six fixed prompts, each with equal chance.
            static string GetRatingPrompt()
            {
                var random = new Random();
                var prompts = new List<string>
                {
                    "So, you've made your first commit. How did I do at guiding you through it?",
                    "On a scale of 'Argh' to 'Awesome', how would you rate your experience?",
                    "Did you find WelraVex as intuitive as you'd hoped?",
                    "Think you've found your new go-to tool in WelraVex?",
                    "Would you say your first commit was smooth sailing?",
                    "How easy was it for you to get started with WelraVex?",
                };
                return prompts[random.Next(prompts.Count)];
            }

            // The prompt is picked once so that the same text goes to every rating button and to
            // the subgroup below them.
            var prompt = GetRatingPrompt();

            // The five buttons map ratings 1 to 5 onto Sentiment_Type from VeryNegative to
            // VeryPositive, and each button carries the same prompt text.
            return GetToastBase("CommitSuccess")
                .AddHeader(HEADER_ID, "You did it! Congratulations! 🎉", GetHeaderArgs("PickDatabase"))
                .AddText("You successfully saved your database schema")
                .AddText("To keep your repository growing, be sure to save any new changes by right-clicking objects in the Object Explorer and selecting \"Commit\"")
                .AddButton(FeedbackButton("1 - 😡", prompt, ButtonHelper.Sentiment_Type.VeryNegative))
                .AddButton(FeedbackButton("2", prompt, ButtonHelper.Sentiment_Type.Negative))
                .AddButton(FeedbackButton("3", prompt, ButtonHelper.Sentiment_Type.Neutral))
                .AddButton(FeedbackButton("4", prompt, ButtonHelper.Sentiment_Type.Positive))
                .AddButton(FeedbackButton("5 - 😁", prompt, ButtonHelper.Sentiment_Type.VeryPositive))
                .AddVisualChild(SubgroupText(prompt));
        }

        /// <summary>
        /// Builds a one-column group with the title in the subtle base style. Only when text is
        /// non-null does it add a second wrapped line in the smaller caption style.
        /// </summary>
        private static AdaptiveGroup SubgroupText(string title, string text = null)
        {
            var subgroup = new AdaptiveSubgroup();
            subgroup.Children.Add(new AdaptiveText()
            {
                Text = title,
                HintStyle = AdaptiveTextStyle.BaseSubtle,
                HintAlign = AdaptiveTextAlign.Left,
                HintWrap = true,
            });
            if (text != null)
            {
                subgroup.Children.Add(new AdaptiveText()
                {
                    Text = text,
                    HintStyle = AdaptiveTextStyle.CaptionSubtle,
                    HintAlign = AdaptiveTextAlign.Left,
                    HintWrap = true,
                });
            }
            return new AdaptiveGroup()
            {
                Children =
                {
                    subgroup
                }
            };
        }

        /// <summary>
        /// Lists the five walkthrough steps in a fixed order and wording. Only the mark before each
        /// step depends on currentStep.
        /// </summary>
        private static AdaptiveGroup Checklist(int currentStep) => new AdaptiveGroup()
        {
            Children =
            {
                new AdaptiveSubgroup()
                {
                    Children =
                    {
                        new AdaptiveText()
                        {
                            Text = "Steps to success:",
                            HintStyle = AdaptiveTextStyle.BaseSubtle,
                            HintAlign = AdaptiveTextAlign.Left,
                        },
                        new AdaptiveText()
                        {
                            Text = $"{EmojiForStep(1, currentStep)} Download and install WelraVex",
                            HintStyle = AdaptiveTextStyle.CaptionSubtle,
                            HintAlign = AdaptiveTextAlign.Left,
                        },
                        new AdaptiveText()
                        {
                            Text = $"{EmojiForStep(2, currentStep)} Run SQL Server Management Studio",
                            HintStyle = AdaptiveTextStyle.CaptionSubtle,
                            HintAlign = AdaptiveTextAlign.Left,
                        },
                        new AdaptiveText()
                        {
                            Text = $"{EmojiForStep(3, currentStep)} Connect to a SQL Server instance",
                            HintStyle = AdaptiveTextStyle.CaptionSubtle,
                            HintAlign = AdaptiveTextAlign.Left,
                        },
                        new AdaptiveText()
                        {
                            Text = $"{EmojiForStep(4, currentStep)} Connect a database to version control",
                            HintStyle = AdaptiveTextStyle.CaptionSubtle,
                            HintAlign = AdaptiveTextAlign.Left,
                        },
                        new AdaptiveText()
                        {
                            Text = $"{EmojiForStep(5, currentStep)} Save the database schema to version control",
                            HintStyle = AdaptiveTextStyle.CaptionSubtle,
                            HintAlign = AdaptiveTextAlign.Left,
                        },
                    }
                }
            }
        };

        /// <summary>
        /// Compares each step with the current one. For currentStep 3, steps 1 and 2 get the check
        /// mark, step 3 the arrow, and steps 4 and 5 the empty box. The three patterns cover every
        /// integer difference.
        /// </summary>
        private static string EmojiForStep(int step, int currentStep) => (step - currentStep) switch
        {
            < 0 => "✓",
            0 => "▶",
            > 0 => "☐",
        };

        /// <summary>
        /// Logs an ExperimentStart event with the variant name and adds the same name as an
        /// Experiment argument, so activations of the toast carry it too.
        /// </summary>
        private static ToastContentBuilder RecordExperiment(this ToastContentBuilder tcb, string name)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentStart, name);
            return tcb.AddArgument("Experiment", name);
        }

        /// <summary>
        /// Builds every question and returns one at random. The candidates are one fixed question
        /// plus each combination of three prefixes, two question starts and three endings: 1 + 3 ×
        /// 2 × 3 = 19, all equally likely.
        /// </summary>
        internal static string wk()
        {
            var r = new Random();
            var possibilities = new List<string>
            {
                "What do you think of WelraVex so far?",
            };
            var prefixes = new[]
            {
                "While you\'re here, ",
                "If you have a second, ",
                "To help improve the software, ",
            };
            var qs = new[]
            {
                "could you tell me ",
                "could you write a few words about ",
            };
            var posts = new[]
            {
                "what motivated you try WelraVex?",
                "what you hope to get out of WelraVex?",
                "what you want WelraVex to do for you?",
            };
            foreach (var p1 in prefixes)
            {
                foreach (var q in qs)
                {
                    foreach (var p2 in posts)
                    {
                        // The parts join in the order prefix, question start, ending; for example,
                        // "If you have a second, could you tell me what you want WelraVex to do
                        // for you?".
                        possibilities.Add($"{p1 + q + p2}");
                    }
                }
            }
            return possibilities[r.Next(possibilities.Count)];
        }
    }
}
