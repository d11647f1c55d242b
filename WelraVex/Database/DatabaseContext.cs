/*
 * Builds per-database context objects from Object Explorer nodes or URNs and caches them under a
 * "server|database" key. It also warms the server and availability-group caches when a server node
 * becomes current. Init attaches PrecacheQueryResultsOnConnect to the context-change event. Load
 * checks the cache first. Otherwise it derives the database name, makes sure the connection string
 * names it, loads the ServerContext, resolves the display name through the availability-group
 * helper and saves the result.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using WelraVex.Extensions;
using Framework;
using WelraVex.Telemetry;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace WelraVex.Database
{
    internal partial class DatabaseContext
    {
        public enum Context_Type
        {
            /// <summary>
            /// Context property of <see cref="INodeInformation"/>
            /// </summary>
            Context,

            /// <summary>
            /// NavigationContext property of <see cref="INodeInformation"/>
            /// </summary>
            NavigationContext
        }

        private readonly ServerContext _serverContext;
        private readonly ServerConnection _ssmsConnection;
        /// <summary>
        /// Holds the connection string given to Load, with ";Database=&lt;name&gt;" appended when
        /// it named no database; every instance query uses it.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Must be balanced by Shutdown, which removes the same handler from the static event.
        /// </summary>
        public static void Init()
        {
            CommandManager.ObjectExplorerCurrentContextChange += PrecacheQueryResultsOnConnect;
        }

        public static void Shutdown()
        {
            CommandManager.ObjectExplorerCurrentContextChange -= PrecacheQueryResultsOnConnect;
        }

        public static void PrecacheQueryResultsOnConnect(object sender, EventArgs e)
        {
            try
            {
                IDictionary<string, object> currentContext = null;
                // A sender whose type doesn't match the compiled IContextProvider is still
                // accepted when it implements an interface of that full name; CurrentContext is
                // then read by reflection and stays null if it is missing or not a string-keyed
                // dictionary.
                if (sender is IContextProvider icp)
                    currentContext = icp.CurrentContext;
                else if (sender.GetType().GetInterface("Microsoft.SqlServer.Management.IContextProvider") != null)
                    currentContext = sender.GetType().GetProperty("CurrentContext")?.GetValue(sender)
                        as IDictionary<string, object>;

                // Because && binds tighter than ||, this passes when either spelling of the
                // skeleton key equals "Server", so only the server node itself triggers
                // precaching.
                if (currentContext != null)
                    if (currentContext.ContainsKey("ssms:UrnPathSkelton")
                        && currentContext["ssms:UrnPathSkelton"].ToString() == "Server" ||
                        currentContext.ContainsKey("ssms:UrnPathSkeleton")
                        && currentContext["ssms:UrnPathSkeleton"].ToString() == "Server")
                        if (currentContext.ContainsKey("ssms:ConnectionInfo"))
                        {
                            var connectionInfoCurrentContext = currentContext["ssms:ConnectionInfo"];

                            if (connectionInfoCurrentContext is SqlConnectionInfoWithConnection info)
                            {
                                // A null server name is stored under the empty key; a later
                                // connect to the same server replaces the earlier connection.
                                ServerConnections.AddOrUpdate(info.ServerName ?? "", info.ServerConnection, (_, _) => info.ServerConnection);

                                Urn urn;
                                // The node's UrnPath is used when present and non-empty; otherwise
                                // a server-level URN is taken from an SMO Server built on the
                                // connection, and a warning is logged.
                                if (currentContext.ContainsKey("ssms:UrnPath")
                                    && currentContext["ssms:UrnPath"] != null
                                    && !string.IsNullOrEmpty(currentContext["ssms:UrnPath"].ToString()))
                                    // Can sometimes result in a forever-loading loop in <=v18.0.1.3, so
                                    // using UrnPath context is a bit risky, but whatever
                                    urn = new Urn(currentContext["ssms:UrnPath"].ToString());
                                else
                                {
                                    urn = new Server(info.ServerConnection.ThrowIfNull("ServerConnection")).Urn;
                                    ExceptionHandler.Warn(new Exception("SqlConnectionInfo does not contain UrnPath"),
                                        "precache-no-urnpath");
                                }

                                // The queries run on a thread-pool task so the context-change
                                // event returns at once; exceptions thrown inside the task are not
                                // seen by the catch below.
                                Task.Run(() =>
                                {
                                    Func<string, DataSet> executeSql = s =>
                                        ExecuteSqlAgainstServer(s, false, true, info.ConnectionString, null);
                                    var serverContext = ServerContext.Load(urn, executeSql, out var fromCache);

                                    // Availability groups are cached only for a freshly loaded
                                    // server context, and only when no cache key yet begins with
                                    // this server name, so repeated connects skip the second
                                    // query.
                                    if (!fromCache && serverContext != null && !AvailabilityGroupHelper.IsServerInCacheAtAll(serverContext.ServerName))
                                    {
                                        AvailabilityGroupHelper.CacheAvailabilityGroupsForServer(serverContext.ServerName, serverContext.IsHadrEnabled, executeSql);
                                    }
                                }).FireAndForget("PrecacheQueryResultsOnConnect");
                            }
                        }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogSilently(ex, "DatabaseContext.PrecacheQueryResultsOnConnect");
            }
        }

        public static DatabaseContext Load(INodeInformation node, Context_Type context = Context_Type.Context)
        {
            string urnPath;
            switch (context)
            {
                case Context_Type.Context:
                    urnPath = node.Context;
                    break;
                case Context_Type.NavigationContext:
                    urnPath = node.NavigationContext;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(context));
            }

            return Load(new Urn(urnPath), ConnectionConjurer.GetConnectionString(node), ConnectionConjurer.GetServerConnection(node));
        }

        /// <summary>
        /// Returns the cached context for the URN's server and database when there is one;
        /// otherwise builds a context, which runs server queries, and caches it.
        /// </summary>
        public static DatabaseContext Load(Urn urn, string connectionString, ServerConnection ssmsConnection)
        {
            // If cached, we can return early
            if (TryLoadFromCache(urn, out var cachedDbCtx) && cachedDbCtx != null)
                return cachedDbCtx;

            // This check comes after the cache lookup, so a null connection string still succeeds
            // on a cache hit.
            connectionString.ThrowIfNull(nameof(connectionString));

            // Detect database
            string databaseName;

            // Agent job URNs carry no database, so a fixed name is used and the connection string
            // is left unchanged.
            if (Common.IsSqlJob(urn))
            {
                databaseName = "SQLServerAgent";
            }
            else
            {
                // Figure out which database this is from urn
                databaseName = GetDatabaseName(urn);

                // Make sure it is in the connection string
                if (connectionString.IndexOf(";database=", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    // The name is appended only when ";database=" appears in no letter case:
                    // "Server=S1" with database "Sales" becomes "Server=S1;Database=Sales", while
                    // "Server=S1;Database=Other" is kept.
                    connectionString += ";Database=" + databaseName;
                }
            }

            // The server context query passes true as the third argument, while the base-name
            // query passes the IsSqlAzure value that this server context reports.
            ServerContext serverContext = ServerContext.Load(urn, sql => ExecuteSqlAgainstServer(sql, false, true, connectionString, ssmsConnection), out bool _);
            var baseComponentName = GetBaseComponentName(urn, serverContext.IsHadrEnabled, sql => ExecuteSqlAgainstServer(sql, false, serverContext.IsSqlAzure, connectionString, ssmsConnection));
            DatabaseContext dbCtx = new DatabaseContext(ssmsConnection, connectionString, baseComponentName, databaseName, serverContext);

            // Cache and return
            CacheSave(urn, dbCtx);

            return dbCtx;
        }

        private DatabaseContext(ServerConnection ssmsConnection, string connectionString, string baseComponentName, string databaseName, ServerContext serverContext)
        {
            _serverContext = serverContext;
            DatabaseName = databaseName;
            _ssmsConnection = ssmsConnection;
            _connectionString = connectionString;
            BaseComponentName = baseComponentName;
        }

        private static string GetDatabaseName(Urn urn)
        {
            var dbName = urn.ThrowIfNull(nameof(urn))
                .GetAttribute("Name", "Database");

            return dbName ?? throw new InvalidCastException("Urn does not contain database information");
        }

        /// <summary>
        /// The first cell of the result is turned into text and parsed with the current culture,
        /// then treated as UTC by giving it a zero offset.
        /// </summary>
        public DateTimeOffset GetServerTimeUtc()
        {
            var ds = ExecuteSqlAgainstServer("SELECT GETUTCDATE()", false, IsSqlAzure, _connectionString, _ssmsConnection);
            return new DateTimeOffset(DateTime.Parse(ds.Tables[0].Rows[0].ItemArray[0].ToString()), TimeSpan.Zero);
        }

        public string DatabaseName { get; }

        public string ServerEdition => _serverContext.ServerEdition;

        public string BaseComponentName { get; }

        public string ServerVersion => _serverContext.ProductVersion;

        public bool IsSqlAzure => _serverContext.IsSqlAzure;

        [Obsolete("Inappropriate object access - remove when possible")]
        public string ConnectionString => _connectionString;

        public bool IsLocalDb => _serverContext.IsLocalDb;

        public DataSet ExecuteSqlAgainstServer(string sql, bool databaseAccessRequired)
        {
            return ExecuteSqlAgainstServer(sql, databaseAccessRequired, IsSqlAzure, _connectionString, _ssmsConnection);
        }

        /// <summary>
        /// Returns the server name for agent jobs and whenever the setting is off. Otherwise
        /// database "Sales" on "SQL1" in group "AG1" yields "AG1", and a null group keeps "SQL1".
        /// </summary>
        private static string GetBaseComponentName(Urn urn, bool IsHadrEnabled, Func<string, DataSet> ExecuteSql)
        {
            string serverName = ServerContext.GetServerName(urn);

            if (Common.IsSqlJob(urn))
                return serverName;

            if (Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName)
            {
                string databaseName = GetDatabaseName(urn);
                string agName = AvailabilityGroupHelper.GetAvailabilityGroupName(serverName, databaseName, IsHadrEnabled, ExecuteSql);

                if (agName != null)
                {
                    serverName = agName;
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.AvailabilityGroupNameUsed);
                }
            }

            return serverName;
        }

        /// <summary>
        /// Thread-safe static dictionary to hold latest cached <see cref="DatabaseContext"/>
        /// </summary>
        private static readonly ConcurrentDictionary<string, DatabaseContext> _cache = new ConcurrentDictionary<string, DatabaseContext>();
        /// <summary>
        /// Filled by the precache handler and keyed by server name with the default case-sensitive
        /// comparer; the last connection seen for a name wins.
        /// </summary>
        public static readonly ConcurrentDictionary<string, ServerConnection> ServerConnections = new ConcurrentDictionary<string, ServerConnection>();

        /// <summary>
        /// Derives the same "server|database" key as CacheSave, with agent jobs using
        /// "SQLServerAgent". A URN lacking either Name attribute is a miss, and keys compare
        /// case-sensitively.
        /// </summary>
        internal static bool TryLoadFromCache(Urn urn, out DatabaseContext dbCtx)
        {
            dbCtx = null;
            var dbName = urn?.GetAttribute("Name", "Database");
            string serverName = urn?.GetAttribute("Name", "Server");

            if (Common.IsSqlJob(urn))
                dbName = "SQLServerAgent";

            if (dbName == null || serverName == null) return false;

            string key = $"{serverName}|{dbName}";
            return _cache.TryGetValue(key, out dbCtx);
        }

        /// <summary>
        /// A URN without both names is never cached, so Load rebuilds its context every time; an
        /// existing entry for the key is overwritten.
        /// </summary>
        private static void CacheSave(Urn urn, DatabaseContext dbCtx)
        {
            var dbName = urn?.GetAttribute("Name", "Database");
            string serverName = urn?.GetAttribute("Name", "Server");

            if (Common.IsSqlJob(urn))
                dbName = "SQLServerAgent";

            if (dbName == null || serverName == null) return;

            string key = $"{serverName}|{dbName}";
            _cache.AddOrUpdate(key, dbCtx, (_, _) => dbCtx);
        }
    }
}
