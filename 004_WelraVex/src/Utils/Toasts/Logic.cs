/*
 * Decides which toast, if any, a trigger event should produce, based on walkthrough progress,
 * connected databases and reminder timing. It also handles clicks and button presses on toasts: it
 * logs each one, sends feedback replies, defers the walkthrough or opens connection settings.
 * Notify calls GetToastContent to pick a toast and forwards Object Explorer connection changes to
 * OnObjectExplorerContextChange.
 */
using System;
using System.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using WelraVex.Extensions;
using WelraVex.Telemetry;

namespace WelraVex.Utils.Toasts
{
	internal static partial class Logic
	{
		public const string TOAST_NAME_ARGS_KEY = "toast_name";

		/// <summary>
		/// This flag lives only in memory, so it resets to false at the next process start, while
		/// HadFirstRun is persisted.
		/// </summary>
		private static bool HasRequestedWalkthroughDeferral = false;

		private static bool HasBeenShownInitialWelcome => Settings.CurrentSettings.HadFirstRun;

		public static Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder GetToastContent(TriggerEventType triggerEvent)
		{
			// Each condition is read once here, so every case in the switch sees one consistent
			// snapshot even when a property does slow lookups.
			var hasBeenShownInitialWelcome = HasBeenShownInitialWelcome;
			var hasConnectedAnyDatabase = HasConnectedAnyDatabase;
			var hasFinishedWalkthrough = HasFinishedWalkthrough;
			var hadRequestedWalkthroughDeferral = HasRequestedWalkthroughDeferral;
			var isTimeForReminder = IsTimeForAReminder;

			switch (triggerEvent)
			{
				// The welcome toast appears only on a startup where nothing has happened yet. Any
				// of these cases suppresses it: HadFirstRun is set, a database is connected, the
				// walkthrough is done, or a deferral was requested this session.
				case TriggerEventType.Startup when !hasBeenShownInitialWelcome && !hasConnectedAnyDatabase && !hasFinishedWalkthrough && !hadRequestedWalkthroughDeferral:
					return WalkthroughToasts.Welcome();
				case TriggerEventType.ServerConnectFirstTime when !hasConnectedAnyDatabase && !hasFinishedWalkthrough && !hadRequestedWalkthroughDeferral:
					return WalkthroughToasts.PickDatabase();
				// The deferral flag is not checked here, so opening the settings still shows this
				// toast after the user delayed the walkthrough.
				case TriggerEventType.DbConnectSettingsOpen when !hasConnectedAnyDatabase && !hasFinishedWalkthrough:
					return WalkthroughToasts.ConnectToVcs();
				case TriggerEventType.CommitSuccess when !hasFinishedWalkthrough:
					return WalkthroughToasts.CommitSuccess();
				// The reminder needs all three walkthrough conditions to be met and the reminder
				// to be due. With any one missing, ServerConnect falls to the default case and
				// returns null.
				case TriggerEventType.ServerConnect when hasBeenShownInitialWelcome && hasConnectedAnyDatabase && hasFinishedWalkthrough && isTimeForReminder:
					return ReminderToasts.GlobalCommitReminder();
				// This case has no guard, so feedback submission always produces a toast.
				case TriggerEventType.UserSubmittedFeedback:
					return GeneralToasts.ThankYouForSendingMessage();
				default:
					return null;
			}
		}

		/// <summary>
		/// If GetUrls returns null, this counts as no connected database rather than throwing.
		/// </summary>
		private static bool HasConnectedAnyDatabase => VCS.ConnectionInfo.GetUrls()?.Any() ?? false;

		private static bool IsTimeForAReminder => ReminderToasts.IsTimeForAReminder();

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
		/// Handles activation of any toast. Every failure, including argument parsing, is logged
		/// silently instead of escaping the event.
		/// </summary>
		public static async void OnToastActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
		{
			try
			{
				var args = ToastArguments.Parse(toastArgs.Argument);

				// A click on the toast body carries no "vsql-action" argument, so it defaults to
				// ToastClick.
				var action_type = args.Contains("vsql-action") ? args.GetEnum<ButtonHelper.Action_Type>("vsql-action") : ButtonHelper.Action_Type.ToastClick;

				// This is null when the toast has no name argument. Telemetry then logs a null
				// name, and the thank-you branch below does not match.
				var toastName = args.Where(x => x.Key == TOAST_NAME_ARGS_KEY).Select(x => x.Value).FirstOrDefault();
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastAction, new ToastProperties(toastName, action_type));

				var userInput = toastArgs.UserInput;

				if (action_type == ButtonHelper.Action_Type.Send)
				{
					// "reply" is the text input on the toast. If it is absent, only a warning is
					// logged and nothing is sent.
					if (userInput.TryGetValue("reply", out var message))
					{
						var prompt = args.Contains("prompt") ? args["prompt"] : "";
						var x = new Forms.ContactFormModel("", prompt, Forms.Purpose.Review, "Walkthrough")
						{
							Message = message.ToString(),
							Action = Forms.FormAction.Send
						};

						// ContinueWith with no options runs whether the send succeeded or failed,
						// so the thank-you toast follows either way.
						x.Send(true).ContinueWith(_ =>
						{
							Notify.ShowIfAvailable(TriggerEventType.UserSubmittedFeedback);
						})
						.FireAndForget("FireAndForget", false, false, true);
					}
					else
					{
						Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, "Toast send no reply found");
					}
				}
				else if (action_type == ButtonHelper.Action_Type.DelayWalkthrough)
				{
					// This blocks Welcome and PickDatabase for the rest of this session. Clearing
					// HadFirstRun makes the next process start, where the flag is false again,
					// show Welcome once more.
					HasRequestedWalkthroughDeferral = true;

					Settings.CurrentSettings.HadFirstRun = false;

					Settings.Save();

					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentSuccess, "DelayWalkthrough: " + (args.Contains("prompt") ? args["prompt"] : ""));
				}
				else if (action_type == ButtonHelper.Action_Type.OpenConnSettings)
				{
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentSuccess, "CSO_DDL");

					if (userInput.TryGetValue("CSO_Database", out var databaseName))
					{
						// The selected database input is parsed as an SFC URN. The context is
						// loaded with no name and no connection.
						var context = Database.DatabaseContext.Load(new Microsoft.SqlServer.Management.Sdk.Sfc.Urn(databaseName.ToString()), (string)null, (Microsoft.SqlServer.Management.Common.ServerConnection)null);
						var didSucceed = VCS.VersionControlSystem.ShowSettingsDialog(context);

						if (didSucceed)
						{
							System.Windows.Forms.MessageBox.Show("Successfully connected!  Right-click on the database in the Object Explorer and click Commit to proceed.");
						}
					}
					else
					{
						Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, "Toast CSO no database found");
					}
				}
				else if (action_type == ButtonHelper.Action_Type.ToastClick && toastName == "ThankYouForSendingMessage")
				{
					System.Diagnostics.Process.Start("mailto:contact@feedback.example");
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex, "OnToastActivated", true, true);
			}
		}

		/// <summary>
		/// Stores the latest connection for the walkthrough toasts. On the first call of the
		/// process it tries ServerConnectFirstTime, and if that shows a toast, the ServerConnect
		/// reminder is skipped for this call.
		/// </summary>
		public static void OnObjectExplorerContextChange(Microsoft.SqlServer.Management.Common.SqlConnectionInfoWithConnection info)
		{
			WalkthroughToasts._latestConnection = info.ServerConnection;

			var intercepted = false;

			if (!_hadFirstServerConnect)
			{
				intercepted = Notify.ShowIfAvailable(TriggerEventType.ServerConnectFirstTime);
				// This is set whether or not a toast appeared, so the first-time check happens
				// only once per process.
				_hadFirstServerConnect = true;
			}

			if (!intercepted)
			{
				Notify.ShowIfAvailable(TriggerEventType.ServerConnect);
			}
		}

		private static bool _hadFirstServerConnect = false;
	}
}
