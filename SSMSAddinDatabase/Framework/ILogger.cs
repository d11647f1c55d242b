using System;

namespace Framework
{
	/// <summary>
	/// Where the framework reports exceptions it catches in menu handlers; dte is the add-in's DTE.
	/// </summary>
	public interface ILogger
	{
		void WriteLog(Exception ex, object dte, string context, string connectionString = null);
	}
}
