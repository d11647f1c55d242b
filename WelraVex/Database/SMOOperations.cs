using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using SSMSAddin.Database.MsSql;
using WelraVex.Extensions;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Database
{
    using ObjectContextMenuGroup = Framework.ObjectContextMenuGroup;

    /// <summary>
    /// Scripts the objects of one database through SMO, one at a time or in bulk. Scripts of several batches come
    /// back SSMS-style, each batch followed by a GO line; module scripts are the stored definition.
    /// </summary>
    internal class SMOOperations : IDisposable
    {
        /// <summary>
        /// Types scripted through SMO objects; the others (views, procedures, functions) are read from the catalog
        /// through <see cref="MsSqlConnection"/>.
        /// </summary>
        public static readonly ObjectContextMenuGroup[] SUPPORTED_TYPES =
        {
            ObjectContextMenuGroup.Table, ObjectContextMenuGroup.DataType, ObjectContextMenuGroup.TableType,
            ObjectContextMenuGroup.Sequence, ObjectContextMenuGroup.Synonym, ObjectContextMenuGroup.DDLTrigger,
            ObjectContextMenuGroup.Assembly, ObjectContextMenuGroup.Job
        };

        private readonly Server _server;
        private readonly string _databaseName;
        private readonly CancellationToken _cancellationToken;
        private Microsoft.SqlServer.Management.Smo.Database _database;

        /// <param name="server">Server name as shown to the user (may be an availability group name); the
        /// connection string says where to connect.</param>
        /// <param name="database">Database whose objects are scripted; not used for Agent jobs.</param>
        public SMOOperations(string connectionString, string server, string database, CancellationToken cancellationToken = default)
        {
            _server = new Server(new ServerConnection(new SqlConnection(connectionString)));
            _databaseName = database;
            _cancellationToken = cancellationToken;
            MsSqlConnection = new MsSql(connectionString, _server.ConnectionContext.ExecuteWithResults);
        }

        /// <summary>
        /// Catalog reader on the same connection.
        /// </summary>
        public MsSql MsSqlConnection { get; }

        private Microsoft.SqlServer.Management.Smo.Database Db =>
            _database ??= _server.Databases[_databaseName] ?? throw new DatabaseNotFoundException(_databaseName, _server);

        /// <summary>
        /// User databases that are online; system databases are left out.
        /// </summary>
        public static IEnumerable<Microsoft.SqlServer.Management.Smo.Database> GetDatabases(Server server) =>
            server.Databases.Where(d => !d.IsSystemObject && d.State == SqlSmoState.Existing && d.Status == DatabaseStatus.Normal);

        public IEnumerable<string> GetSqlAgentJobs() => _server.JobServer.Jobs.Select(x => x.Name).ToList();

        public string ScriptTable(string name, string schema) => Script(Db.Tables[name, schema], schema, name);

        public string ScriptUserDefinedDataType(string name, string schema) => Script(Db.UserDefinedDataTypes[name, schema], schema, name);

        public string ScriptUserDefinedTableType(string name, string schema) => Script(Db.UserDefinedTableTypes[name, schema], schema, name);

        public string ScriptSequence(string name, string schema) => Script(Db.Sequences[name, schema], schema, name);

        public string ScriptSynonym(string name, string schema) => Script(Db.Synonyms[name, schema], schema, name);

        public string ScriptDdlTrigger(string name) => Script(Db.Triggers[name], null, name);

        public string ScriptAssembly(string name) => Script(Db.Assemblies[name], null, name);

        public string ScriptSqlAgentJob(string name)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var job = _server.JobServer.Jobs[name] ?? throw new ObjectNotFoundException(null, name, null);
            return WithBatchSeparators(job.Script());
        }

        private string Script(ScriptNameObjectBase smoObject, string schema, string name)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            if (smoObject == null)
                throw new ObjectNotFoundException(schema, name, Db);
            return WithBatchSeparators(smoObject.Script(new ScriptingOptions { DriAll = true, Indexes = true }));
        }

        private static string WithBatchSeparators(StringCollection batches) =>
            string.Concat(batches.Cast<string>().Select(x => x + "\r\nGO\r\n"));

        private static string Key(string schema, string name) => $"[{schema}].[{name}]";

        /// <summary>
        /// Scripts every table among <paramref name="sigs"/>, keyed "[schema].[name]"; tables that fail go to
        /// <paramref name="unreadable"/>.
        /// </summary>
        public Dictionary<string, string> ScriptBulkTables(IEnumerable<DBObject.Signature> sigs, IProgress<ProgressLog> progress,
            out List<UnreadableReport> unreadable)
        {
            unreadable = new List<UnreadableReport>();
            var results = new Dictionary<string, string>();
            var tables = sigs.Where(x => x.DataObjectType == ObjectContextMenuGroup.Table).ToList();
            progress?.Report(new ProgressLog(MessageType.Reading, $"Scripting {tables.Count} tables..."));
            foreach (var sig in tables)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var table = Db.Tables[sig.Name, sig.Schema];
                if (table == null)
                    continue;
                try
                {
                    results[Key(sig.Schema, sig.Name)] = WithBatchSeparators(table.Script(new ScriptingOptions { DriAll = true, Indexes = true }));
                }
                catch (Exception e) when (e is FailedOperationException or PropertyCannotBeRetrievedException)
                {
                    unreadable.Add(new UnreadableReport(sig.Name, sig.Schema, null, e));
                }
            }
            return results;
        }

        /// <summary>
        /// Reads the stored definitions of every module of <paramref name="type"/> among <paramref name="sigs"/> in
        /// one query, keyed "[schema].[name]" ("[].[name]" for database triggers); encrypted modules go to
        /// <paramref name="unreadable"/>.
        /// </summary>
        public Dictionary<string, string> ScriptBulkNonSMO(IEnumerable<DBObject.Signature> sigs, ObjectContextMenuGroup type,
            IProgress<ProgressLog> progress, out List<UnreadableReport> unreadable)
        {
            var query = type switch
            {
                ObjectContextMenuGroup.View => ModulesQuery("'V'"),
                ObjectContextMenuGroup.StoredProcedure => ModulesQuery("'P'"),
                ObjectContextMenuGroup.ScalarFunction => ModulesQuery("'FN'"),
                ObjectContextMenuGroup.TableFunction => ModulesQuery("'IF', 'TF'"),
                ObjectContextMenuGroup.Trigger or ObjectContextMenuGroup.DDLTrigger =>
                    "SELECT NULL AS schema_name, t.name, m.definition FROM sys.triggers t JOIN sys.sql_modules m ON m.object_id = t.object_id WHERE t.parent_class = 0 AND t.is_ms_shipped = 0",
                _ => throw new InvalidOperationException($"Bulk scripting of {type} is not supported")
            };
            unreadable = new List<UnreadableReport>();
            var results = new Dictionary<string, string>();
            var wanted = sigs.Where(x => x.DataObjectType == type).ToList();
            if (wanted.Count == 0)
                return results;

            progress?.Report(new ProgressLog(MessageType.Reading, $"Reading {wanted.Count} {type} definitions..."));
            var definitions = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in Db.ExecuteWithResults(query).Tables[0].Rows)
                definitions[Key(row["schema_name"] as string, (string)row["name"])] = row["definition"];

            foreach (var sig in wanted)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (!definitions.TryGetValue(Key(sig.Schema, sig.Name), out var definition))
                    continue;
                if (definition is string text && text.Length > 0)
                    results[Key(sig.Schema, sig.Name)] = text;
                else
                    unreadable.Add(new UnreadableReport(sig.Name, sig.Schema, "Unable to load object definition. Object may be encrypted.",
                        new PropertyCannotBeRetrievedException($"The definition of {Key(sig.Schema, sig.Name)} is encrypted.")));
            }
            return results;
        }

        private static string ModulesQuery(string types) =>
            "SELECT s.name AS schema_name, o.name, m.definition FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id " +
            $"JOIN sys.sql_modules m ON m.object_id = o.object_id WHERE o.is_ms_shipped = 0 AND o.type IN ({types})";

        /// <summary>
        /// Compares bulk scripts with the scripts of the objects of <paramref name="type"/> that were scripted one by
        /// one, and logs a warning when any is missing from the bulk results or differs from them.
        /// </summary>
        public static void ReportAnyDiscrepancies(List<DBObject> data, ObjectContextMenuGroup type, Dictionary<string, string> bulkResults)
        {
            var scripted = data.Where(x => x.DataObjectType == type && x.Script != null).ToList();
            var missing = scripted.Where(x => !bulkResults.ContainsKey(Key(x.Schema, x.Name))).Select(x => x.DisplayName).ToList();
            var different = scripted.Where(x => bulkResults.TryGetValue(Key(x.Schema, x.Name), out var bulk) &&
                                                 bulk.PrepScriptForCompare(x.Schema, x.Name, type) != x.Script.PrepScriptForCompare(x.Schema, x.Name, type))
                .Select(x => x.DisplayName).ToList();
            if (missing.Count + different.Count > 0)
                ExceptionHandler.Warn(new Exception($"Bulk {type} scripting: {missing.Count} missing, {different.Count} different of {scripted.Count}"),
                    "bulk-discrepancy", $"Missing: {string.Join(", ", missing)}; different: {string.Join(", ", different)}", writeToLogFile: true);
        }

        public void Dispose() => _server.ConnectionContext.Disconnect();

        /// <summary>
        /// An object bulk scripting could not read; <see cref="Message"/> may be null, then the exception's message
        /// tells why.
        /// </summary>
        public class UnreadableReport
        {
            public UnreadableReport(string name, string schema, string message, Exception exception)
            {
                Name = name;
                Schema = schema;
                Message = message;
                Exception = exception;
            }

            public string Name { get; }
            public string Schema { get; }
            public string Message { get; }
            public Exception Exception { get; }
        }
    }
}
