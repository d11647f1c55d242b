using System;
using System.Runtime.CompilerServices;

namespace WelraVex
{
	/// <summary>
	/// Provides methods for fluent exception handling
	/// </summary>
	internal static class FluentException
	{
		/// <summary>
		/// Runs the given action with pre-configured exception handling
		/// </summary>
		public static void CatchAll(Action action, bool alertUser = true, bool sendTelemetry = true, bool writeToLogFile = true, [CallerMemberName] string callerName = nameof(CatchAll))
		{
			// Exceptions are logged and swallowed, and the caller carries on. callerName is filled
			// with the calling member's name.
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, context: callerName,
					alertUser: alertUser,
					sendTelemetry: sendTelemetry,
					writeToLogFile: writeToLogFile);
			}
		}

		/// <summary>
		/// Runs the given action with pre-configured exception handling and a return value
		/// </summary>
		public static T CatchAll<T>(Func<T> action, T defaultValue = default, bool alertUser = true, bool sendTelemetry = true, bool writeToLogFile = true, [CallerMemberName] string callerName = nameof(CatchAll))
		{
			try
			{
				return action();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, context: callerName,
					alertUser: alertUser,
					sendTelemetry: sendTelemetry,
					writeToLogFile: writeToLogFile);
				// This is default(T) unless a value is given, so a caller cannot tell a failure
				// from a genuine default result.
				return defaultValue;
			}
		}
	}
}
