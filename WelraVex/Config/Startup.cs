/*
 * Runs the add-in's startup and shutdown sequences and installs process-wide handlers for
 * unhandled exceptions from the WPF dispatcher, the AppDomain and WinForms threads.
 * RunStartupTasks hooks those handlers first. It then registers assembly resolution, loads
 * settings, enables TLS 1.1 and 1.2, and captures the host's main window handle. After that it
 * starts notifications, the database and connection info, and records the first run. A failure in
 * any step after the handler hookup is logged and skips the remaining steps, except a
 * TypeLoadException from toast setup, which is caught on its own. RunShutdownTasks stops
 * notifications and the database, then logs an exit telemetry event.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using EnvDTE80;
using WelraVex.Database;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.Utils.Toasts;
using static WelraVex.Utils.Toasts.Logic;
using WelraVex.VCS;

namespace WelraVex.Config
{
    public static class Startup
    {
        public static void RunStartupTasks(DTE2 applicationObject)
        {
            // Local function with its own catch, so a failed hookup is logged and startup still
            // goes on; for example, WPF's Application.Current is null when no WPF application
            // exists.
            void PrepExceptionHandlers()
            {
                try
                {
                    System.Windows.Application.Current.DispatcherUnhandledException +=
                        Current_DispatcherUnhandledException;

                    AppDomain.CurrentDomain.UnhandledException +=
                        CurrentDomain_UnhandledException;

                    System.Windows.Forms.Application.ThreadException +=
                        Application_ThreadException;
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(
                        ex,
                        nameof(PrepExceptionHandlers)
                    );
                }
            }

            // Ensure handlers are present first
            PrepExceptionHandlers();
            
            try
            {
                // Registered before settings and the other services are touched, so assemblies
                // they pull in can already go through the resolver.
                AssemblyResolver.RegisterAssemblyResolver();

                Settings.Load();

                // Enable TLS 1.1 and 1.2 for better security
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Get the SSMS window handle, to support using it as the parent for the Windows Credential Manager dialogs.
                var win = new NativeWindow();
                win.AssignHandle((IntPtr)applicationObject.MainWindow.HWnd);
                // Only a non-zero handle is handed to Common.
                if (win.Handle != IntPtr.Zero)
                {
                    Common.SetSsmsWindowHandle(win);
                }

                // This inner try catches only TypeLoadException, so a toast library that fails to
                // load produces a warning and the database and connection steps still run; any
                // other exception goes to the outer catch and skips them.
                try
                {
                    Notify.Init();

                    Notify.ShowIfAvailable(TriggerEventType.Startup);
                }
                catch (TypeLoadException ex)
                {
                    ExceptionHandler.Warn(ex, "toast-init-type-load-failed");
                }

                DatabaseContext.Init();

                ConnectionInfo.Init();

                // HadFirstRun is set and saved once; later startups skip the save.
                if (!Settings.CurrentSettings.HadFirstRun)
                {
                    Settings.CurrentSettings.HadFirstRun = true;
                    Settings.Save();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(
                    ex,
                    nameof(RunStartupTasks)
                );
            }
        }

        public static void RunShutdownTasks()
        {
            try
            {
                Notify.Shutdown();
                DatabaseContext.Shutdown();

                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Exit);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(
                    ex,
                    nameof(RunShutdownTasks)
                );
            }
        }

        /// <summary>
        /// Every dispatcher exception is warned about. Only one whose Source starts with WelraVex
        /// is marked handled and logged, so WPF stops treating the app's own exceptions as
        /// unhandled while others keep their default handling.
        /// </summary>
        private static void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var ex = e?.Exception;
            try
            {
                ExceptionHandler.Warn(ex, "C_DUE Exception", $"Source: {ex?.Source}  Handled? {e?.Handled}", true);

                if (e?.Exception?.Source?.StartsWith("WelraVex") == true)
                {
                    e.Handled = true;

                    ExceptionHandler.Log(
                        e.Exception, nameof(Current_DispatcherUnhandledException)
                    );
                }

            }
            catch (Exception)
            {
                // If the full handler itself throws, the minimal logger is the fallback.
                ExceptionHandler_Minimal.LogSafely(
                    e?.Exception,
                    nameof(Current_DispatcherUnhandledException)
                );
            }
        }

        /// <summary>
        /// ExceptionObject is typed object, so a thrown value that is not an Exception gets a
        /// warning naming its runtime type instead. The last argument to Log is whether the
        /// exception's Source starts with WelraVex.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (e?.ExceptionObject is Exception exCast)
                {
                    ExceptionHandler.Log(
                        exCast,
                        nameof(CurrentDomain_UnhandledException),
                        null,
                        exCast.Source?.StartsWith("WelraVex") == true
                    );
                }
                else
                {
                    ExceptionHandler.Warn(
                        new Exception($"Unhandled exception of type: {e?.ExceptionObject?.GetType().FullName ?? "null"}"), nameof(CurrentDomain_UnhandledException) + "_NoType", null, true
                    );

                }
            }
            catch (Exception)
            {
                if (e?.ExceptionObject is Exception ex1)
                {
                    ExceptionHandler_Minimal.LogSafely(
                        ex1,
                        nameof(CurrentDomain_UnhandledException)
                    );
                }
                else
                {
                    // Tells null event args, a null object and a non-Exception type apart, so the
                    // minimal logger still records which case occurred.
                    string typeName = "totally unknown";
                    if (e == null)
                    {
                        typeName = "null event args";
                    }
                    else if (e.ExceptionObject == null)
                    {
                        typeName = "null ExceptionObject";
                    }
                    else
                    {
                        typeName = e?.ExceptionObject?.GetType()?.FullName ?? "null type";
                    }

                    ExceptionHandler_Minimal.LogSafely(
                        new Exception($"Unhandled exception of type: {typeName}"),
                        nameof(CurrentDomain_UnhandledException)
                    );
                }
            }
        }

        /// <summary>
        /// WinForms thread exceptions go straight to the minimal logger, without the full handler.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ExceptionHandler_Minimal.LogSafely(
                e?.Exception,
                nameof(Application_ThreadException)
            );
        }
    }
}
