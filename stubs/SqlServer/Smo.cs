// Stand-in for SMO (Microsoft.SqlServer.Management.Smo and .Smo.Agent): the served SMO needs Microsoft.Data.SqlClient,
// which dies under Mono. Server, databases and the objects SMOOperations scripts are read from the SQLite catalog of
// Engine.cs; Script() builds each object's CREATE script from it, in the shape SSMS gives. Only the members the
// add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo.Agent;
using SqlServerStandIn;

namespace Microsoft.SqlServer.Management.Smo
{
	/// <summary>
	/// Reads a SQL Server's databases, their scriptable objects and Agent jobs from the SQLite
	/// catalog through Engine. Server and Database lazily build their collections. Each collection
	/// runs its catalog query the first time it is enumerated or indexed, then keeps that list, so
	/// later catalog changes are not seen. Lookups by name, and by schema, ignore case and give
	/// null when nothing matches. Each object's Script builds its CREATE batches from further
	/// catalog queries keyed by its Id. Script wraps any failure in FailedOperationException,
	/// except PropertyCannotBeRetrievedException from an encrypted module, which passes through as
	/// it is.
	/// </summary>
	public enum SqlSmoState { Existing }

	[Flags]
	public enum DatabaseStatus { Normal = 1, Restoring = 2, RecoveryPending = 4, Recovering = 8, Suspect = 16, Offline = 32, EmergencyMode = 256 }

	public class FailedOperationException : Exception
	{
		public FailedOperationException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class PropertyCannotBeRetrievedException : Exception
	{
		public PropertyCannotBeRetrievedException(string message) : base(message) { }
	}

	public class UnsupportedFeatureException : Exception
	{
		public UnsupportedFeatureException(string message) : base(message) { }
	}

	/// <summary>SSMS's defaults for the parts of a table script these switch.</summary>
	public class ScriptingOptions
	{
		/// <summary>Primary keys, unique constraints and defaults.</summary>
		public bool DriAll { get; set; }
		/// <summary>Indexes that belong to no constraint.</summary>
		public bool Indexes { get; set; }
	}

	public abstract class NamedSmoObject
	{
		public string Name { get; set; }
	}

	public class SmoCollectionBase<TObject> : IEnumerable<TObject> where TObject : NamedSmoObject
	{
		readonly Func<IEnumerable<TObject>> _load;
		List<TObject> _items;

		internal SmoCollectionBase(Func<IEnumerable<TObject>> load) => _load = load;

		List<TObject> Items => _items ??= _load().ToList();
		public TObject this[string name] => Items.FirstOrDefault(x => Same(x.Name, name));
		public TObject this[string name, string schema] => Items.FirstOrDefault(x => Same(x.Name, name) && Same((x as ScriptNameObjectBase)?.SchemaName, schema));
		static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		public IEnumerator<TObject> GetEnumerator() => Items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Server
	{
		SmoCollectionBase<Database> _databases;
		JobServer _jobServer;

		public Server(string name) => ConnectionContext = new ServerConnection(name);

		public Server(ServerConnection serverConnection) => ConnectionContext = serverConnection;

		public ServerConnection ConnectionContext { get; }

		public string Name => ConnectionContext.ServerInstance;

		public Urn Urn => new Urn($"Server[@Name='{Urn.Escape(Name)}']");

		public SmoCollectionBase<Database> Databases => _databases ??= new SmoCollectionBase<Database>(() =>
			Engine.Table(Name, "master", "SELECT name, database_id, collation_name, state FROM sys.databases ORDER BY name").Rows.Cast<DataRow>()
				.Select(r => new Database(this, (string)r["name"], Convert.ToInt32(r["database_id"]), r["collation_name"] as string, Convert.ToInt32(r["state"]))));

		/// <summary>SQL Server Agent; Express editions have none.</summary>
		public JobServer JobServer
		{
			get
			{
				var edition = Engine.Table(Name, "master", "SELECT SERVERPROPERTY('Edition')").Rows[0][0] as string ?? "";
				if (edition.IndexOf("Express", StringComparison.OrdinalIgnoreCase) >= 0)
					throw new UnsupportedFeatureException("SQL Server Agent is not supported on " + edition + ".");
				return _jobServer ??= new JobServer(this);
			}
		}
	}

	public class Database : NamedSmoObject
	{
		readonly int _id, _state;

		internal Database(Server parent, string name, int id, string collation, int state)
		{
			Parent = parent;
			Name = name;
			_id = id;
			_state = state;
			Collation = collation;
			Tables = Collection<Table>("U");
			Sequences = Collection<Sequence>("SO");
			Synonyms = Collection<Synonym>("SN");
			Triggers = new SmoCollectionBase<DatabaseDdlTrigger>(() => Load<DatabaseDdlTrigger>(
				"SELECT object_id AS id, name, NULL AS schema_name FROM sys.triggers WHERE parent_class = 0 AND is_ms_shipped = 0"));
			Assemblies = new SmoCollectionBase<SqlAssembly>(() => Load<SqlAssembly>(
				"SELECT assembly_id AS id, name, NULL AS schema_name FROM sys.assemblies WHERE is_user_defined <> 0"));
			UserDefinedDataTypes = Types<UserDefinedDataType>(0);
			UserDefinedTableTypes = Types<UserDefinedTableType>(1);
		}

		public Server Parent { get; }
		public string Collation { get; set; }
		/// <summary>
		/// State is always Existing here, whereas SMO reports the object's actual state, such as
		/// Creating or Dropped.
		/// </summary>
		public SqlSmoState State => SqlSmoState.Existing;
		public bool IsSystemObject => _id <= 4;
		public DatabaseStatus Status => _state switch
		{
			0 => DatabaseStatus.Normal, 1 => DatabaseStatus.Restoring, 2 => DatabaseStatus.Recovering, 3 => DatabaseStatus.RecoveryPending,
			4 => DatabaseStatus.Suspect, 5 => DatabaseStatus.EmergencyMode, _ => DatabaseStatus.Offline
		};
		public Urn Urn => new Urn($"{Parent.Urn}/Database[@Name='{Urn.Escape(Name)}']");

		public SmoCollectionBase<Table> Tables { get; }
		public SmoCollectionBase<Sequence> Sequences { get; }
		public SmoCollectionBase<Synonym> Synonyms { get; }
		public SmoCollectionBase<DatabaseDdlTrigger> Triggers { get; }
		public SmoCollectionBase<SqlAssembly> Assemblies { get; }
		public SmoCollectionBase<UserDefinedDataType> UserDefinedDataTypes { get; }
		public SmoCollectionBase<UserDefinedTableType> UserDefinedTableTypes { get; }

		public DataSet ExecuteWithResults(string sqlCommand) => Engine.Query(Parent.Name, Name, sqlCommand);

		internal DataTable Query(string sql, params (string, object)[] parameters) => Engine.Table(Parent.Name, Name, sql, parameters);

		SmoCollectionBase<T> Collection<T>(string type) where T : ScriptNameObjectBase, new() =>
			new SmoCollectionBase<T>(() => Load<T>(
				"SELECT o.object_id AS id, o.name, s.name AS schema_name FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id WHERE o.type = @type AND o.is_ms_shipped = 0",
				("@type", type)));

		SmoCollectionBase<T> Types<T>(int tableType) where T : ScriptNameObjectBase, new() =>
			new SmoCollectionBase<T>(() => Load<T>(
				"SELECT t.user_type_id AS id, t.name, s.name AS schema_name FROM sys.types t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.is_user_defined = 1 AND t.is_table_type = @tt",
				("@tt", tableType)));

		IEnumerable<T> Load<T>(string sql, params (string, object)[] parameters) where T : ScriptNameObjectBase, new() =>
			Query(sql, parameters).Rows.Cast<DataRow>().Select(r => new T
			{
				Parent = this, Id = Convert.ToInt64(r["id"]), Name = (string)r["name"], SchemaName = r["schema_name"] as string
			});
	}

	/// <summary>An object of a database that scripts itself from the catalog.</summary>
	public abstract class ScriptNameObjectBase : NamedSmoObject
	{
		internal long Id;
		internal string SchemaName;
		public Database Parent { get; internal set; }

		internal string FullName => SchemaName == null ? $"[{Name}]" : $"[{SchemaName}].[{Name}]";

		/// <summary>One string per batch, without batch separators.</summary>
		public StringCollection Script(ScriptingOptions scriptingOptions)
		{
			var batches = new StringCollection();
			try
			{
				batches.AddRange(Batches(scriptingOptions).ToArray());
			}
			catch (Exception e) when (e is not PropertyCannotBeRetrievedException)
			{
				throw new FailedOperationException($"Script failed for {GetType().Name} '{FullName}'. ", e);
			}
			return batches;
		}

		internal abstract IEnumerable<string> Batches(ScriptingOptions options);

		internal DataTable Query(string sql) => Parent.Query(sql, ("@id", Id));

		/// <summary>Definition from sys.sql_modules; encrypted modules have none.</summary>
		internal string Definition() => Query("SELECT definition FROM sys.sql_modules WHERE object_id = @id").Rows.Cast<DataRow>()
			.Select(r => r[0] as string).FirstOrDefault() ?? throw new PropertyCannotBeRetrievedException($"Property TextHeader is not available for {GetType().Name} '{FullName}'. This property may not exist for this object, or may not be retrievable due to insufficient access rights. The text is encrypted.");

		const string IndexOptions = "WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]";

		/// <summary>Type as SSMS writes it: [nvarchar](50), [decimal](18, 2), [dbo].[Phone] ...</summary>
		internal static string TypeText(DataRow r, string prefix = "")
		{
			if (Convert.ToInt32(r[prefix + "is_user_defined"]) != 0)
				return $"[{r[prefix + "type_schema"]}].[{r[prefix + "type_name"]}]";
			var name = (string)r[prefix + "type_name"];
			int length = Convert.ToInt32(r[prefix + "max_length"]);
			string size = name switch
			{
				"nvarchar" or "nchar" => length < 0 ? "max" : (length / 2).ToString(),
				"varchar" or "char" or "varbinary" or "binary" => length < 0 ? "max" : length.ToString(),
				"decimal" or "numeric" => $"{r[prefix + "precision"]}, {r[prefix + "scale"]}",
				"datetime2" or "time" or "datetimeoffset" => r[prefix + "scale"].ToString(),
				_ => null
			};
			return $"[{name}]" + (size == null ? "" : $"({size})");
		}

		/// <summary>Column lines and constraint lines of a table or table type.</summary>
		internal IEnumerable<string> ColumnsAndKeys(long objectId, bool constraints, bool tableType)
		{
			var columns = Parent.Query(@"SELECT c.column_id, c.name, c.max_length, c.precision, c.scale, c.is_nullable, t.name AS type_name,
t.is_user_defined, ts.name AS type_schema, ic.seed_value, ic.increment_value
FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id JOIN sys.schemas ts ON ts.schema_id = t.schema_id
LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
WHERE c.object_id = @id ORDER BY c.column_id", ("@id", objectId)).Rows.Cast<DataRow>().ToList();
			if (columns.Count == 0) throw new InvalidOperationException($"{FullName} has no columns.");
			var lines = columns.Select(c => $"\t[{c["name"]}] {TypeText(c)}" +
				(c["seed_value"] is DBNull ? "" : $" IDENTITY({c["seed_value"]},{c["increment_value"]})") +
				(Convert.ToInt32(c["is_nullable"]) != 0 ? " NULL" : " NOT NULL")).ToList();
			if (constraints)
				foreach (var k in Indexes(objectId, "is_primary_key = 1 OR is_unique_constraint = 1"))
					lines.Add((tableType ? "\t" : $" CONSTRAINT [{k["name"]}] ") + (Convert.ToInt32(k["is_primary_key"]) != 0 ? "PRIMARY KEY " : "UNIQUE ") +
						$"{k["type_desc"]} \r\n(\r\n{IndexColumns(objectId, k)}\r\n)" + (tableType ? "WITH (IGNORE_DUP_KEY = OFF)" : IndexOptions));
			for (int i = 0; i < lines.Count - 1; i++) lines[i] += ",";
			return lines;
		}

		internal IEnumerable<DataRow> Indexes(long objectId, string where) => Parent.Query(
			"SELECT index_id, name, is_primary_key, is_unique, CASE type WHEN 1 THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END AS type_desc FROM sys.indexes WHERE object_id = @id AND (" + where + ") ORDER BY index_id",
			("@id", objectId)).Rows.Cast<DataRow>();

		internal string IndexColumns(long objectId, DataRow index) => string.Join(",\r\n", Parent.Query(
			@"SELECT c.name, ic.is_descending_key FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE ic.object_id = @id AND ic.index_id = @index ORDER BY ic.key_ordinal", ("@id", objectId), ("@index", index["index_id"])).Rows.Cast<DataRow>()
			.Select(c => $"\t[{c["name"]}] " + (Convert.ToInt32(c["is_descending_key"]) != 0 ? "DESC" : "ASC")));

		internal string NonKeyIndex(long objectId, DataRow i) =>
			$"CREATE {(Convert.ToInt32(i["is_unique"]) != 0 ? "UNIQUE " : "")}{i["type_desc"]} INDEX [{i["name"]}] ON {FullName}\r\n(\r\n{IndexColumns(objectId, i)}\r\n){IndexOptions}";
	}

	public class Table : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			var batches = new List<string> { "SET ANSI_NULLS ON", "SET QUOTED_IDENTIFIER ON",
				$"CREATE TABLE {FullName}(\r\n{string.Join("\r\n", ColumnsAndKeys(Id, o.DriAll, false))}\r\n) ON [PRIMARY]" };
			if (o.Indexes)
				batches.AddRange(Indexes(Id, "is_primary_key = 0 AND is_unique_constraint = 0 AND type > 0").Select(i => NonKeyIndex(Id, i)));
			if (o.DriAll)
				batches.AddRange(Query(@"SELECT d.name, d.definition, c.name AS column_name FROM sys.default_constraints d
JOIN sys.columns c ON c.object_id = d.parent_object_id AND c.column_id = d.parent_column_id WHERE d.parent_object_id = @id ORDER BY c.column_id")
					.Rows.Cast<DataRow>().Select(d => $"ALTER TABLE {FullName} ADD  CONSTRAINT [{d["name"]}]  DEFAULT {d["definition"]} FOR [{d["column_name"]}]"));
			return batches;
		}
	}

	public class UserDefinedTableType : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			var table = Convert.ToInt64(Query("SELECT type_table_object_id FROM sys.table_types WHERE user_type_id = @id").Rows[0][0]);
			yield return $"CREATE TYPE {FullName} AS TABLE(\r\n{string.Join("\r\n", ColumnsAndKeys(table, true, true))}\r\n)";
		}
	}

	public class UserDefinedDataType : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			var r = Query(@"SELECT b.name AS type_name, 0 AS is_user_defined, NULL AS type_schema, t.max_length, t.precision, t.scale, t.is_nullable
FROM sys.types t JOIN sys.types b ON b.user_type_id = t.system_type_id WHERE t.user_type_id = @id").Rows[0];
			yield return $"CREATE TYPE {FullName} FROM {TypeText(r)}" + (Convert.ToInt32(r["is_nullable"]) != 0 ? " NULL" : " NOT NULL");
		}
	}

	public class Sequence : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			var r = Query(@"SELECT t.name AS type_name, 0 AS is_user_defined, NULL AS type_schema, t.max_length, s.precision, s.scale, s.start_value, s.increment,
s.minimum_value, s.maximum_value, s.is_cycling, s.is_cached, s.cache_size FROM sys.sequences s JOIN sys.types t ON t.user_type_id = s.user_type_id WHERE s.object_id = @id").Rows[0];
			yield return $"CREATE SEQUENCE {FullName} \r\n AS {TypeText(r)}\r\n START WITH {r["start_value"]}\r\n INCREMENT BY {r["increment"]}\r\n" +
				$" MINVALUE {r["minimum_value"]}\r\n MAXVALUE {r["maximum_value"]}\r\n" + (Convert.ToInt32(r["is_cycling"]) != 0 ? " CYCLE \r\n" : "") +
				(Convert.ToInt32(r["is_cached"]) == 0 ? " NO CACHE " : r["cache_size"] is DBNull ? " CACHE " : $" CACHE  {r["cache_size"]} ");
		}
	}

	public class Synonym : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			yield return $"CREATE SYNONYM {FullName} FOR {Query("SELECT base_object_name FROM sys.synonyms WHERE object_id = @id").Rows[0][0]}";
		}
	}

	public class DatabaseDdlTrigger : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			var disabled = Convert.ToInt32(Query("SELECT is_disabled FROM sys.triggers WHERE object_id = @id").Rows[0][0]) != 0;
			return new[] { "SET ANSI_NULLS ON", "SET QUOTED_IDENTIFIER ON", Definition(), $"{(disabled ? "DISABLE" : "ENABLE")} TRIGGER {FullName} ON DATABASE" };
		}
	}

	public class SqlAssembly : ScriptNameObjectBase
	{
		internal override IEnumerable<string> Batches(ScriptingOptions o)
		{
			var r = Query(@"SELECT a.permission_set_desc, f.content FROM sys.assemblies a JOIN sys.assembly_files f ON f.assembly_id = a.assembly_id AND f.file_id = 1
WHERE a.assembly_id = @id").Rows[0];
			yield return $"CREATE ASSEMBLY {FullName}\r\nFROM 0x{BitConverter.ToString((byte[])r["content"]).Replace("-", "")}\r\nWITH PERMISSION_SET = {((string)r["permission_set_desc"]).Replace("_ACCESS", "")}";
		}
	}
}

namespace Microsoft.SqlServer.Management.Smo.Agent
{
	public class JobServer
	{
		internal JobServer(Server parent)
		{
			Parent = parent;
			Jobs = new SmoCollectionBase<Job>(() => Engine.Table(parent.Name, "msdb", "SELECT job_id, name FROM dbo.sysjobs ORDER BY name")
				.Rows.Cast<DataRow>().Select(r => new Job(this, (string)r["job_id"], (string)r["name"])));
		}

		public Server Parent { get; }
		public SmoCollectionBase<Job> Jobs { get; }
		public Urn Urn => new Urn($"{Parent.Urn}/JobServer");
	}

	public class Job : NamedSmoObject
	{
		readonly string _jobId;

		internal Job(JobServer parent, string jobId, string name)
		{
			Parent = parent;
			_jobId = jobId;
			Name = name;
		}

		public JobServer Parent { get; }

		/// <summary>The job as SSMS scripts it: one batch adding the job, its steps and its server in a transaction.</summary>
		public StringCollection Script()
		{
			static string N(object value) => value is DBNull ? "NULL" : $"N'{value.ToString().Replace("'", "''")}'";
			var server = Parent.Parent.Name;
			var job = Engine.Table(server, "msdb", "SELECT * FROM dbo.sysjobs WHERE job_id = @id", ("@id", _jobId)).Rows[0];
			var steps = Engine.Table(server, "msdb", "SELECT * FROM dbo.sysjobsteps WHERE job_id = @id ORDER BY step_id", ("@id", _jobId)).Rows.Cast<DataRow>();
			// Unlike SMO's job script, this batch adds no schedules. It gives each step only its
			// name, id, success and failure actions, subsystem, command and database, and leaves
			// out settings such as retry attempts.
			var text = "BEGIN TRANSACTION\r\nDECLARE @ReturnCode INT\r\nSELECT @ReturnCode = 0\r\n" +
				$"IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name={N(job["category_name"])} AND category_class=1)\r\nBEGIN\r\n" +
				$"EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name={N(job["category_name"])}\r\n" +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\r\n\r\nEND\r\n\r\nDECLARE @jobId BINARY(16)\r\n" +
				$"EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name={N(Name)}, \r\n\t\t@enabled={job["enabled"]}, \r\n\t\t@description={N(job["description"])}, \r\n" +
				$"\t\t@category_name={N(job["category_name"])}, \r\n\t\t@owner_login_name={N(job["owner_login_name"])}, @job_id = @jobId OUTPUT\r\n" +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\r\n" +
				string.Concat(steps.Select(s => $"EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name={N(s["step_name"])}, \r\n" +
					$"\t\t@step_id={s["step_id"]}, \r\n\t\t@on_success_action={s["on_success_action"]}, \r\n\t\t@on_fail_action={s["on_fail_action"]}, \r\n" +
					$"\t\t@subsystem={N(s["subsystem"])}, \r\n\t\t@command={N(s["command"])}, \r\n\t\t@database_name={N(s["database_name"])}\r\n" +
					"IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\r\n")) +
				$"EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = {job["start_step_id"]}\r\n" +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\r\n" +
				"EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)'\r\n" +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\r\nCOMMIT TRANSACTION\r\nGOTO EndSave\r\n" +
				"QuitWithRollback:\r\n    IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION\r\nEndSave:";
			var batches = new StringCollection();
			batches.Add(text);
			return batches;
		}
	}
}
