using System;
using System.Runtime.CompilerServices;

namespace WelraVex
{
	/// <summary>
	/// Fluent forms of the ExceptionHandler calls, e.g. ex.Log() inside a catch block.
	/// </summary>
	internal static class ExceptionExtensions
	{
		/// <summary>
		/// Logs the exception; with handle set the user is also shown the error dialog. Without a
		/// context the calling member's name is used.
		/// </summary>
		public static void Log(this Exception ex, [CallerMemberName] string context = null, string connectionString = null, bool handle = true)
		{
			ExceptionHandler.Log(ex, context, connectionString, alertUser: handle);
		}

		public static void LogSilently(this Exception ex, string context)
		{
			ExceptionHandler.LogSilently(ex, context);
		}

		public static void Warn(this Exception ex, string id)
		{
			ExceptionHandler.Warn(ex, id);
		}

		public static void LogDebug(this string message, [CallerMemberName] string context = null)
		{
			ExceptionHandler.LogDebug(message, context);
		}
	}
}
