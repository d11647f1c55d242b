// Stand-in for a SQL Server instance, under the SMO stand-in in this folder: SQL Server can't run here, so each
// database is one SQLite file (Mono.Data.Sqlite) holding the catalog tables and views the add-in reads (sys.objects,
// sys.sql_modules, ...), and the add-in's T-SQL runs there as written, after the few rewrites SQLite needs.
//
// Data folder: environment variable WELRAVEX_SQL_DATA, default <LocalApplicationData>/WelraVex/SqlServerStandIn.
// Layout: <data>/<server>/<database>.sqlite, server name in lower case ("." and "(local)" mean localhost).
//   master.sqlite: sys.databases, sys.availability_groups_cluster, sys.availability_databases_cluster and
//                  "standin.server_properties" (name, value): what SERVERPROPERTY() answers (Edition, ...).
//   msdb.sqlite:   SQL Server Agent jobs (dbo.sysjobs, dbo.sysjobsteps).
// When the data folder is missing or empty, the sample server "localhost" is made from seed.sql (SampleServer).
// Rewrites: [db].sys.x / db.dbo.x -> the database file attached as "db" and its table "sys.x"; sys.x -> "sys.x";
// N'..' -> '..'. SERVERPROPERTY(name) and GETUTCDATE() are registered SQLite functions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal static class Engine
	{
		static readonly object _lock = new object();
		[ThreadStatic] static Dictionary<string, object> _serverProperties;

		static Engine()
		{
			SqliteFunction.RegisterFunction(typeof(ServerPropertyFunction));
			SqliteFunction.RegisterFunction(typeof(GetUtcDateFunction));
		}

		public static string DataFolder => Environment.GetEnvironmentVariable("WELRAVEX_SQL_DATA") is { Length: > 0 } d ? d
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraVex", "SqlServerStandIn");

		internal static string FileName(string name) =>
			new string(name.ToLowerInvariant().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' || c == '/' ? '_' : c).ToArray());

		/// <summary>The server's folder; null when no such server exists. Makes the sample server in an empty data folder.</summary>
		public static string ServerFolder(string server)
		{
			var name = server is null or "." or "(local)" ? "localhost" : server;
			lock (_lock)
				if (!Directory.Exists(DataFolder) || !Directory.EnumerateFileSystemEntries(DataFolder).Any())
					SampleServer.Create(DataFolder);
			var dir = Path.Combine(DataFolder, FileName(name));
			return File.Exists(Path.Combine(dir, "master.sqlite")) ? dir : null;
		}

		/// <summary>The file of a database, matched without regard to case; null when the database does not exist.</summary>
		static string DatabaseFile(string serverDir, string database) =>
			Directory.EnumerateFiles(serverDir, "*.sqlite").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), FileName(database ?? "master"), StringComparison.OrdinalIgnoreCase));

		/// <summary>Runs T-SQL in a database of a server, one table per result set.</summary>
		public static DataSet Query(string server, string database, string sql, params (string name, object value)[] parameters)
		{
			var ds = new DataSet();
			Run(server, database, sql, parameters, cmd => { using var a = new SqliteDataAdapter(cmd); a.Fill(ds); });
			return ds;
		}

		public static DataTable Table(string server, string database, string sql, params (string, object)[] parameters) =>
			Query(server, database, sql, parameters).Tables[0];

		public static int NonQuery(string server, string database, string sql)
		{
			int n = 0;
			Run(server, database, sql, new (string, object)[0], cmd => n = cmd.ExecuteNonQuery());
			return n;
		}

		static void Run(string server, string database, string sql, (string name, object value)[] parameters, Action<SqliteCommand> run)
		{
			var dir = ServerFolder(server) ?? throw new ConnectionFailureException($"Failed to connect to server {server}.");
			var main = DatabaseFile(dir, database) ?? throw Failure(911, $"Database '{database}' does not exist. Make sure that the name is entered correctly.", server);
			try
			{
				using var conn = new SqliteConnection($"Data Source={main}");
				conn.Open();
				var attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "main" };
				string Attach(string db)
				{
					if (string.Equals(FileName(db), Path.GetFileNameWithoutExtension(main), StringComparison.OrdinalIgnoreCase)) return "main";
					if (attached.Add(db))
					{
						using var a = new SqliteCommand("ATTACH DATABASE @f AS " + Quote(db), conn);
						a.Parameters.AddWithValue("@f", DatabaseFile(dir, db) ?? throw Failure(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.", server));
						a.ExecuteNonQuery();
					}
					return Quote(db);
				}
				Attach("master");
				var text = Rewrite(sql, Attach);
				if (text.IndexOf("serverproperty", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					using var p = new SqliteCommand($"SELECT name, value FROM {Attach("master")}.\"standin.server_properties\"", conn);
					using var r = p.ExecuteReader();
					_serverProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
					while (r.Read()) _serverProperties[r.GetString(0)] = r.GetValue(1);
				}
				using var cmd = new SqliteCommand(text, conn);
				foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
				run(cmd);
			}
			catch (SqliteException e)
			{
				var m = Regex.Match(e.Message, @"no such (table|column): (\S+)");
				throw !m.Success ? Failure(102, e.Message, server, e)
					: m.Groups[1].Value == "table" ? Failure(208, $"Invalid object name '{m.Groups[2].Value}'.", server, e)
					: Failure(207, $"Invalid column name '{m.Groups[2].Value}'.", server, e);
			}
		}

		static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

		static readonly string Part = @"(?:\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*""|[A-Za-z_#][\w#$]*)";
		static readonly Regex Token = new Regex(@"N?'(?:[^']|'')*'|--[^\n]*|/\*.*?\*/|" + Part + @"(?:\s*\.\s*" + Part + ")*", RegexOptions.Singleline);

		static string Unquote(string part) => part[0] == '[' ? part.Substring(1, part.Length - 2).Replace("]]", "]")
			: part[0] == '"' ? part.Substring(1, part.Length - 2).Replace("\"\"", "\"") : part;

		/// <summary>The rewrites SQLite needs: three-part names to attached databases, sys./dbo. names to the catalog tables, N'..' literals.</summary>
		internal static string Rewrite(string sql, Func<string, string> attach) => Token.Replace(sql, m =>
		{
			var t = m.Value;
			if (t.StartsWith("N'")) return t.Substring(1);
			if (t[0] == '\'' || t.StartsWith("--") || t.StartsWith("/*")) return t;
			var parts = Regex.Matches(t, Part).Cast<Match>().Select(x => Unquote(x.Value)).ToArray();
			if (parts.Length == 3) return attach(parts[0]) + "." + Quote(parts[1] + "." + parts[2]);
			if (parts.Length == 2 && new[] { "sys", "dbo" }.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
				return Quote(parts[0].ToLowerInvariant() + "." + parts[1]);
			return t;
		});

		/// <summary>SMO's error for a failed batch, with a SqlException (its Number as SQL Server gives it) inside where one can be made.</summary>
		internal static ExecutionFailureException Failure(int number, string message, string server, Exception cause = null)
		{
			Exception inner;
			try
			{
				const BindingFlags nonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
				var errors = Activator.CreateInstance(typeof(SqlErrorCollection), true);
				var ctor = typeof(SqlError).GetConstructors(nonPublic).Where(c => c.GetParameters().Length >= 7).OrderBy(c => c.GetParameters().Length).First();
				var args = ctor.GetParameters().Select((p, i) => i switch
				{
					0 => number, 1 => (byte)1, 2 => (byte)16, 3 => server, 4 => message, 5 => "", 6 => 1,
					_ => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null
				}).ToArray();
				typeof(SqlErrorCollection).GetMethod("Add", nonPublic).Invoke(errors, new[] { ctor.Invoke(args) });
				inner = (Exception)typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, null,
					new[] { typeof(SqlErrorCollection), typeof(string) }, null).Invoke(null, new[] { errors, "16.00.1000" });
			}
			catch (Exception)
			{
				inner = new DataException(message, cause);
			}
			return new ExecutionFailureException("An exception occurred while executing a Transact-SQL statement or batch.", inner);
		}

		[SqliteFunction(Name = "serverproperty", Arguments = 1, FuncType = FunctionType.Scalar)]
		sealed class ServerPropertyFunction : SqliteFunction
		{
			public override object Invoke(object[] args) =>
				_serverProperties != null && _serverProperties.TryGetValue(args[0]?.ToString() ?? "", out var v) ? v : null;
		}

		[SqliteFunction(Name = "getutcdate", Arguments = 0, FuncType = FunctionType.Scalar)]
		sealed class GetUtcDateFunction : SqliteFunction
		{
			public override object Invoke(object[] args) => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
		}
	}
}
