using System;
using System.Diagnostics;
using System.IO;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using WelraVex.Database;

namespace WelraVex.Tests
{
	/// <summary>What the tests share: the SQL Server stand-in's sample server, and repositories made with the
	/// command-line git/svn tools (the code under test reaches them by URL, as it would a remote).</summary>
	internal static class Fixtures
	{
		private static readonly object SampleLock = new();
		private static bool _sampleMade;

		public const string Server = "localhost";

		/// <summary>A freshly made sample server per test that wants to change objects; others share the first one.</summary>
		public static void NewSampleServer()
		{
			lock (SampleLock)
			{
				SqlServerStandIn.SampleServer.Create();
				_sampleMade = true;
			}
		}

		/// <summary>The DatabaseContext of a sample database, loaded as the add-in loads one from an Object Explorer node.</summary>
		public static DatabaseContext Db(string database = "SalesDb", string server = Server)
		{
			lock (SampleLock)
			{
				if (!_sampleMade)
					NewSampleServer();
			}
			return DatabaseContext.Load(new Urn($"Server[@Name='{server}']/Database[@Name='{database}']"), $"Data Source={server};Initial Catalog={database};Integrated Security=True");
		}

		/// <summary>Runs a program and returns its standard output; a non-zero exit code throws with its error output.</summary>
		public static string Run(string program, string arguments, string workingDirectory = null)
		{
			var psi = new ProcessStartInfo(program, arguments)
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
				WorkingDirectory = workingDirectory ?? TestEnvironment.Root,
			};
			using var p = Process.Start(psi);
			var output = p.StandardOutput.ReadToEndAsync();
			var error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0)
				throw new InvalidOperationException($"{program} {arguments} failed ({p.ExitCode}): {error}");
			return output.Result;
		}

		/// <summary>A bare Git repository with one commit on <paramref name="branch"/>; returns its path.</summary>
		public static string NewGitRemote(string branch = "main")
		{
			var bare = TestEnvironment.NewFolder("remote") + ".git";
			Run("git", $"init --bare -q -b {branch} \"{bare}\"");
			var work = TestEnvironment.NewFolder("seed");
			Run("git", $"clone -q \"{bare}\" \"{work}\"");
			File.WriteAllText(Path.Combine(work, "README.md"), "repository\n");
			Run("git", "-c user.name=Seed -c user.email=seed@example.invalid add README.md", work);
			Run("git", $"-c user.name=Seed -c user.email=seed@example.invalid commit -q -m init", work);
			Run("git", $"push -q origin HEAD:{branch}", work);
			return bare;
		}

		/// <summary>A new Subversion repository with trunk/branches/tags; returns its file:// URL of trunk.</summary>
		public static string NewSvnRepository()
		{
			var path = TestEnvironment.NewFolder("svnrepo");
			Run("svnadmin", $"create \"{path}\"");
			var url = new Uri(path).AbsoluteUri;
			Run("svn", $"mkdir -q -m layout \"{url}/trunk\" \"{url}/branches\" \"{url}/tags\"");
			return url + "/trunk/";
		}
	}
}
