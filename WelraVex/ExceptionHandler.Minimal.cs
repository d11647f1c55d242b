/*
 * Records an exception in three stages, each inside its own try block, so a throw in one does not
 * stop the next: it appends to a crash log file, sends it to telemetry, then shows a message box.
 * The file write is serialized by a static lock. Messages only appear when alertUser is true, and
 * the log stage is skipped when writeToLogFile is false.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WelraVex.Telemetry;

namespace WelraVex
{
	internal static class ExceptionHandler_Minimal
	{
		/// <summary>
		/// Logs exceptions without the rest of the ExceptionHandler class to allow some things (like the Settings class) to be excluded to avoid circular references
		/// </summary>
		public static void LogSafely(Exception exception, string context, bool alertUser = true, bool writeToLogFile = true)
		{
			// Every message path goes through this helper, so setting alertUser to false silences
			// all of them, including the error reports.
			void ShowMessage(string message)
			{
				if (alertUser)
				{
					MessageBox.Show(message, $"WelraVex Alert", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			try
			{
				if (writeToLogFile)
				{
					// The shared lock stops concurrent callers from interleaving lines in the same
					// crash log.
					lock (_lockCrashLog)
					{
						// Creates the log folder if it is missing, so the first append does not
						// fail.
						Directory.CreateDirectory(Common.LogDir);
						File.AppendAllText(Path.Combine(Common.LogDir, "crash.log"), context + " | " + (exception?.ToString() ?? "Null exception") + Environment.NewLine);
						// The inner exception gets its own line tagged (inner); a null exception
						// is written as the text Null exception.
						if (exception?.InnerException is not null)
						{
							File.AppendAllText(Path.Combine(Common.LogDir, "crash.log"), context + " | (inner) " + (exception.InnerException?.ToString() ?? "Null exception") + Environment.NewLine);
						}
					}
				}
			}
			catch (Exception e)
			{
				try
				{
					// Logging failed, so it tries to tell the user, then falls back to a shorter
					// message if that also throws.
					ShowMessage("An exception was encountered while logging an exception: " + Environment.NewLine + Environment.NewLine + e?.ToString());
				}
				catch (Exception)
				{
					try
					{
						ShowMessage("Encountered an exception while showing a message about an exception encountered while logging an exception");
					}
					catch (Exception)
					{
						//give up at this point
					}
				}
			}

			try
			{
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.Debug, context + " | " + (exception?.ToString() ?? "Null exception"));
				// The crash report needs an exception object, so a null exception only reaches the
				// debug log.
				if (exception is not null)
				{
					Telemetry.Telemetry.LogCrash(exception, new CommonProperties(context));
				}
			}
			catch (Exception)
			{
				//ignored
			}

			try
			{
				ShowMessage("Encountered a fatal exception (" + context + "): " + Environment.NewLine + Environment.NewLine + exception?.ToString());
			}
			catch (Exception)
			{
				try
				{
					ShowMessage("Encountered an exception while showing a message about an exception");
				}
				catch (Exception)
				{
					//give up at this point
				}
			}
		}

		private static readonly object _lockCrashLog = new object();
	}
}
