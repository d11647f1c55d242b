/*
 * Models one SQL Server object shown in SSMS Object Explorer and produces its DDL script. A
 * DBObject is built either from an Object Explorer URN or, in bulk, from metadata rows returned by
 * Load. Either way, the connection string is pointed at the object's database unless the object is
 * a server-level Agent job. GenerateScript then fills Script through SMOOperations or an optional
 * cache of bulk-generated scripts, and turns lower-level failures into ScriptException with an
 * error code. The header and compare helpers only transform Script, so they do nothing until a
 * script exists. The two not-found exceptions carry diagnostic details in Exception.Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SSMSAddin;
using SSMSAddin.Database.MsSql;
using SSMSAddin.Database.Objects;
using WelraVex.Extensions;
#pragma warning disable VSSDK005

namespace WelraVex.Database
{
    using ObjectContextMenuGroup = Framework.ObjectContextMenuGroup;

    /// <summary>
    /// Represents a database that could not be found on a server.
    /// </summary>
    public class DatabaseNotFoundException : Exception
    {
        // ReSharper disable once UnusedMember.Local
        private DatabaseNotFoundException()
        {
        }

        /// <summary>
        /// Builds a message naming the missing database and fills Exception.Data with diagnostics:
        /// the server name, plus one entry per database on the server, keyed "[name]" with its URN
        /// as the value.
        /// </summary>
        public DatabaseNotFoundException(string name, Server server)
            : base($"Database [{name}] was not found in the server")
        {
            // Each read has its own try, so a server that fails to answer still yields this
            // exception. The failure text is stored under an error key instead of escaping from
            // the constructor.
            try
            {
                Data.Add("Server name", server.Name);
            }
            catch (Exception e)
            {
                Data.Add("Error reading server", e.Message);
            }

            try
            {
                foreach (Microsoft.SqlServer.Management.Smo.Database d in server.Databases)
                {
                    var key = $"[{d.Name}]";
                    // Exception.Data rejects duplicate keys, so this check stops two databases
                    // that format to the same "[name]" key from throwing mid-loop; the first one
                    // seen wins.
                    if (!Data.Contains(key)) Data.Add(key, d.Urn);
                }
            }
            catch (Exception e)
            {
                // A failure partway through the enumeration keeps the entries already added and
                // records only the message.
                Data.Add("Error reading databases", e.Message);
            }
        }
    }

    /// <summary>
    /// Represents an object that could not be found in a database.
    /// </summary>
    public class ObjectNotFoundException : Exception
    {
        // ReSharper disable once UnusedMember.Local
        private ObjectNotFoundException()
        {
        }

        /// <summary>
        /// Records the database name and collation as diagnostics. Schema and Name are set after
        /// the try, so they are populated even when reading db fails; GenerateScript uses them to
        /// build an access-denied ScriptException.
        /// </summary>
        public ObjectNotFoundException(string schema, string name, Microsoft.SqlServer.Management.Smo.Database db)
            : base($"Object [{schema}].[{name}] was not found in the database")
        {
            try
            {
                Data.Add("Database name", db.Name);
                Data.Add("Database collation", db.Collation);
            }
            catch (Exception e)
            {
                Data.Add("Error reading database", e.Message);
            }

            Schema = schema;
            Name = name;
        }

        public string Schema { get; }

        // ReSharper disable once MemberCanBePrivate.Global
        public string Name { get; }
    }

    /// <summary>
    /// One database or server-level object, identified by type, server, database, schema and name,
    /// that carries its connection string and, once generated, its DDL script.
    /// </summary>
    internal class DBObject
    {
        /// <summary>
        /// Maps Urn.Type strings to menu groups, using the default case-sensitive comparer; a URN
        /// whose type is absent here is rejected by the URN constructor. "UserDefinedFunction" maps
        /// to the generic UDF group and is refined afterwards.
        /// </summary>
        private readonly Dictionary<string, ObjectContextMenuGroup> UrnTypeLookup = new()
        {
            {"Database", ObjectContextMenuGroup.Database},
            {"Table", ObjectContextMenuGroup.Table},
            {"View", ObjectContextMenuGroup.View},
            {"StoredProcedure", ObjectContextMenuGroup.StoredProcedure},
            {"TableFolder", ObjectContextMenuGroup.Tables_List},
            {"ViewFolder", ObjectContextMenuGroup.Views_List},
            {"ProcedureFolder", ObjectContextMenuGroup.StoredProcedures_List},
            {"UserDefinedFunction", ObjectContextMenuGroup.UDF},
            {"FunctionTable", ObjectContextMenuGroup.TableFunction},
            {"FunctionScalar", ObjectContextMenuGroup.ScalarFunction},
            {"FunctionFolderTable", ObjectContextMenuGroup.TableValuedFunctions_List},
            {"FunctionFolderScalar", ObjectContextMenuGroup.ScalarValuedFunctions_List},
            {"Sequence", ObjectContextMenuGroup.Sequence},
            {"SequenceFolder", ObjectContextMenuGroup.Sequences_List},
            {"Synonym", ObjectContextMenuGroup.Synonym},
            {"SynonymFolder", ObjectContextMenuGroup.Synonyms_List},
            {
                "UserDefinedDataType",
                ObjectContextMenuGroup.DataType
            },
            {"UserDefinedTableType", ObjectContextMenuGroup.TableType},
            {
                "UserDefinedDataTypeFolder",
                ObjectContextMenuGroup.UserDefinedDataTypes_List
            },
            {
                "UserDefinedTableTypeFolder",
                ObjectContextMenuGroup.UserDefinedTableTypes_List
            },
            {"DdlTrigger", ObjectContextMenuGroup.DDLTrigger},
            {"DdlTriggerFolder", ObjectContextMenuGroup.DatabaseTriggers_List},
            {"SqlAssembly", ObjectContextMenuGroup.Assembly},
            {"SqlAssemblyFolder", ObjectContextMenuGroup.Assemblies_List},
            {"Jobs", ObjectContextMenuGroup.Jobs_List},
            {"Job", ObjectContextMenuGroup.Job},
        };

        /// <summary>
        /// Constructor used by bulk loading, where type, name and schema come from metadata rows
        /// rather than a URN. Name and schema are not validated here; GenerateScript checks them
        /// before scripting.
        /// </summary>
        public DBObject(ObjectContextMenuGroup dataObjectType, string connectionString, DatabaseContext dbCtx,
            string name, string schema)
        {
            DataObjectType = dataObjectType;

            // ReSharper disable once SwitchStatementMissingSomeEnumCasesNoDefault
            switch (dataObjectType)
            {
                // Agent jobs live at server level, so their connection string is left without a
                // database.
                case ObjectContextMenuGroup.Job:
                    break;
                default:
                    // Appends the context database unless the lowercased string already contains
                    // ";database=". For example, "Server=S;Integrated Security=true" with context
                    // database Sales becomes "Server=S;Integrated Security=true;Database=Sales".
                    if (!connectionString.ToLower().Contains(";database="))
                        connectionString = $"{connectionString};Database={dbCtx.DatabaseName}";
                    break;
            }

            ConnectionString = connectionString;
            DatabaseContext = dbCtx;
            Name = name;
            Schema = schema;
        }

        /// <summary>
        /// Constructor used for an Object Explorer URN; parentContextUrn is read only to resolve
        /// the kind of a user-defined function.
        /// </summary>
        public DBObject(Urn urn, string connectionString, Urn parentContextUrn, DatabaseContext dbCtx)
        {
            if (!UrnTypeLookup.ContainsKey(urn?.Type))
                throw new InvalidOperationException($"URN type not supported: {urn?.Type}");

            // Must be assigned before the database clause is appended below, because the Database
            // property used there reads DatabaseContext.
            DatabaseContext = dbCtx;

            DataObjectType = UrnTypeLookup[urn.Type];

            // A "UserDefinedFunction" URN does not say whether the function is scalar or
            // table-valued; the parent folder URN's Type attribute is used to pick ScalarFunction
            // or TableFunction, and any other folder type is rejected.
            if (DataObjectType == ObjectContextMenuGroup.UDF)
            {
                // The text before the first '[' must be "UserDefinedFunction", and the text after
                // the last '[' decides the kind: containing "1" gives ScalarFunction, containing
                // "2" gives TableFunction. If it contains both, the first case wins and the result
                // is scalar. A missing attribute throws the same exception as an unrecognized one.
                var attr = parentContextUrn.GetAttribute("Type");
                if (attr != null)
                {
                    switch (attr)
                    {
                        case {} when attr.Split('[')[0] == "UserDefinedFunction" &&
                                     attr.Split('[').Last().Contains("1"):
                            DataObjectType = ObjectContextMenuGroup.ScalarFunction;
                            break;
                        case var _ when attr.Split('[')[0] == "UserDefinedFunction" &&
                                        attr.Split('[').Last().Contains("2"):
                            DataObjectType = ObjectContextMenuGroup.TableFunction;
                            break;
                        default:
                            throw new NotImplementedException("Error disambiguating function type: Folder type not " +
                                                              $"recognized: {parentContextUrn.GetAttribute("Type")}");
                    }
                }
                else
                {
                    throw new NotImplementedException("Error disambiguating function type: Folder type not " +
                                                      $"recognized: {parentContextUrn.GetAttribute("Type")}");
                }
            }

            // Name comes from the URN for every type, jobs included.
            Name = urn.GetAttribute("Name");

            // Non-job objects get the database appended and their Schema read. Jobs keep a null
            // Schema, which matches TypeHasSchema returning false for Job.
            if (!Common.IsSqlJob(urn))
            {
                if (!connectionString.ToLower().Contains(";database="))
                    connectionString = $"{connectionString};Database={Database}";
                Schema = urn.GetAttribute("Schema");
            }

            ConnectionString = connectionString;
        }

        /// <summary>
        /// Builds a new record on each access; because records compare by value, two DBObjects with
        /// the same server, database, schema, name and type give equal signatures.
        /// </summary>
        public Signature Sig => new Signature(Server, Database, Schema, Name, DataObjectType);

        public ObjectContextMenuGroup DataObjectType { get; }

        public bool HasSchema => TypeHasSchema(DataObjectType);

        /// <summary>
        /// Only DDL triggers, jobs and assemblies count as schema-less. Every other group, folders
        /// included, counts as having a schema, which GenerateScript and DisplayName rely on.
        /// </summary>
        public static bool TypeHasSchema(ObjectContextMenuGroup type) => !new[]
        {
            ObjectContextMenuGroup.DDLTrigger, ObjectContextMenuGroup.Job,
            ObjectContextMenuGroup.Assembly
        }.Contains(type);

        public DatabaseContext DatabaseContext { get; }

        /// <summary>
        /// Server and Database are read through DatabaseContext on each access rather than stored.
        /// </summary>
        public string Server => DatabaseContext.BaseComponentName;

        public string Database => DatabaseContext.DatabaseName;

        public string Schema { get; }

        public string Name { get; }

        /// <summary>
        /// Null until GenerateScript assigns it; nothing outside this class can set it.
        /// </summary>
        public string Script { get; private set; }

        public string ConnectionString { get; }

        /// <summary>
        /// Example: schema "dbo" and name "Orders" display as "dbo.Orders", while a DDL trigger
        /// displays as its name alone.
        /// </summary>
        public string DisplayName => HasSchema ? $"{Schema}.{Name}" : Name;

        public bool IsIgnored { get; set; }

        /// <summary>
        /// Nullable, so an unset state is distinct from an explicit false; nothing in this class
        /// assigns it.
        /// </summary>
        public bool? IsUnreadable { get; set; }

        public ScriptException.ScriptingErrorCode? UnreadableErrorCode { get; set; }

        public string UnreadableMessage { get; internal set; }

        /// <summary>
        /// These three transforms are null-conditional, so calling them before a script exists
        /// leaves Script null instead of throwing; each one replaces Script with the transformed
        /// text.
        /// </summary>
        public void AddScriptHeader() =>
            Script = Script?.PrependScriptHeader(DataObjectType, Schema, Name);

        public void PrepScriptForCompare() => Script = Script?.PrepScriptForCompare(Schema, Name, DataObjectType);

        public void TrimScriptHeaderSpacing() => Script = Script?.TrimStart();

        /// <summary>
        /// Generate the DDL script of the object.
        /// </summary>
        /// <param name="smo"><see cref="SMOOperations"/> object to generate script with.</param>
        public void GenerateScript(SMOOperations smo,
            Dictionary<string, string> prescriptedScriptsOfType = null, bool overrideExisting = false)
        {
            // Checks its inputs before doing any work. With overrideExisting false, an existing
            // Script returns at once, so repeated calls cost nothing. prescriptedScriptsOfType is
            // a bulk cache keyed by "[schema].[name]".
            if (smo == null) throw new ArgumentNullException(nameof(smo));

            // Schema is required only when HasSchema is true. For example, a Job with an empty
            // Schema passes, while a Table with an empty Schema throws.
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database) ||
                (string.IsNullOrEmpty(Schema) && HasSchema) || string.IsNullOrEmpty(Name))
                throw new InvalidOperationException("Not enough data loaded to script object");

            // This stops us from scripting the same object several times if we can help it
            if (Script != null && !overrideExisting) return;

            // The key format must match how callers build the dictionary; schema dbo and name
            // Orders are looked up as "[dbo].[Orders]".
            bool DServerPrescriptionIsValid() => prescriptedScriptsOfType?.ContainsKey($"[{Schema}].[{Name}]") == true;

            // There are three outcomes. A cache hit assigns the cached text. A supplied dictionary
            // without the key falls back to individual scripting and silently logs the miss if
            // that succeeds. No dictionary at all scripts individually with no logging.
            void UsePrescriptedScriptIfPresent(Func<string> scriptMethodIfPrescriptedIsNotAvailable)
            {
                if (DServerPrescriptionIsValid())
                {
                    Script = prescriptedScriptsOfType[$"[{Schema}].[{Name}]"];
                    return;
                }

                if (prescriptedScriptsOfType != null)
                {
                    Script = scriptMethodIfPrescriptedIsNotAvailable();

                    // Logs only when the fallback returned text; a null result falls through to
                    // the whitespace check at the end of the method.
                    if (Script != null)
                        ExceptionHandler.Log(new Exception(
                                $"SMO bulk {DataObjectType} prescript cache miss; individual script was successful"),
                            "UsePrescriptedScriptIfPresent", alertUser: false, writeToLogFile: false);
                }
                else
                {
                    Script = scriptMethodIfPrescriptedIsNotAvailable();
                }
            }

            string GenerateNonTableScript(DbObjectType type, MsSql sqlConnection)
            {
                // ThrowIfNull guards a missing MsSql connection on the SMO helper before asking
                // for the object's definition.
                return sqlConnection.ThrowIfNull(nameof(sqlConnection)).GetObjectScript(Name, type, Schema, Database);
            }

            // ReSharper disable once SwitchStatementMissingSomeEnumCasesNoDefault
            try
            {
                // Only functions, procedures, tables and views consult the prescripted cache; the
                // other scriptable types always script individually and ignore it. Folder,
                // database and unknown groups cannot be scripted and throw.
                switch (DataObjectType)
                {
                    case ObjectContextMenuGroup.Unknown:
                        throw new InvalidOperationException("Cannot script unknown object type");
                    case ObjectContextMenuGroup.Tables_List:
                    case ObjectContextMenuGroup.Views_List:
                    case ObjectContextMenuGroup.StoredProcedures_List:
                    case ObjectContextMenuGroup.TableValuedFunctions_List:
                    case ObjectContextMenuGroup.ScalarValuedFunctions_List:
                    case ObjectContextMenuGroup.UserDefinedTableTypes_List:
                    case ObjectContextMenuGroup.UserDefinedDataTypes_List:
                    case ObjectContextMenuGroup.Sequences_List:
                    case ObjectContextMenuGroup.Synonyms_List:
                        throw new InvalidOperationException("Cannot script folder object type");
                    case ObjectContextMenuGroup.Database:
                        throw new InvalidOperationException("Cannot script database object type");
                    case ObjectContextMenuGroup.DataType:
                        Script = smo.ScriptUserDefinedDataType(Name, Schema);
                        break;
                    case ObjectContextMenuGroup.TableType:
                        Script = smo.ScriptUserDefinedTableType(Name, Schema);
                        break;
                    // The generic UDF group also lands here, so a function whose kind was never
                    // resolved still scripts as DbObjectType.Function.
                    case ObjectContextMenuGroup.ScalarFunction or ObjectContextMenuGroup.TableFunction or
                        ObjectContextMenuGroup.UDF:
                        UsePrescriptedScriptIfPresent(() => GenerateNonTableScript(DbObjectType.Function,
                            smo.MsSqlConnection));
                        break;
                    case ObjectContextMenuGroup.StoredProcedure:
                        UsePrescriptedScriptIfPresent(() => GenerateNonTableScript(DbObjectType.Procedure,
                            smo.MsSqlConnection));
                        break;
                    case ObjectContextMenuGroup.Table:
                        UsePrescriptedScriptIfPresent(() => smo.ScriptTable(Name, Schema));
                        break;
                    case ObjectContextMenuGroup.View:
                        UsePrescriptedScriptIfPresent(() => GenerateNonTableScript(DbObjectType.View,
                            smo.MsSqlConnection));
                        break;
                    case ObjectContextMenuGroup.Sequence:
                        Script = smo.ScriptSequence(Name, Schema);
                        break;

                    case ObjectContextMenuGroup.Synonym:
                        Script = smo.ScriptSynonym(Name, Schema);
                        break;

                    case ObjectContextMenuGroup.DDLTrigger:
                        Script = smo.ScriptDdlTrigger(Name);
                        break;

                    case ObjectContextMenuGroup.Assembly:
                        Script = smo.ScriptAssembly(Name);
                        break;

                    case ObjectContextMenuGroup.Job:
                        Script = smo.ScriptSqlAgentJob(Name);
                        break;

                    default:
                        // Casts to int so the message shows the raw enum value, including values
                        // that have no name.
                        throw new InvalidOperationException("Unrecognized DataObjectType when scripting: " +
                                                            (int)DataObjectType);
                }
            }
            catch (MsSql.ObjectNotFoundException)
            {
                // The listed catalog views are named in the message as the ones the account may be
                // unable to read.
                throw ScriptException.InsufficientPermissions(Name, "sys.objects", "syscomments", "sys.schemas");
            }
            catch (MsSql.ObjectEncryptedException)
            {
                throw ScriptException.EncryptedObject(Name);
            }
            catch (FailedOperationException e)
            {
                // FromSmoException chooses the message from the SMO failure's inner exception.
                throw ScriptException.FromSmoException(Name, e);
            }
            // this fallback catch covers cases where the user doesn't have access to view the object definition (smo
            // mode) - this can leave us with half-set data, so exception type is same as before to indicate that a
            // more thorough load may be required.
            catch (ObjectNotFoundException e)
            {
                // This is the ObjectNotFoundException declared in this file, not the MsSql one, so
                // its Schema and Name identify the object that could not be read.
                throw ScriptException.InsufficientPermissions(Name, e.Schema + "." + e.Name);
            }

            // Also rejects an empty or whitespace entry taken from the prescripted cache; Script
            // keeps that value when this throws.
            if (string.IsNullOrWhiteSpace(Script))
                throw new InvalidOperationException(
                    "Unable to load object definition.  Please check that the object is not encrypted and that your " +
                    "account has sufficient access rights.");
        }

        /// <summary>
        /// Check whether a <see cref="ToolsMenuItemBase"/> context is for a system object.
        /// </summary>
        /// <param name="context">Menu item to check.</param>
        /// <returns>True if it is a system object, false if it's not or the check failed.</returns>
        public static bool IsSystemObject(ToolsMenuItemBase context)
        {
            // The menu handler's target is cast to ToolsMenuItemBase, and its Parent is the node
            // whose own parent name is tested below.
            INodeInformation parent = ((ToolsMenuItemBase)context.MenuHandler.Target)?.Parent;

            if (parent == null)
            {
                ExceptionHandler.Log(new Exception("IsSystemObject: Parent name not found"), "IsSystemObject", null);
                return false;
            }

            string root = parent?.Parent?.InvariantName;

            if (root == null)
            {
                ExceptionHandler.Log(new Exception("IsSystemObject: Root name not found"), "IsSystemObject", null);
                return false;
            }

            // A case-insensitive substring test on the grandparent's invariant name, so a name
            // containing "System" or "FileTable" in any casing returns true.
            return root.ToUpper().Contains("SYSTEM") || root.ToUpper().Contains("FILETABLE");
        }

        /// <summary>
        /// Collects basic database object info from SSMS and returns a list of <see cref="DBObject"/>
        /// </summary>
        internal static List<DBObject> Load(ObjectContextMenuGroup dataObjectType, string connectionString,
            DatabaseContext dbCtx)
        {
            // Jobs are loaded through SMO at server level and skip the MsSql metadata queries
            // below. The container case recurses once into Jobs_List, and a single Job
            // is not a valid bulk target.
            if (new[]
                {
                    ObjectContextMenuGroup.JobServer, ObjectContextMenuGroup.Jobs_List,
                    ObjectContextMenuGroup.Job
                }
                .Contains(dataObjectType))
            {
                // The SMO helper is built on every job-path call, including JobServer, which then
                // recurses; each job name becomes a Job DBObject with an empty schema.
                var jobsSmo = new SMOOperations(connectionString, dbCtx.BaseComponentName, dbCtx.DatabaseName);
                return dataObjectType switch
                {
                    ObjectContextMenuGroup.JobServer => Load(ObjectContextMenuGroup.Jobs_List,
                        connectionString, dbCtx),
                    ObjectContextMenuGroup.Jobs_List => jobsSmo.GetSqlAgentJobs()
                        .Select(x => new DBObject(ObjectContextMenuGroup.Job, connectionString, dbCtx,
                                    x, "")
                        )
                        .ToList(),
                    _ => throw new InvalidOperationException("Incorrectly load path for SQL Server Agent jobs")
                };
            }

            // For every other type the database is appended once here, so the recursive calls in
            // the Database case get a string that already names it and do not append it again.
            if (!connectionString.ToLower().Contains(";database="))
                connectionString = $"{connectionString};Database={dbCtx.DatabaseName}";

            // SQL issued by MsSql is routed through the context's ExecuteSqlAgainstServer
            // delegate.
            var sqlConnection = new MsSql(connectionString, sql => dbCtx.ExecuteSqlAgainstServer(sql));

            // source rows are all object_schema_name,object_name tuples
            static DBObject Selector(MsSql.DBObjectBasicData row, string connectionString, DatabaseContext databaseContext,
                ObjectContextMenuGroup parsedType) => new DBObject(parsedType,
                connectionString, databaseContext, row.Name, row.Schema);

            var loadedList = new List<DBObject>();

            List<MsSql.DBObjectBasicData> rows;
            // Each folder case assigns both rowType and rows; the Database case returns directly
            // and the default throws, so both are set before the loop runs.
            ObjectContextMenuGroup rowType;

            // ReSharper disable once SwitchStatementMissingSomeEnumCasesNoDefault
            switch (dataObjectType)
            {
                // Specific folders
                case ObjectContextMenuGroup.Tables_List:
                    // Each folder maps to its item type. The two function folders share
                    // DbObjectType.Function and differ only in FunctionType.
                    rowType = ObjectContextMenuGroup.Table;
                    rows = sqlConnection.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Table,
                        MsSql.FunctionType.None);
                    break;
                case ObjectContextMenuGroup.StoredProcedures_List:
                    rowType = ObjectContextMenuGroup.StoredProcedure;
                    rows = sqlConnection.GetObjectMetadata(dbCtx.DatabaseName,
                        DbObjectType.Procedure, MsSql.FunctionType.None);
                    break;
                case ObjectContextMenuGroup.ScalarValuedFunctions_List:
                    rowType = ObjectContextMenuGroup.ScalarFunction;
                    rows = sqlConnection.GetObjectMetadata(dbCtx.DatabaseName,
                        DbObjectType.Function, MsSql.FunctionType.Scalar);
                    break;
                case ObjectContextMenuGroup.TableValuedFunctions_List:
                    rowType = ObjectContextMenuGroup.TableFunction;
                    rows = sqlConnection.GetObjectMetadata(dbCtx.DatabaseName,
                        DbObjectType.Function, MsSql.FunctionType.Table);
                    break;
                case ObjectContextMenuGroup.Views_List:
                    rowType = ObjectContextMenuGroup.View;
                    rows = sqlConnection.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.View,
                        MsSql.FunctionType.None);
                    break;
                case ObjectContextMenuGroup.Sequences_List:
                    rowType = ObjectContextMenuGroup.Sequence;
                    rows = sqlConnection
                        .GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Sequence, MsSql.FunctionType.None);
                    break;
                case ObjectContextMenuGroup.Synonyms_List:
                    rowType = ObjectContextMenuGroup.Synonym;
                    rows = sqlConnection
                        .GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Synonym, MsSql.FunctionType.None);
                    break;
                case ObjectContextMenuGroup.UserDefinedDataTypes_List:
                    rowType = ObjectContextMenuGroup.DataType;
                    // Scalar and table user-defined types are queried with the UserDefinedDataType
                    // and UserDefinedTableType enum values, so changing these arguments changes
                    // which type rows are returned.
                    rows = sqlConnection.GetTypeMetadata(dbCtx.DatabaseName, DbObjectType.UserDefinedDataType);
                    break;
                case ObjectContextMenuGroup.UserDefinedTableTypes_List:
                    rowType = ObjectContextMenuGroup.TableType;
                    rows = sqlConnection.GetTypeMetadata(dbCtx.DatabaseName, DbObjectType.UserDefinedTableType);
                    break;
                case ObjectContextMenuGroup.DatabaseTriggers_List:
                    rowType = ObjectContextMenuGroup.DDLTrigger;
                    rows = sqlConnection.GetDdlTriggerMetadata(dbCtx.DatabaseName);
                    break;
                case ObjectContextMenuGroup.Assemblies_List:
                    rowType = ObjectContextMenuGroup.Assembly;
                    rows = sqlConnection.GetAssemblyMetadata(dbCtx.DatabaseName);
                    break;

                // Complex "folders"
                case ObjectContextMenuGroup.Database:
                    // Loads eleven folder types in a fixed order, so the result lists all tables
                    // first, then procedures, and so on. Jobs are not included, and a failing
                    // folder aborts the whole load.
                    loadedList.AddRange(Load(ObjectContextMenuGroup.Tables_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.StoredProcedures_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.Views_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.TableValuedFunctions_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.ScalarValuedFunctions_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.Sequences_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.Synonyms_List, connectionString, dbCtx));
                    loadedList.AddRange(
                        Load(ObjectContextMenuGroup.UserDefinedDataTypes_List, connectionString, dbCtx));
                    loadedList.AddRange(
                        Load(ObjectContextMenuGroup.UserDefinedTableTypes_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.DatabaseTriggers_List, connectionString, dbCtx));
                    loadedList.AddRange(Load(ObjectContextMenuGroup.Assemblies_List, connectionString, dbCtx));
                    return loadedList;
                default:
                    throw new InvalidOperationException($"DBObject type of {dataObjectType} does not support bulk load");
            }

            // Rows become DBObjects in the order the metadata query returned them, with no
            // de-duplication.
            foreach (var row in rows)
                loadedList.Add(Selector(row, connectionString, dbCtx, rowType));

            return loadedList;
        }

        /// <summary>
        /// Runs the synchronous Load on the thread pool so callers can await it; any exception
        /// surfaces when the task is awaited.
        /// </summary>
        internal static Task<List<DBObject>> LoadAsync(ObjectContextMenuGroup dataObjectType, string connectionString,
            DatabaseContext dbCtx) => Task.Run(() => Load(dataObjectType, connectionString, dbCtx));

        /// <summary>
        /// A positional record, so equality and hashing cover all five fields.
        /// </summary>
        public record Signature(string Server, string Database, string Schema, string Name,
            ObjectContextMenuGroup DataObjectType);

        public class ScriptException : Exception
        {
            /// <summary>
            /// Private, so instances come only from the three factories below, and every message
            /// starts with "Unable to load object definition.".
            /// </summary>
            private ScriptException(string name, string message,
                ScriptingErrorCode code = ScriptingErrorCode.UnknownError)
                : base($"Unable to load object definition. {message}")
            {
                Name = name;
                ErrorCode = code;
            }

            public string Name { get; }

            public ScriptingErrorCode ErrorCode { get; }

            /// <summary>
            /// Joins the table names with ", "; for example, tables "sys.objects" and "sys.schemas"
            /// end the message with "rights to sys.objects, sys.schemas".
            /// </summary>
            public static ScriptException InsufficientPermissions(string name, params string[] tables) =>
                new ScriptException(name,
                    "Object may not exist or account may not have sufficient access rights to " +
                    string.Join(", ", tables), ScriptingErrorCode.AccessDenied);

            public static ScriptException EncryptedObject(string name) =>
                new ScriptException(name, "Object may be encrypted.", ScriptingErrorCode.Encrypted);

            /// <summary>
            /// A NullReferenceException inside the SMO failure gets a fixed permissions hint.
            /// Otherwise the inner message is used, or the outer message when there is no inner
            /// exception; both branches use UnknownError.
            /// </summary>
            public static ScriptException FromSmoException(string name, FailedOperationException ex) =>
                ex?.InnerException is NullReferenceException
                    ? new ScriptException(name,
                        "The SSMS scripting engine failed to script this object.  Please verify your user account " +
                        "has sufficient permissions to view object definitions.", ScriptingErrorCode.UnknownError)
                    : new ScriptException(name, ex.InnerException?.Message ?? ex.Message,
                        ScriptingErrorCode.UnknownError);

            /// <summary>
            /// Values are explicit, and UnknownError is zero, so it is also the default value of
            /// the enum type.
            /// </summary>
            public enum ScriptingErrorCode
            {
                UnknownError = 0,
                Encrypted = 1,
                AccessDenied = 2,
            }
        }
    }
}
