/*
 * Shows toasts and an update balloon, and tracks their lifecycle. Init subscribes to toast
 * activation, which goes to Logic.OnToastActivated, and to Object Explorer context changes.
 * ShowIfAvailable asks Logic for content, clears earlier toasts, shows the new one and attaches
 * telemetry handlers to it. On startup it falls back to a tray balloon when an update is
 * available. Shutdown unsubscribes, uninstalls the toast registration and deletes temp images.
 * Win10ToastSystemShim isolates toast-history calls that may be missing at runtime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;
using WelraVex.Extensions;
using WelraVex.Framework;
using WelraVex.Telemetry;

namespace WelraVex.Utils.Toasts
{
	[SuppressMessage("Structure", "VSTHRD010:Accessing resource from inappropriate thread")]
	internal static class Notify
	{
		public const string TEMP_FILE_PREFIX = "vsqlt_";

		private static bool _init = false;

		/// <summary>
		/// Holds server names already forwarded to Logic, so each server triggers connection toasts
		/// at most once per process.
		/// </summary>
		private static HashSet<string> _alreadySeenThisServer = new HashSet<string>();

		private static NotifyIcon _icon;

		/// <summary>
		/// Temp image paths made by CreateTempImageFrom, deleted at Shutdown.
		/// </summary>
		private static readonly List<string> _tempFiles = new List<string>();

		/// <summary>
		/// Returns at once after the first call, so the event subscriptions are never added twice.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Init()
		{
			if (_init)
			{
				return;
			}

			ToastNotificationManagerCompat.OnActivated += Logic.OnToastActivated;

			CommandManager.ObjectExplorerCurrentContextChange += (sender, e) =>
			{
				try
				{
					var sp = sender as IContextProvider;

					// The context is cast to a dictionary and must carry "ssms:ConnectionInfo".
					// Other context changes are ignored.
					if (sp is { } && ((IDictionary<string, object>)sp.CurrentContext).ContainsKey("ssms:ConnectionInfo"))
					{
						var info = ((IDictionary<string, object>)sp.CurrentContext)["ssms:ConnectionInfo"] as SqlConnectionInfoWithConnection;

						if (info is { })
						{
							if (_alreadySeenThisServer.Contains(info.ServerName))
							{
								return;
							}

							_alreadySeenThisServer.Add(info.ServerName);

							Logic.OnObjectExplorerContextChange(info);
						}
					}
				}
				catch (Exception ex)
				{
					ExceptionHandler.LogSilently(ex, "Notify.Init", true, true);
				}
			};

			_init = true;
		}

		public static void Shutdown()
		{
			try
			{
				HideToasts();

				// The activation handler is removed before Uninstall.
				ToastNotificationManagerCompat.OnActivated -= Logic.OnToastActivated;

				ToastNotificationManagerCompat.Uninstall();

				CleanUpTempFiles();
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex, "Notify.Shutdown", true, true);
			}
		}

		public static string CreateTempImageFrom(Bitmap image)
		{
			// A new GUID gives each image its own file in the temp folder, and the path is
			// recorded for cleanup.
			var tempFileName = Path.Combine(Path.GetTempPath(), $"{TEMP_FILE_PREFIX}{Guid.NewGuid()}.tmp");

			image.Save(tempFileName);

			_tempFiles.Add(tempFileName);

			return tempFileName;
		}

		private static void CleanUpTempFiles()
		{
			foreach (var f in _tempFiles)
			{
				File.Delete(f);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool ShowIfAvailable(Logic.TriggerEventType context)
		{
			try
			{
				var c = Logic.GetToastContent(context);

				// No toast applies. Only Startup goes on to offer the update balloon.
				if (c is null)
				{
					if (context == Logic.TriggerEventType.Startup && ShowIfUpdate())
					{
						return true;
					}

					return false;
				}

				// Earlier toasts and any update icon are cleared first, so only this toast remains
				// visible.
				HideToasts();

				c.Show();

				// The name comes back from the Launch arguments that GetToastBase set. Content
				// without a name throws after it has already been shown, and the general catch
				// below logs that.
				var toastName = ToastArguments.Parse(c.Content?.Launch ?? "").FirstOrDefault(x => x.Key == Logic.TOAST_NAME_ARGS_KEY).Value
					?? throw new InvalidOperationException("Toast is missing a name");

				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastOpen, new ToastProperties(toastName, null));

				// Lifecycle handlers are attached to the latest history entry. If the history
				// lookup is unavailable, the toast is shown without them.
				var t = Win10ToastSystemShim.GetLatestToast();

				if (t is { })
				{
					t.Activated += (_, o) =>
					{
						try
						{
							var name = toastName;

							// Arguments are sorted as follows: "dismiss" is a dismiss, an
							// http-prefixed value is a URL click, input with "snoozeTime" is a
							// snooze, and anything else is a click.
							if (o is ToastActivatedEventArgs e)
							{
								if (e.Arguments == "dismiss")
								{
									Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastDismiss, new ToastProperties(name, e.Arguments));
								}
								else if (e.Arguments.StartsWith("http"))
								{
									Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastClick, new ToastProperties(name, "url")
									{
										Info = e.Arguments
									});
								}
								else
								{
									if (e.UserInput?.Any(x => x.Key == "snoozeTime") == true)
									{
										Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastSnooze, new ToastProperties(name, e.UserInput["snoozeTime"].ToString()));
									}
									else
									{
										Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastClick, new ToastProperties(name, e.Arguments));
									}
								}
							}
						}
						catch (Exception ex)
						{
							ExceptionHandler.LogSilently(ex, "Notify.Activated", true, true);
						}
					};

					t.Dismissed += (_, args) =>
					{
						try
						{
							var name = toastName;
							Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastDismiss, new ToastProperties(name, args.Reason.ToString()));
						}
						catch (Exception ex)
						{
							ExceptionHandler.LogSilently(ex, "Notify.Dismissed", true, true);
						}
					};

					t.Failed += (_, args) =>
					{
						ExceptionHandler.LogSilently(args.ErrorCode, "Notify.Failed", true, true);
					};
				}

				return true;
			}
			catch (TypeLoadException ex)
			{
				ExceptionHandler.Warn(ex, "toast_noshow", Common.GetOsDescription(), false);
			}
			catch (PlatformNotSupportedException ex)
			{
				ExceptionHandler.Warn(ex, "toast_noshow", Common.GetOsDescription(), false);
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex, "Notify.ShowIfAvailable", true, true);
			}

			// Any failure above still lets a Startup trigger try the update balloon.
			try
			{
				if (context == Logic.TriggerEventType.Startup && ShowIfUpdate())
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex, "Notify.ShowIfAvailable_2", true, true);
			}

			return false;
		}

		private static bool ShowIfUpdate(bool isRetry = false)
		{
			try
			{
				// When no update is known yet, it starts a check and, once that check completes,
				// reruns itself with isRetry true on the current synchronization context if one
				// exists. This returns false now even if the balloon appears later.
				if (UpdateCheck.UpdateStatus != UpdateCheck.UpdateStatus_Type.Available)
				{
					if (!isRetry)
					{
						UpdateCheck.CheckForNewUpdate(true).ContinueWith(_ => ShowIfUpdate(true), SynchronizationContext.Current is { } ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default).FireAndForget("Notify.ShowIfUpdate", false, false, false);
					}

					return false;
				}

				// The new icon replaces _icon, which HideToasts disposes on the next call.
				_icon = new NotifyIcon
				{
					Icon = Properties.Resources.welravex,
					Text = "An update to WelraVex is available"
				};

				_icon.BalloonTipClicked += (sender, e) =>
				{
					ClickedUpdate("ToastClick");
				};

				_icon.Click += (sender, e) =>
				{
					ClickedUpdate("IconClick");
				};

				_icon.DoubleClick += (sender, e) =>
				{
					ClickedUpdate("IconDoubleClick");
				};

				_icon.Visible = true;

				// The balloon tip is shown for 5000 ms.
				_icon.ShowBalloonTip(5000, "An update to WelraVex is available", "Click to see what's new", ToolTipIcon.Info);

				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UpdateNotify, "Toast");

				return true;
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogSilently(ex, "Notify.ShowIfUpdate", true, true);
			}

			return false;
		}

		public static void HideToasts()
		{
			// The icon image is disposed before the NotifyIcon itself.
			if (_icon?.Icon is { })
			{
				_icon.Icon.Dispose();
			}

			if (_icon is { })
			{
				_icon.Dispose();
			}

			Win10ToastSystemShim.HideToasts();
		}

		private static void ClickedUpdate(string source)
		{
			Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UpdateInteraction, source);

			// Opens the download URL with tracking parameters added, then removes the icon and
			// toasts.
			System.Diagnostics.Process.Start(Common.UpdateDownloadUrl.AppendGaTracking("Notification", "Update"));

			HideToasts();
		}
	}

	[SuppressMessage("Structure", "VSTHRD010:Accessing resource from inappropriate thread")]
	internal static class Win10ToastSystemShim
	{
		public static void HideToasts()
		{
			try
			{
				HideToasts_Inner();
			}
			catch (MissingMethodException ex)
			{
				ExceptionHandler.Warn(ex, "toast-history-clear-missing", null, false);
			}
		}

		/// <summary>
		/// Keeping this call in its own non-inlined method makes a missing toast-history API
		/// surface as MissingMethodException when this method is compiled. HideToasts can then
		/// catch that and warn instead of failing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void HideToasts_Inner()
		{
			ToastNotificationManagerCompat.History.Clear();
		}

		public static ToastNotification GetLatestToast()
		{
			try
			{
				return GetLatestToast_Inner();
			}
			catch (MissingMethodException ex)
			{
				ExceptionHandler.Warn(ex, "toast-history-get-missing", null, false);
			}

			return null;
		}

		private static ToastNotification GetLatestToast_Inner()
		{
			// Returns the last entry of the app's toast history, or null when the history is
			// empty.
			return ToastNotificationManagerCompat.History.GetHistory().LastOrDefault();
		}
	}
}
