// Stand-in for SMO's connection classes (Microsoft.SqlServer.Management.Common, ConnectionInfo.dll): the served SMO
// needs Microsoft.Data.SqlClient, which dies under Mono, and the add-in passes System.Data.SqlClient connections.
// Connections reach the SQLite-backed server of Engine.cs; only the members the add-in calls.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using SqlServerStandIn;

namespace Microsoft.SqlServer.Management.Common
{
	public sealed class ServerConnection
	{
		string _connectionString;

		public ServerConnection(string serverInstance) => ServerInstance = serverInstance;

		public ServerConnection(SqlConnection sqlConnection) => ConnectionString = sqlConnection.ConnectionString;

		/// <summary>Name of the server (Data Source).</summary>
		public string ServerInstance { get; private set; }

		/// <summary>Database the connection's queries run in (Initial Catalog); master when none is named.</summary>
		public string DatabaseName { get; private set; }

		public string ConnectionString
		{
			get => _connectionString ?? $"Data Source={ServerInstance};Integrated Security=True";
			set
			{
				_connectionString = value;
				var b = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
				string Get(params string[] keys) { foreach (var k in keys) if (b.TryGetValue(k, out var v)) return v?.ToString(); return null; }
				ServerInstance = Get("Data Source");
				DatabaseName = Get("Initial Catalog", "Database");
			}
		}

		public bool IsOpen { get; private set; }

		/// <summary>Fails like SQL Server when the server or the database does not exist.</summary>
		public void Connect()
		{
			Engine.Query(ServerInstance, DatabaseName, "SELECT 1");
			IsOpen = true;
		}

		public void Disconnect() => IsOpen = false;

		public DataSet ExecuteWithResults(string sqlCommand) => Engine.Query(ServerInstance, DatabaseName, sqlCommand);

		/// <summary>Runs SQL against the stand-in's SQLite catalog of the connection's database (e.g. an UPDATE of
		/// sys.sql_modules to change an object's definition); returns the rows changed.</summary>
		public int ExecuteNonQuery(string sqlCommand) => Engine.NonQuery(ServerInstance, DatabaseName, sqlCommand);
	}

	public abstract class SqlOlapConnectionInfoBase
	{
		public string ServerName { get; set; }
		public abstract string ConnectionString { get; }
	}

	public class SqlConnectionInfoWithConnection : SqlOlapConnectionInfoBase, IDisposable
	{
		ServerConnection _serverConnection;

		public SqlConnectionInfoWithConnection(string serverName) => ServerName = serverName;

		public override string ConnectionString => $"Data Source={ServerName};Integrated Security=True";

		/// <summary>Made from ServerName on first use.</summary>
		public ServerConnection ServerConnection => _serverConnection ??= new ServerConnection(ServerName);

		public void Dispose() => _serverConnection?.Disconnect();
	}

	public class ExecutionFailureException : Exception
	{
		public ExecutionFailureException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class ConnectionFailureException : Exception
	{
		public ConnectionFailureException(string message) : base(message) { }
	}
}
