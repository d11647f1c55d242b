using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace WelraVex.Tests
{
	/// <summary>
	/// Runs before any test touches the add-in: every folder the add-in, the SQL Server stand-in and svn use goes to a
	/// fresh temporary home, and the host's cmd.exe/notepad.exe stand-ins go on PATH.
	/// </summary>
	internal static class TestEnvironment
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "welravex-tests-" + Guid.NewGuid().ToString("N"));

		[ModuleInitializer]
		internal static void Init()
		{
			Directory.CreateDirectory(Root);
			Environment.SetEnvironmentVariable("HOME", Root);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
			Environment.SetEnvironmentVariable("WELRAVEX_SQL_DATA", Path.Combine(Root, "sql"));
			Environment.SetEnvironmentVariable("GIT_CONFIG_NOSYSTEM", "1");
			var standIns = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-ins");
			Environment.SetEnvironmentVariable("PATH", standIns + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		}

		/// <summary>A new empty folder under the test home.</summary>
		public static string NewFolder(string name)
		{
			var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(path);
			return path;
		}
	}
}
