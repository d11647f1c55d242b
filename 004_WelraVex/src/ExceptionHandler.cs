/*
 * Records exceptions to telemetry and to log files. Warn sends a warning event and can append
 * one-line entries to warning.log. Log always sends crash telemetry first. Under a lock held for a
 * bounded wait, it then sends error events for up to three exception levels and appends a report
 * to error.log. The report covers the system, the IDE, licensing, optional SQL Server details and
 * the exception chain. Log can then show an error dialog. Failures inside either method fall back
 * to ExceptionHandler_Minimal.LogSafely. The SQL helpers query server properties, and the adapter
 * class routes Framework.ILogger calls into Log.
 */
using System;
using System.Collections;
using System.Text;
using EnvDTE80;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Telemetry;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using IO = System.IO;

namespace WelraVex
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Log appends its full reports here, and Settings also points the Git copy-log feature at
        /// this file.
        /// </summary>
        public static readonly String ErrorLogFile = IO.Path.Combine(Common.LogDir, "error.log");
        public static readonly String WarnLogFile = IO.Path.Combine(Common.LogDir, "warning.log");

        /// <summary>
        /// Used only by Log, so one report is built and written at a time. A caller that cannot
        /// take the lock within 10 ms returns without writing anything.
        /// </summary>
        private static readonly Object lockObject = new Object();

        /// <summary>
        /// Sends the warning to telemetry first. The file is written only when writeToLogFile is
        /// set, and then it gets one line for the exception and one for its direct inner exception;
        /// deeper levels are not written.
        /// </summary>
        public static void Warn(Exception ex, String id, String info = null, Boolean writeToLogFile = false)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Warning, new WarningProperties(id, ex.Message) { Info = info });

                if (writeToLogFile)
                {
                    IO.Directory.CreateDirectory(Common.LogDir);
                    IO.File.AppendAllText(WarnLogFile, GetLogMessage(ex, info));

                    if (ex.InnerException != null)
                        IO.File.AppendAllText(WarnLogFile, GetLogMessage(ex.InnerException, info));
                }
            }
            // Something went wrong, make sure we get whatever happened
            catch (Exception f)
            {
                // If telemetry or file writing throws, both the original warning and the new
                // failure go to the minimal logger, without alerting the user.
                ExceptionHandler_Minimal.LogSafely(ex, id, false, writeToLogFile);
                ExceptionHandler_Minimal.LogSafely(f, "Warn", false, writeToLogFile);
            }
        }

        /// <summary>
        /// Builds a single line by replacing stack-trace line breaks with '|', so a trace of "at A"
        /// and "at B" becomes "(at A|at B)". A null stack trace leaves empty parentheses.
        /// </summary>
        private static String GetLogMessage(Exception ex, String info = null) =>
            $"{DateTime.Now}: {ex.Message} {info} ({ex.StackTrace?.Replace(Environment.NewLine, "|")})";

        /// <summary>
        /// Wraps Log with no IDE object, no connection string and no dialog; file writing and
        /// telemetry still default to on.
        /// </summary>
        public static void LogSilently(Exception ex, String context, Boolean writeToLogFile = true, Boolean sendTelemetry = true) =>
            Log(ex, null, context, null, alertUser: false, sendTelemetry: sendTelemetry, writeToLogFile: writeToLogFile);

        /// <summary>
        /// alertUser decides whether the error dialog opens, sendTelemetry gates the per-level
        /// error events, and writeToLogFile gates the error.log report. The crash event is sent
        /// regardless of all three.
        /// </summary>
        public static void Log(Exception ex, DTE2 dte, String context, String connectionString = null, Boolean alertUser = true, Boolean sendTelemetry = true, Boolean writeToLogFile = true)
        {
            try
            {
                // Always send crash (Appcenter doesn't tally them as we do)
                Telemetry.Telemetry.LogCrash(ex, null);

                // Use TryEnter so that when called from other threads we can avoid deadlocking - someone else is clearly
                // handling messages exactly like this one, so we can safely bail
                if (!System.Threading.Monitor.TryEnter(lockObject, new TimeSpan(0, 0, 0, 0, 10)))
                    return;

                // Sends one event per level, down to the inner exception's inner exception. With a
                // null ex, the null-conditional operators produce a message such as "ctx: : ".
                if (sendTelemetry)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, context + ": " + ex?.GetType()?.Name + ": " + ex?.Message);

                    if (ex?.InnerException != null)
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, context + ": " + ex.InnerException.GetType()?.Name + "(i): " + ex.InnerException.Message);

                    if (ex?.InnerException?.InnerException != null)
                        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Error, context + ": " + ex.InnerException.InnerException.GetType()?.Name + "(i2): " + ex.InnerException.InnerException.Message);
                }

                try
                {
                    // Returning here still runs the finally below, so the dialog can appear even
                    // when nothing is written to the file.
                    if (!writeToLogFile)
                        return;

                    var sb = new StringBuilder();

                    sb.Append(DateTime.Now.ToString()).Append(" -- Exception in ").Append(context ?? "unidentified module").AppendLine();
                    sb.AppendLine();

                    sb.AppendLine("--System Information--");
                    sb.Append("OS Version: ").Append(Environment.OSVersion).AppendLine();
                    sb.Append("64-bit OS: ").Append(Environment.Is64BitOperatingSystem).AppendLine();
                    sb.Append("64-bit Process: ").Append(Environment.Is64BitProcess).AppendLine();
                    sb.Append(".NET Framework version: ").Append(Environment.Version).AppendLine();
                    sb.Append("RAM Usage: ").Append(Environment.WorkingSet).AppendLine();
                    sb.Append("PF Usage: ").Append(Environment.SystemPageSize).AppendLine();
                    if (Environment.HasShutdownStarted)
                        sb.AppendLine("System shutting down");
                    sb.AppendLine();

                    sb.AppendLine("--IDE Information--");
                    if (dte != null)
                    {
                        sb.Append("Name: ").Append(dte.FullName).AppendLine();
                        sb.Append("Version: ").Append(dte.Version).AppendLine();
                        sb.Append("Edition: ").Append(dte.Edition).AppendLine();
                        sb.Append("Locale: ").Append(dte.LocaleID).AppendLine();
                        sb.Append("Registry Root: ").Append(dte.RegistryRoot).AppendLine();
                        sb.Append("Display Mode: ").Append(dte.DisplayMode).AppendLine();
                        sb.Append("CLI Args: ").Append(dte.CommandLineArguments).AppendLine();
                    }
                    else
                        sb.AppendLine("IDE information unavailable");

                    try
                    {
                        // A context containing Keyfile skips reading LicenseModel.Instance, and
                        // the catch then writes "Error retrieving licensing: Error is regarding
                        // the keyfile".
                        if (context?.Contains("Keyfile") == true)
                            throw new Exception("Error is regarding the keyfile");

                        sb.Append("License: ")
                            .Append(LicenseModel.Instance.LicenseDescription)
                            .Append(" Key: ")
                            .Append(LicenseModel.Instance.Key)
                            .AppendLine();
                    }
                    catch (Exception e)
                    {
                        sb.AppendLine("Error retrieving licensing: " + e.Message);
                    }

                    // Each query builds its own MsSql for the connection string. The first failure
                    // stops the remaining queries, and only the innermost exception's message is
                    // recorded.
                    if (!String.IsNullOrEmpty(connectionString))
                    {
                        try
                        {
                            sb.Append("Server Version: ").AppendLine(GetSqlServerVersion(connectionString));
                            sb.Append("Server Edition: ").AppendLine(GetSqlServerEdition(connectionString));
                            sb.Append("Server Collation: ").AppendLine(GetSqlServerCollation(connectionString));
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                sb.Append("Unable to retrieve server information: ")
                                    .Append(e.GetInnermostException().Message)
                                    .AppendLine();
                            }
                            catch (Exception) { /* No more attempts */ }
                        }
                    }

                    sb.AppendLine();

                    sb.AppendLine("--Exception Information--");
                    // Caps the walk at ten exceptions: the post-decrement test lets exactly ten
                    // iterations pass, after which backstop is -1.
                    var backstop = 10;
                    for (var x = ex; backstop-- > 0 && x != null; x = x.InnerException)
                    {
                        // The flattened copy is printed in place of the original, and the walk
                        // then continues into the flattened copy's InnerException.
                        if (x is AggregateException)
                            x = (x as AggregateException).Flatten();

                        sb.AppendLine(x.ToString());

                        if (x.Data?.Count > 0)
                        {
                            sb.AppendLine("- Data:");

                            foreach (DictionaryEntry pair in x.Data)
                                sb.Append(pair.Key).Append(": ").Append(pair.Value).AppendLine();
                        }

                        if (x.InnerException != null)
                            sb.AppendLine("- Inner exception:");
                    }
                    // A chain that ends early leaves backstop at one or more; for example, three
                    // exceptions leave 6. Only a walk that used all ten passes reaches this note.
                    if (backstop < 1)
                        sb.AppendLine("- Additional inner exceptions omitted");

                    sb.AppendLine();
                    sb.AppendLine("**************************************************************");
                    sb.AppendLine();

                    IO.Directory.CreateDirectory(Common.LogDir);
                    IO.File.AppendAllText(ErrorLogFile, sb.ToString());
                }
                // If logging fails, we at least want to log this issue, and have the error dialog show something relevant
                catch (Exception f)
                {
                    // The logging failure is recorded before the original exception, so the log
                    // shows why the full report is missing.
                    ExceptionHandler_Minimal.LogSafely(f, "Log Catchall", alertUser, writeToLogFile);
                    ExceptionHandler_Minimal.LogSafely(ex, context, alertUser, writeToLogFile);
                }
                finally
                {
                    // Runs whether the report was written, skipped or failed; the dialog state
                    // receives Common.SsmsWindowHandle and the original exception.
                    if (alertUser)
                        ErrorDialog.ShowDialog(new State(ErrorContext.Logger, Common.SsmsWindowHandle, ex));
                }
            }
            catch (Exception f)
            {
                ExceptionHandler_Minimal.LogSafely(f, "Log Catch-all", alertUser, writeToLogFile);
                ExceptionHandler_Minimal.LogSafely(ex, context, alertUser, writeToLogFile);
            }
            finally
            {
                try
                {
                    // This also runs after the timeout return above, when the lock was never
                    // taken. Monitor.Exit then throws SynchronizationLockException, which is
                    // swallowed here.
                    System.Threading.Monitor.Exit(lockObject);
                }
                catch (System.Threading.SynchronizationLockException) { }
                catch (Exception f)
                {
                    ExceptionHandler_Minimal.LogSafely(f, "Log Monitor.Exit", alertUser, writeToLogFile);
                }
            }
        }

        public static void LogDebug(String message, String context, DTE2 dte = null, String connectionString = null)
        {
        }

        /// <summary>
        /// Returns the value cached on a DatabaseContext when one is given. Otherwise it runs a
        /// serverproperty query and reads the first cell of the first row. Log passes no context,
        /// so from there it always queries.
        /// </summary>
        internal static String GetSqlServerVersion(String connectionString, DatabaseContext dbCtx = null)
        {
            if (dbCtx != null)
                return dbCtx.ServerVersion;

            var db = new SSMSAddin.Database.MsSql.MsSql(connectionString);
            var ef = db.ExecuteDataSet("SELECT serverproperty('ProductVersion')");
            return ef.Tables[0].Rows[0].ItemArray[0].ToString();
        }

        /// <summary>
        /// Unlike the other two helpers, this one has no cached path and always queries.
        /// </summary>
        internal static String GetSqlServerCollation(String connectionString)
        {
            var db = new SSMSAddin.Database.MsSql.MsSql(connectionString);
            var ef = db.ExecuteDataSet("SELECT serverproperty('Collation')");
            return ef.Tables[0].Rows[0].ItemArray[0].ToString();
        }

        internal static String GetSqlServerEdition(String connectionString, DatabaseContext dbCtx = null)
        {
            if (dbCtx != null)
                return dbCtx.ServerEdition;

            var db = new SSMSAddin.Database.MsSql.MsSql(connectionString);
            var ef = db.ExecuteDataSet("SELECT serverproperty('edition')");
            return ef.Tables[0].Rows[0].ItemArray[0].ToString();
        }
    }

    /// <summary>
    /// Adapts Framework.ILogger to Log. The IDE object is passed on only when it is a DTE2 and is
    /// null otherwise, and the user is never alerted.
    /// </summary>
    public class ExceptionHandlerILogger : Framework.ILogger
    {
        public void WriteLog(Exception ex, Object dte, String context, String connectionString = null)
        {
            ExceptionHandler.Log(ex, dte != null && dte is DTE2 ? (DTE2)dte : null, context, connectionString, alertUser: false);
        }
    }
}
