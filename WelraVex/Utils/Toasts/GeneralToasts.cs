/*
 * Builds the toasts for general messages: a short thank-you note and a five-button rating survey.
 * Each one starts from a shared base builder that stamps a "toast_name" launch argument on it.
 * IsTimeForAReview uses the saved last-commit and last-review times to decide whether the survey
 * is due. Building the survey stores a new last-review time, which restarts that window.
 */
#nullable enable
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using WelraVex.Telemetry;

namespace WelraVex.Utils.Toasts
{
    static class GeneralToasts
    {
        /// <summary>
        /// With stayOnScreen the Reminder scenario keeps the toast up until the user acts. In both
        /// branches, the "toast_name" argument is what Notify parses back out of the launch string
        /// for telemetry, so every builder here starts from this method.
        /// </summary>
        private static ToastContentBuilder GetToastBase(string name, bool stayOnScreen = false) => stayOnScreen
                ? new ToastContentBuilder()
                    .SetToastScenario(ToastScenario.Reminder)
                    .AddArgument("toast_name", name)
                : new ToastContentBuilder()
                    .AddArgument("toast_name", name);

        /// <summary>
        /// Gives a qualified header name, for example "GeneralToasts.NpsSurvey".
        /// </summary>
        private static ToastArguments GetHeaderArgs(string name) => new ToastArguments()
            .Add("name", nameof(GeneralToasts) + "." + name);

        public static ToastContentBuilder ThankYouForSendingMessage()
        {
            return GetToastBase(nameof(ThankYouForSendingMessage))
                .AddText($"Thank you!", hintMaxLines: 1)
                .AddText("Please feel free to write me anytime: founder@mail.example")
                .AddText("-- Jordan Reyes, Founder");
        }

        internal static ToastContentBuilder NpsSurvey()
        {
            // Picks one of three wordings at random. The chosen text is passed to every button, so
            // each rating is recorded against the question actually shown.
            string GetRatingPrompt()
            {
                Random rand = new Random();
                List<string> options = new List<string>()
                {
                    "How satisfied are you with WelraVex?",
                    "How likely are you to recommend WelraVex to others, if asked?",
                    "How would you rate WelraVex?",
                };

                return options[rand.Next(options.Count)];
            }

            // The review time is saved when the builder is created, even if it is never shown.
            // Creating it alone therefore blocks the survey for the next 90 days.
            Settings.CurrentSettings.LastReview = DateTimeOffset.Now;
            Settings.Save();

            string prompt = GetRatingPrompt();

            return GetToastBase(name: nameof(NpsSurvey), stayOnScreen: true)
                .AddHeader("vsql", "Quick question", GetHeaderArgs(nameof(NpsSurvey)))
                .AddText(prompt, hintMaxLines: 1)
                .AddButton(ButtonHelper.FeedbackButton("1 - 😡", prompt, ButtonHelper.Sentiment_Type.VeryNegative))
                .AddButton(ButtonHelper.FeedbackButton("2", prompt, ButtonHelper.Sentiment_Type.Negative))
                .AddButton(ButtonHelper.FeedbackButton("3", prompt, ButtonHelper.Sentiment_Type.Neutral))
                .AddButton(ButtonHelper.FeedbackButton("4", prompt, ButtonHelper.Sentiment_Type.Positive))
                .AddButton(ButtonHelper.FeedbackButton("5 - 😁", prompt, ButtonHelper.Sentiment_Type.VeryPositive));
        }

        /// <summary>
        /// The last commit must be between 8 hours and 60 days old, and the last review more than
        /// 90 days old or absent. With a commit 2 days ago and a review 100 days ago the result is
        /// true; a commit 5 hours ago gives false. A null LastCommit makes both lifted comparisons
        /// false, so the result is false.
        /// </summary>
        public static bool IsTimeForAReview()
        {
            return SinceLastCommit < TimeSpan.FromDays(60)
                && SinceLastCommit > TimeSpan.FromHours(8)
                && (SinceLastReview > TimeSpan.FromDays(90) || SinceLastReview == null);
        }

        private static TimeSpan? SinceLastReview => Settings.CurrentSettings.LastReview != null
                    ? DateTimeOffset.Now - Settings.CurrentSettings.LastReview.Value
                    : null;
        private static TimeSpan? SinceLastCommit => Settings.CurrentSettings.LastCommit != null
                    ? DateTimeOffset.Now - Settings.CurrentSettings.LastCommit.Value
                    : null;
    }
}
