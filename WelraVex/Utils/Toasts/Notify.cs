/*
 * Shows toast notifications and a tray update balloon, and logs telemetry about how the user
 * responds to them. Init hooks toast activation and Object Explorer selection changes, and passes
 * each newly seen server's connection to Logic once per session. ShowIfAvailable asks Logic for
 * content for a trigger, clears earlier toasts, and shows the new one. It then attaches telemetry
 * handlers to the newest history entry, and on Startup falls back to the update balloon when
 * nothing else is shown. Shutdown clears the toasts, detaches the activation handler, uninstalls
 * the toast registration and deletes images written by CreateTempImageFrom.
 */
#nullable enable
using Microsoft.SqlServer.Management.Common;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Telemetry;
using Windows.UI.Notifications;

namespace WelraVex.Utils.Toasts
{
    static class Notify
    {
        /// <summary>
        /// Set only after both subscriptions are attached, so repeated Init calls add no duplicate
        /// handlers.
        /// </summary>
        private static bool _init = false;
        private static NotifyIcon? _icon;
        /// <summary>
        /// Server names already passed to Logic in this session. The set is never cleared, so each
        /// server produces at most one context-change call until restart.
        /// </summary>
        private static HashSet<string> _alreadySeenThisServer = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            if (_init) return;

            ToastNotificationManagerCompat.OnActivated += Logic.OnToastActivated;
            Framework.CommandManager.ObjectExplorerCurrentContextChange += (sender, e) =>
            {
                try
                {
                    SqlConnectionInfoWithConnection? c = null;

                    // A sender that implements the interface directly is cast. A sender whose
                    // interface only matches by name is read through its CurrentContext property
                    // by reflection.
                    if (sender is Microsoft.SqlServer.Management.IContextProvider p)
                    {
                        // SSMS context provider
                        if (((IDictionary<string, object>)p.CurrentContext).ContainsKey("ssms:ConnectionInfo"))
                        {
                            c = ((IDictionary<string, object>)p.CurrentContext)["ssms:ConnectionInfo"] as SqlConnectionInfoWithConnection;
                        }
                    }
                    else if (sender.GetType().GetInterface("Microsoft.SqlServer.Management.IContextProvider") != null)
                    {
                        // Object explorer selection changes
                        IDictionary<string, object>? context = sender.GetType().GetProperty("CurrentContext")?.GetValue(sender) as IDictionary<string, object>;

                        if (context != null && context.ContainsKey("ssms:ConnectionInfo"))
                        {
                            c = context["ssms:ConnectionInfo"] as SqlConnectionInfoWithConnection;

                            // The key was present but held another type, so c stays null and
                            // nothing is forwarded.
                            if (c == null)
                            {
                                // This isn't expected, and usually means we're borked against a different version
                                ExceptionHandler.Warn(new InvalidOperationException("Unexpected ConnectionInfo type in ObjectExplorerCurrentContextChange: " + context["ssms:ConnectionInfo"]?.GetType().FullName), nameof(Notify) + "." + nameof(Framework.CommandManager.ObjectExplorerCurrentContextChange));
                            }
                        }
                    }
                    else
                    {
                        // This isn't expected, and usually means we're borked against a different version
                        ExceptionHandler.Warn(new InvalidOperationException("Unexpected sender type in ObjectExplorerCurrentContextChange: " + sender.GetType().FullName), nameof(Notify) + "." + nameof(Framework.CommandManager.ObjectExplorerCurrentContextChange));
                    }

                    if (c != null)
                    {
                        // Has been notified already this session? Duck out
                        if (_alreadySeenThisServer.Contains(c.ServerName)) return;
                        // The server is recorded before Logic runs, so a failure inside Logic
                        // still marks it as seen.
                        _alreadySeenThisServer.Add(c.ServerName);

                        Logic.OnObjectExplorerContextChange(c);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so none propagate back into the event
                    // raiser.
                    ex.LogSilently(nameof(Notify) + "." + nameof(Init));
                }
            };
            _init = true;
        }

        public static void Shutdown()
        {
            try
            {
                HideToasts();
                ToastNotificationManagerCompat.OnActivated -= Logic.OnToastActivated;
                ToastNotificationManagerCompat.Uninstall();
                CleanUpTempFiles();
            }
            catch (Exception ex)
            {
                ex.LogSilently(nameof(Notify) + "." + nameof(Shutdown));
            }
        }

        /// <summary>
        /// Paths of every image written by CreateTempImageFrom, deleted at Shutdown.
        /// </summary>
        private static readonly List<string> _tempFiles = new List<string>();
        public const string TEMP_FILE_PREFIX = "vsqlt_";
        public static string CreateTempImageFrom(Bitmap image)
        {
            // The prefix plus a new GUID gives a unique name in the user temp folder, for example
            // "vsqlt_<guid>.tmp".
            var tempPath = Path.Combine(Path.GetTempPath(), $"{TEMP_FILE_PREFIX}{Guid.NewGuid()}.tmp");

            image.Save(tempPath);
            _tempFiles.Add(tempPath);

            return tempPath;
        }
        private static void CleanUpTempFiles()
        {
            foreach (var item in _tempFiles)
            {
                // Deleting a missing path does nothing. Other IO errors end the loop and are
                // logged by Shutdown's catch.
                File.Delete(item);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShowIfAvailable(Logic.TriggerEventType context)
        {
            try
            {
                // Null means Logic has nothing to show for this trigger.
                ToastContentBuilder? content = Logic.GetToastContent(context);

                if (content == null)
                {
                    // Check for updates, if there's nothing else
                    if (context == Logic.TriggerEventType.Startup && ShowIfUpdate()) return true;

                    return false;
                }

                // Clearing history first makes the toast shown next the last history entry, which
                // GetLatestToast relies on. This also disposes any update tray icon.
                HideToasts();

                content.Show();

                // Get added args
                string toastName = Microsoft.Toolkit.Uwp.Notifications.ToastArguments.Parse(content.Content?.Launch ?? "").FirstOrDefault(x => x.Key == "toast_name").Value ?? throw new InvalidOperationException("Toast is missing a name");

                // The name logged here comes from the "toast_name" launch argument. A builder
                // without that argument throws and lands in the general catch.
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastOpen, new ToastProperties(toastName));

#pragma warning disable VSTHRD110 // Observe result of async calls
                // Because toasts are (stupidly) HidePrevious by default, we can assume that this is the one we want (ideally there'd be a name, or anything really, but there isn't)
                ToastNotification? toast = Win10ToastSystemShim.GetLatestToast();

                if (toast != null)
                {
                    // Activation arguments are checked in this order. Exactly "dismiss" counts as
                    // a dismissal, and a value starting with "http" counts as a link click with
                    // the URL stored in Info. User input holding "snoozeTime" counts as a snooze,
                    // and anything else as a plain click.
                    toast.Activated += (_, o) =>
                    {
                        try
                        {
                            string name = toastName;

                            if (o is ToastActivatedEventArgs args)
                            {
                                if (args.Arguments == "dismiss") Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastDismiss, new ToastProperties(name, args.Arguments));
                                else if (args.Arguments.StartsWith("http")) Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastClick, new ToastProperties(name, "url") { Info = args.Arguments });
                                else if (args.UserInput?.Any(x => x.Key == "snoozeTime") ?? false) Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastSnooze, new ToastProperties(name, args.UserInput["snoozeTime"].ToString()));
                                else Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastClick, new ToastProperties(name, args.Arguments));
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.LogSilently(nameof(Notify) + "." + nameof(toast.Activated));
                        }
                    };
                    toast.Dismissed += (_, args) =>
                    {
                        try
                        {
                            string name = toastName;
                            // The dismissal reason is logged by its enum name, such as
                            // UserCanceled or TimedOut.
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ToastDismiss, new ToastProperties(name, args.Reason.ToString()));
                        }
                        catch (Exception ex)
                        {
                            ex.LogSilently(nameof(Notify) + "." + nameof(toast.Dismissed));
                        }
                    };
                    toast.Failed += (_, args) =>
                    {
#pragma warning restore VSTHRD110 // Observe result of async calls
                        args.ErrorCode.LogSilently(nameof(Notify) + "." + nameof(toast.Failed));
                    };
                }

                return true;
            }
            catch (TypeLoadException ex)
            {
                ExceptionHandler.Warn(ex, "toast_noshow", Common.GetOsDescription());
            }
            catch (PlatformNotSupportedException ex)
            {
                ExceptionHandler.Warn(ex, "toast_noshow", Common.GetOsDescription());
            }
            catch (Exception ex)
            {
                ex.LogSilently(nameof(Notify) + "." + nameof(Notify.ShowIfAvailable));
            }

            // Reached only after an exception, so on Startup the update balloon still gets a
            // chance.
            try
            {
                // Otherwise just check if we have an update
                return context == Logic.TriggerEventType.Startup && ShowIfUpdate();
            }
            catch (Exception ex)
            {
                ex.LogSilently(nameof(Notify) + "." + nameof(Notify.ShowIfAvailable) + "_2");
            }

            return false;
        }

        /// <summary>
        /// When the status is not Available, the first call starts an update check and returns
        /// false. Once the check finishes, it re-runs on the current synchronization context with
        /// isRetry set. The retry schedules no further check, so there is at most one extra
        /// attempt, whose result is not returned to the original caller.
        /// </summary>
        private static bool ShowIfUpdate(bool isRetry = false)
        {
            try
            {
                if (UpdateCheck.UpdateStatus != UpdateCheck.UpdateStatus_Type.Available)
                {
                    // We don't have the update info yet. Let's take maybe a few seconds to actually check that this is the case
                    if (!isRetry)
                    {
                        UpdateCheck.CheckForNewUpdate(checkForNoUpdate: true).ContinueWith(_ => ShowIfUpdate(isRetry: true), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()).FireAndForget(nameof(Notify) + "." + nameof(Notify.ShowIfUpdate));
                    }

                    return false;
                }

                _icon = new NotifyIcon()
                {
                    Icon = Properties.Resources.welravex,
                    Text = "An update to WelraVex is available"
                };

                // Clicking the balloon, the icon or a double-click all go to ClickedUpdate, which
                // differ only in the source label sent to telemetry.
                _icon.BalloonTipClicked += (sender, e) => ClickedUpdate("ToastClick");
                _icon.Click += (sender, e) => ClickedUpdate("IconClick");
                _icon.DoubleClick += (sender, e) => ClickedUpdate("IconDoubleClick");
                _icon.Visible = true;

                // Shows the balloon with a 5000 ms timeout.
                _icon.ShowBalloonTip(5000, "An update to WelraVex is available", "Click to see what's new", ToolTipIcon.Info);

                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UpdateNotify, "Toast");
                return true;
            }
            catch (Exception ex)
            {
                ex.LogSilently(nameof(Notify) + "." + nameof(Notify.ShowIfUpdate));
            }

            return false;
        }

        public static void HideToasts()
        {
            // Both calls are null-conditional because _icon exists only after the update balloon
            // has been shown.
            _icon?.Icon?.Dispose();
            _icon?.Dispose();

            Win10ToastSystemShim.HideToasts();
        }

        private static void ClickedUpdate(string source)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.UpdateInteraction, source);

            // Visit the update webpage
            Common.OpenUrl(Common.UpdateDownloadUrl.AppendGaTracking("Notification", "Update"));
            // Removes the balloon and icon once the user has acted on them.
            HideToasts();
        }
    }
}
