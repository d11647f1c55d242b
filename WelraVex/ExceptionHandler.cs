/*
 * Records exceptions and warnings for the add-in by sending telemetry, appending entries to
 * error.log or warning.log under the log directory, and optionally showing an error dialog. Warn
 * writes one line per exception. Log builds a sectioned report with system, licensing, optional
 * server and exception-chain details. Log is guarded by a static lock taken with a short timeout,
 * so concurrent or nested calls return early instead of waiting. Failures inside Warn and Log are
 * handed to ExceptionHandler_Minimal rather than rethrown, and ExceptionHandlerILogger routes
 * ILogger calls into Log without a dialog.
 */
using EnvDTE80;
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using System.Linq;
using System.Collections;
using Framework;
using SqlWorkbench.Interfaces;

namespace WelraVex
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Both paths are fixed when the class is initialised, from Common.LogDir.
        /// </summary>
        public static readonly string ErrorLogFile = Path.Combine(Common.LogDir, "error.log");
        public static readonly string WarnLogFile = Path.Combine(Common.LogDir, "warning.log");

        /// <summary>
        /// Telemetry is sent on every call. The file is written only when writeToLogFile is set, as
        /// CredentialStore does for its fallback warnings.
        /// </summary>
        public static void Warn(Exception ex, string id, string info = null, bool writeToLogFile = false)
        {

            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, new WarningProperties(id, ex.Message)
                {
                    Info = info,
                });

                if (writeToLogFile)
                {
                    // AppendAllText fails when the directory is missing, and CreateDirectory does
                    // nothing when it already exists.
                    Directory.CreateDirectory(Common.LogDir);

                    File.AppendAllText(WarnLogFile, GetLogMessage(ex, info));

                    // Traverse inner exceptions
                    if (ex.InnerException != null)
                        File.AppendAllText(WarnLogFile, GetLogMessage(ex.InnerException, info));
                }


            }
            catch (Exception catchex)
            {
                // Any failure, including one in telemetry, falls back to the minimal logger for
                // both the original exception and the one raised while logging it.
                ExceptionHandler_Minimal.LogSafely(ex, id, alertUser: false, writeToLogFile: writeToLogFile);
                ExceptionHandler_Minimal.LogSafely(catchex, nameof(Warn), alertUser: false, writeToLogFile: writeToLogFile);
            }
        }

        private static string GetLogMessage(Exception ex, string info = null)
        {
            // Stack trace line breaks become '|' so the trace does not split the entry across
            // lines. A null stack trace or null info leaves that slot empty.
            return String.Format("{0}: {1} {2} ({3})", DateTime.Now, ex.Message, info, ex.StackTrace?.Replace(Environment.NewLine, "|")) + Environment.NewLine;
        }

        /// <summary>
        /// Same as Log but never shows the dialog; the file and telemetry default to on.
        /// </summary>
        public static void LogSilently(Exception ex, string context = null, bool writeToLogFile = true, bool sendTelemetry = true) => Log(ex, context, alertUser: false, sendTelemetry: sendTelemetry, writeToLogFile: writeToLogFile);

        /// <summary>
        /// This is the main logging function for errors/exceptions that occur in the addin.
        /// The parameters indicate whether or not to alert the user via the included ErrorDialog, and whether or not to write this error to the error log or just display it. The parameters should be self-explanatory.
        /// * Logging functions should not throw exceptions; However, they must be nonblocking, including ensuring no locks or infinite loops are encountered.
        /// * Reentrancy is a concern in this function. It would be better to minimize the code in this function which could encounter another exception recursively.
        /// </summary>
        public static void Log(Exception ex, string context = null, string connectionString = null, bool alertUser = true, bool sendTelemetry = true, bool writeToLogFile = true)
        {
            try
            {
                // Crash telemetry is sent before the lock is tried, so nested or concurrent calls
                // that return early still report it.
                if (sendTelemetry)
                    Telemetry.Telemetry.LogCrash(ex);
                // The wait for the lock is capped at 10 ms. A nested or concurrent call gives up
                // rather than blocking or recursing. The lock is re-entrant, so a nested call on the
                // same thread (e.g. from the error dialog this call shows) is told apart first.
                var nested = Monitor.IsEntered(lockObject);
                // On the nested path TryEnter succeeds a second time. The early return still runs
                // the outer finally, which releases that extra hold.
                if (!Monitor.TryEnter(lockObject, TimeSpan.FromMilliseconds(10)) || nested)
                    return;

                if (sendTelemetry)
                {
                    // ex may be null here. The null-conditional calls then log only the context
                    // and separators.
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, context + ": " + ex?.GetType()?.Name + ": " + (ex != null ? ex.Message : null));
                    if (ex?.InnerException != null)
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, context + ": " + ex.InnerException.GetType()?.Name + "(i): " + ex.InnerException.Message);

                    if (ex?.InnerException?.InnerException != null)
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, context + ": " + ex.InnerException.InnerException.GetType()?.Name + "(i2): " + ex.InnerException.InnerException.Message);
                }
                try
                {
                    // Returning here still runs the inner finally, so the dialog is shown even
                    // when nothing is written to the file.
                    if (!writeToLogFile)
                        return;
                    var log = new System.Text.StringBuilder();

                    log.Append(DateTime.Now.ToString()).Append(" -- Exception in ").Append(context ?? "unidentified module").AppendLine();
                    log.AppendLine();
                    log.AppendLine("--System Information--");
                    log.Append("OS Version: ").Append(Environment.OSVersion).AppendLine();
                    log.Append("64-bit OS: ").Append(Environment.Is64BitOperatingSystem).AppendLine();
                    log.Append("64-bit Process: ").Append(Environment.Is64BitProcess).AppendLine();
                    log.Append(".NET Framework version: ").Append(Environment.Version).AppendLine();
                    log.Append("RAM Usage: ").Append(Environment.WorkingSet).AppendLine();
                    log.Append("PF Usage: ").Append(Environment.SystemPageSize).AppendLine();

                    if (Environment.HasShutdownStarted)
                        log.AppendLine("System shutting down");

                    log.AppendLine();
                    log.AppendLine("--IDE Information--");

                    try
                    {
                        // Throwing skips reading the license model when the context mentions the
                        // keyfile. The catch then records this message in its place.
                        if (context?.Contains("Keyfile") == true) throw new Exception("Error is regarding the keyfile");
                        log.Append("License: ").Append(LicenseModel.Instance.LicenseDescription).Append(" Key: ").Append(LicenseModel.Instance.Key).AppendLine();
                    }
                    catch (Exception ex2)
                    {
                        log.AppendLine("Error retrieving licensing: " + ex2.Message);
                    }

                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        try
                        {
                            // Each query opens its own connection through MsSql. The first failure
                            // skips the remaining lines and records the innermost exception's
                            // message.
                            log.Append("Server Version: ").AppendLine(GetSqlServerVersion(connectionString));
                            log.Append("Server Edition: ").AppendLine(GetSqlServerEdition(connectionString));
                            log.Append("Server Collation: ").AppendLine(GetSqlServerCollation(connectionString));
                        }
                        catch (Exception serverInfoEx)
                        {
                            try
                            {
                                log.Append("Unable to retrieve server information: ").Append(serverInfoEx.GetInnermostException().Message).AppendLine();
                            }
                            catch (Exception) { }
                        }
                    }

                    log.AppendLine();
                    log.AppendLine("--Exception Information--");

                    var limit = 10;
                    var current = ex;
                    // Writes at most ten levels of the chain. A chain of three leaves limit at 6.
                    // It falls below 1 once nine or more levels are written, because the check
                    // that ends the loop also decrements it.
                    while (limit-- > 0 && current != null)
                    {
                        if (current is AggregateException)
                        {
                            // Flatten merges nested AggregateExceptions. The loop then continues
                            // through the flattened exception's InnerException, which is its first
                            // inner exception.
                            current = (current as AggregateException).Flatten();
                        }

                        log.AppendLine(current.ToString());

                        if (current.Data?.Count > 0)
                        {
                            log.AppendLine("- Data:");
                            // Exception.Data is a non-generic IDictionary, so its entries come out
                            // as DictionaryEntry.
                            foreach (DictionaryEntry dictEntry in current.Data)
                            {
                                log.Append(dictEntry.Key).Append(": ").Append(dictEntry.Value).AppendLine();
                            }
                        }

                        if (current.InnerException != null)
                            log.AppendLine("- Inner exception:");

                        current = current.InnerException;
                    }

                    if (limit < 1)
                        log.AppendLine("- Additional inner exceptions omitted");

                    log.AppendLine();
                    log.AppendLine("**************************************************************");
                    log.AppendLine();

                    Directory.CreateDirectory(Common.LogDir);

                    File.AppendAllText(ErrorLogFile, log.ToString());
                }
                catch (Exception catchex)
                {
                    // The logging failure is reported first, then the original exception, both
                    // through the minimal logger.
                    ExceptionHandler_Minimal.LogSafely(catchex, "Log Catchall", alertUser: alertUser, writeToLogFile: writeToLogFile);
                    ExceptionHandler_Minimal.LogSafely(ex, context, alertUser: alertUser, writeToLogFile: writeToLogFile);
                }
                finally
                {
                    if (alertUser)
                    {
                        // The lock is still held here; the outer finally releases it only after
                        // this call returns.
                        ErrorDialog.ShowDialog(new State(ErrorContext.Logger, Common.SsmsWindowHandle, ex, null, false));
                    }
                }
            }
            catch (Exception catchex)
            {
                // This function should never throw an exception
                ExceptionHandler_Minimal.LogSafely(catchex, "Log Catch-all", alertUser: alertUser, writeToLogFile: writeToLogFile);
                ExceptionHandler_Minimal.LogSafely(ex, context, alertUser: alertUser, writeToLogFile: writeToLogFile);
            }
            finally
            {
                try
                {
                    // When TryEnter timed out, this thread holds no lock, so Exit throws
                    // SynchronizationLockException, which is ignored. Otherwise one hold is
                    // released.
                    Monitor.Exit(lockObject);
                }
                catch (SynchronizationLockException) { }
                catch (Exception exitEx)
                {
                    ExceptionHandler_Minimal.LogSafely(exitEx, "Log Monitor.Exit", alertUser: alertUser, writeToLogFile: writeToLogFile);
                }
            }
        }

        /// <summary>
        /// This is for debugging purposes only.
        /// </summary>
        public static void LogDebug(string message, string context, DTE2 dte = null, string connectionString = null)
        {
        }

        /// <summary>
        /// A supplied DatabaseContext answers from its stored value without a query. Log passes
        /// none, so calls from Log always query the server.
        /// </summary>
        internal static string GetSqlServerVersion(string connectionString, DatabaseContext dbCtx = null)
        {
            if (dbCtx != null)
            {
                return dbCtx.ServerVersion;
            }

            var mssql = new SSMSAddin.Database.MsSql.MsSql(connectionString, null);
            var ds = mssql.ExecuteDataSet("SELECT serverproperty('ProductVersion')");
            // Reads the first column of the first row. An empty result throws, and Log catches
            // that and records it.
            return ds.Tables[0].Rows[0].ItemArray[0].ToString();
        }

        internal static string GetSqlServerCollation(string connectionString)
        {
            var mssql = new SSMSAddin.Database.MsSql.MsSql(connectionString, null);
            var ds = mssql.ExecuteDataSet("SELECT serverproperty('Collation')");
            return ds.Tables[0].Rows[0].ItemArray[0].ToString();
        }

        internal static string GetSqlServerEdition(string connectionString, DatabaseContext dbCtx = null)
        {
            if (dbCtx != null)
            {
                return dbCtx.ServerEdition;
            }

            var mssql = new SSMSAddin.Database.MsSql.MsSql(connectionString, null);
            var ds = mssql.ExecuteDataSet("SELECT serverproperty('edition')");
            return ds.Tables[0].Rows[0].ItemArray[0].ToString();
        }

        /// <summary>
        /// Shared by all threads; only Log takes it.
        /// </summary>
        private static readonly object lockObject = new object();
    }


    public class ExceptionHandlerILogger : ILogger
    {
        /// <summary>
        /// The dte argument is ignored, and no dialog is shown.
        /// </summary>
        public void WriteLog(Exception ex, object dte, string context, string? connectionString = null)
        {
            ExceptionHandler.Log(ex, context, connectionString, alertUser: false, writeToLogFile: true);
        }
    }
}
