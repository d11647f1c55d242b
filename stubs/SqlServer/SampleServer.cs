// Stand-in for installing SQL Server and its sample databases: builds a server of the SQLite-backed stand-in
// (Engine.cs) from seed.sql, which this assembly embeds. Sections of seed.sql: "-- @catalog" runs in every database
// file, "-- @database <name>" makes <name>.sqlite and lists it in master's sys.databases.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	public static class SampleServer
	{
		public const string DefaultEdition = "Developer Edition (64-bit)";

		/// <summary>(Re)makes server <paramref name="serverName"/> under <paramref name="folder"/> (default: the data
		/// folder of Engine.cs); its SERVERPROPERTY('Edition') is <paramref name="edition"/>. Returns the server's folder.</summary>
		public static string Create(string folder = null, string serverName = "localhost", string edition = DefaultEdition)
		{
			var dir = Path.Combine(folder ?? Engine.DataFolder, Engine.FileName(serverName));
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			string seed;
			using (var s = typeof(SampleServer).Assembly.GetManifestResourceStream("SqlServer.seed.sql"))
			using (var r = new StreamReader(s))
				seed = r.ReadToEnd();
			var sections = Regex.Split(seed, @"^-- @", RegexOptions.Multiline).Skip(1)
				.Select(x => (head: x.Substring(0, x.IndexOf('\n')).Trim(), sql: x.Substring(x.IndexOf('\n')))).ToList();
			var catalog = sections.First(x => x.head == "catalog").sql;
			var ids = new Dictionary<string, int> { ["master"] = 1, ["tempdb"] = 2, ["model"] = 3, ["msdb"] = 4 };
			int next = 5;
			foreach (var (head, sql) in sections.Where(x => x.head.StartsWith("database ")))
			{
				var name = head.Substring("database ".Length).Trim();
				Execute(Path.Combine(dir, Engine.FileName(name) + ".sqlite"), catalog + sql);
				Execute(Path.Combine(dir, "master.sqlite"), "INSERT INTO \"sys.databases\" (database_id, name) VALUES (@id, @name)",
					("@id", ids.TryGetValue(name, out var id) ? id : next++), ("@name", name));
			}
			Execute(Path.Combine(dir, "master.sqlite"), "INSERT OR REPLACE INTO \"standin.server_properties\" (name, value) VALUES ('Edition', @edition)", ("@edition", edition));
			return dir;
		}

		static void Execute(string file, string sql, params (string name, object value)[] parameters)
		{
			using var conn = new SqliteConnection($"Data Source={file}");
			conn.Open();
			using var cmd = new SqliteCommand(sql, conn);
			foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
			cmd.ExecuteNonQuery();
		}
	}
}
