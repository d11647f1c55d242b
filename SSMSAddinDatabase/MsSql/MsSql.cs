/*
 * Reads SQL Server catalog views to list a database's user objects and to return the stored source
 * text of views, procedures and functions. Every query goes through ExecuteDataSet, which uses the
 * injected delegate when one is given and otherwise opens its own connection. Database names are
 * bracket-escaped and compared names quote-escaped before being spliced into query text. The list
 * methods reduce the first result table to distinct rows and copy them into DBObjectBasicData
 * values.
 */
using Microsoft.SqlServer.Management.Common;
using SSMSAddin.Database.Objects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.Management.Smo;

namespace SSMSAddin.Database.MsSql
{
	public class MsSql
	{
		readonly string connectionString;
		/// <summary>
		/// When set, this delegate runs every query in place of a connection of its own, so
		/// connectionString is then not read.
		/// </summary>
		readonly Func<string,DataSet> ExecuteSqlWithSsmsConnection;

		public MsSql(string connectionString, Func<string,DataSet> ExecuteSqlWithSsmsConnection = null)
		{
			this.connectionString = connectionString;
			this.ExecuteSqlWithSsmsConnection = ExecuteSqlWithSsmsConnection;
		}

		/// <summary>
		/// Doubling each closing bracket lets the name sit inside [ ]; null gives null, which
		/// interpolates as an empty name.
		/// </summary>
		private static string EscapeIdentifier(string value) => value?.Replace("]", "]]");

		/// <summary>
		/// Doubling each single quote keeps the value inside a '...' literal, so a'b becomes a''b.
		/// </summary>
		private static string EscapeLiteral(string value) => value?.Replace("'", "''");

        public DataSet ExecuteDataSet(string queryText)
        {
			if(ExecuteSqlWithSsmsConnection!=null)
				return ExecuteSqlWithSsmsConnection(queryText);
			
			// The using block disposes the connection once the results have been read into the
			// returned DataSet.
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				Server svr = new Server(new ServerConnection(conn));
				return svr.ConnectionContext.ExecuteWithResults(queryText);
			}
        }
		public string GetObjectScript(string objectName, DbObjectType objectType, string objectSchema, string databaseName)
		{
			string whereObjectCondition;
			// Only these three kinds are scripted here; FN, IF and TF cover scalar, inline and
			// multi-statement table functions.
			switch (objectType)
			{
				case DbObjectType.View:
					whereObjectCondition = "a.type ='V'";
					break;
				case DbObjectType.Procedure:
					whereObjectCondition = "a.type ='P'";
					break;
				case DbObjectType.Function:
					whereObjectCondition = "(a.type IN ('FN', 'IF', 'TF'))";
					break;
				default:
					throw new Exception("Scripting object of type " + objectType.ToString().Replace("Unkown", "Unknown") + " not supported");
			}

			string dbName = EscapeIdentifier(databaseName);
			// Long definitions come back as several syscomments rows that are joined in colid
			// order.
			string query = $@"
select b.text   from [{dbName}].sys.objects a,[{dbName}].sys.syscomments b,[{dbName}].sys.schemas s
where {whereObjectCondition} and a.object_id = b.id
	and a.schema_id = s.schema_id
	and a.name='{EscapeLiteral(objectName)}'
and s.name = '{EscapeLiteral(objectSchema)}'
order by b.colid";

			var queryData = ExecuteDataSet(query);
			DataTable tblDefinitions = queryData.Tables[0];

			// No matching row means no object of that name, schema and kind exists in that
			// database.
			if (tblDefinitions.Rows.Count == 0)
			{
				throw new ObjectNotFoundException();
			}

			StringBuilder sb = new StringBuilder();

			foreach (DataRow row in tblDefinitions.Rows)
			{
				// Each row holds only the text column, so concatenating ItemArray yields that
				// chunk, and a null text becomes an empty string; chunks with colid 1 and 2 are
				// appended in that order.
				sb.Append(string.Concat(row.ItemArray));
			}
			// Rows exist but all their text is empty, as when syscomments holds null for an
			// encrypted definition.
			if (sb.Length == 0)
			{
				throw new ObjectEncryptedException();
			}
			return sb.ToString();
		}


        public List<DBObjectBasicData> GetDdlTriggerMetadata(string databaseName)
        {
            var metadata = new List<DBObjectBasicData>();

            // parent_class 0 selects triggers on the database rather than on a table or view, and
            // is_ms_shipped 0 drops system ones.
            var query =
                $@"SELECT o.name AS objectName
							FROM [{EscapeIdentifier(databaseName)}].sys.triggers o
							WHERE o.is_ms_shipped = 0 and o.parent_class = 0";

            var queryResult = ExecuteDataSet(query);

            DataTable dataTable = queryResult.Tables[0];
            var dview = dataTable.DefaultView;
            // ToTable with distinct set to true removes duplicate names.
            var data = dview.ToTable(true, new[] { "objectName" });

            foreach (DataRow row in data.Rows)
            {
                var obj = new DBObjectBasicData
                {
                    // Property Values
                    Name = row[0].ToString(),
                    Schema = null

                };

                // Add
                metadata.Add(obj);
            }

            return metadata;
        }

        public List<DBObjectBasicData> GetAssemblyMetadata(string databaseName)
        {
            var metadata = new List<DBObjectBasicData>();

            // The is_user_defined filter excludes the assemblies that ship with the server.
            var query =
                $@"SELECT o.name AS objectName
							FROM [{EscapeIdentifier(databaseName)}].sys.assemblies o
							WHERE o.is_user_defined <> 0";

            var queryResult = ExecuteDataSet(query);

            DataTable dataTable = queryResult.Tables[0];
            var dview = dataTable.DefaultView;
            var data = dview.ToTable(true, new[] { "objectName" });

            foreach (DataRow row in data.Rows)
            {
                var obj = new DBObjectBasicData
                {
                    // Property Values
                    Name = row[0].ToString(),
                    Schema = null

                };

                // Add
                metadata.Add(obj);
            }

            return metadata;
        }


        /// <summary>
        /// functionType only matters for Function: Table keeps IF and TF, Scalar keeps FN, and the
        /// default None keeps all three; other kinds ignore it.
        /// </summary>
        public List<DBObjectBasicData> GetObjectMetadata(string databaseName, DbObjectType type, FunctionType functionType = FunctionType.None)
		{
			var metadata = new List<DBObjectBasicData>();

			string objectTypeWhere;

			switch (type)
			{
				case DbObjectType.Table:
					objectTypeWhere = @" AND o.type = 'U'";
					break;
				case DbObjectType.Procedure:
					objectTypeWhere = @" AND o.type = 'P'";
					break;
				case DbObjectType.View:
					objectTypeWhere = @" AND o.type = 'V'";
					break;
				case DbObjectType.Function:
					if (functionType == FunctionType.Table)
						objectTypeWhere = @" AND o.type IN ('IF', 'TF')";
					else if (functionType == FunctionType.Scalar)
						objectTypeWhere = @" AND o.type IN ('FN')";
					else
						objectTypeWhere = @" AND o.type IN ('FN', 'IF', 'TF')";
					break;
				case DbObjectType.Sequence:
					objectTypeWhere = @" AND o.type = 'SO'";
					break;
				case DbObjectType.Synonym:
					objectTypeWhere = @" AND o.type = 'SN'";
					break;
				default:
					// Any other kind, including the user-defined types, is rejected here; those
					// are listed by GetTypeMetadata.
					throw new Exception("Type of " + type.ToString().Replace("Unkown", "Unknown") + " not supported");
			}

			string dbName = EscapeIdentifier(databaseName);
			var query =
				$@"SELECT o.name AS objectName, s.name AS schemaName
							FROM [{dbName}].sys.objects o
							INNER JOIN [{dbName}].sys.schemas AS s ON o.[schema_id] = s.[schema_id]
							WHERE o.is_ms_shipped = 0 " + objectTypeWhere;

			var queryResult = ExecuteDataSet(query);

			DataTable dataTable = queryResult.Tables[0];
			var dview = dataTable.DefaultView;
			// Taking distinct rows over both columns keeps same-named objects in different schemas
			// apart.
			var data = dview.ToTable(true, new[] { "objectName", "schemaName" });

			foreach (DataRow row in data.Rows)
			{
				var obj = new DBObjectBasicData
				{
					// Property Values
					Name = row[0].ToString(),
					Schema = row[1].ToString()

				};

				// Add
				metadata.Add(obj);
			}

			return metadata;
		}

		/// <summary>
		/// Only UserDefinedTableType selects table types; every other value, including
		/// UserDefinedType and UserDefinedDataType, selects the non-table user types.
		/// </summary>
		public List<DBObjectBasicData> GetTypeMetadata(string databaseName, DbObjectType type)
		{
			string dbName = EscapeIdentifier(databaseName);
			// The user-defined and table-type filters sit in the inner join's ON clause, where
			// they filter rows just as a WHERE would.
			var query =
				$@"select t.name AS typeName, s.name AS schemaName from [{dbName}].sys.types t
								INNER JOIN [{dbName}].sys.schemas AS s ON t.[schema_id] = s.[schema_id]
								AND t.is_user_defined = 1 AND t.is_table_type = {(type == DbObjectType.UserDefinedTableType ? "1" : "0")}";

			var queryResult = ExecuteDataSet(query);

			DataTable dataTable = queryResult.Tables[0];
			var dview = dataTable.DefaultView;
			var data = dview.ToTable(true, new[] { "typeName", "schemaName" });
			var rows = data.Rows;
			var metadata = new List<DBObjectBasicData>();

			foreach (DataRow row in rows)
			{
				metadata.Add(new DBObjectBasicData
				{
					// Property Values
					Name = row[0].ToString(),
					Schema = row[1].ToString()
				});
			}

			return metadata;
		}

		/// <summary>
		/// Thrown by GetObjectScript when the object exists but its text is empty.
		/// </summary>
		public class ObjectEncryptedException : Exception
		{
			public ObjectEncryptedException() : base() { }
		}
		public class ObjectNotFoundException : Exception
		{
			public ObjectNotFoundException() : base() { }
		}
		/// <summary>
		/// Name and schema of one listed item; Schema is null for database triggers and assemblies.
		/// </summary>
		public struct DBObjectBasicData
		{
			public string Name;
			public string Schema;
		}
		public enum FunctionType
		{
			Table,
			Scalar,
			None
		}
	}
}
