/*
 * Builds the thank-you toast that confirms a feedback message was sent. Each toast is tagged with
 * its name under Logic.TOAST_NAME_ARGS_KEY so that activation handling and telemetry can tell
 * toasts apart.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace WelraVex.Utils.Toasts
{
	internal static class GeneralToasts
	{
		private static ToastContentBuilder GetToastBase(string name)
		{
			return new ToastContentBuilder()
				.AddArgument(Logic.TOAST_NAME_ARGS_KEY, name);
		}

		public static ToastContentBuilder ThankYouForSendingMessage()
		{
			return GetToastBase("ThankYouForSendingMessage")
				.AddText("Thank you!", maxLines: 1)
				.AddText("Please feel free to write me anytime: contact@feedback.example")
				.AddText("-- Sam, Founder of WelraVex");
		}
	}
}
