using System;
using System.Data;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using SSMSAddin.Database.MsSql;
using WelraVex.Extensions;

namespace WelraVex.Database
{
    internal partial class DatabaseContext : IDisposable
    {
        /// <summary>
        /// Runs a query. SSMS's own connection to the server is used when there is one and the
        /// query names its database itself; a query that needs the database as its context, or
        /// any query on Azure SQL (where a server connection cannot reach other databases), opens
        /// a connection from the connection string instead.
        /// </summary>
        public static DataSet ExecuteSqlAgainstServer(string sql, bool databaseAccessRequired, bool isSqlAzure, string connectionString, ServerConnection ssmsConnection)
        {
            if (ssmsConnection != null && !databaseAccessRequired && !isSqlAzure)
            {
                // SSMS shares this connection between threads, so one query runs on it at a time.
                lock (ssmsConnection)
                {
                    return ssmsConnection.ExecuteWithResults(sql);
                }
            }
            return new MsSql(connectionString).ExecuteDataSet(sql);
        }

        /// <summary>
        /// Catalog queries name the database in the query, so the server connection is enough.
        /// </summary>
        public DataSet ExecuteSqlAgainstServer(string sql) => ExecuteSqlAgainstServer(sql, false);

        /// <summary>
        /// Loads the context through the connection SSMS opened to the Urn's server (seen when the
        /// server was selected in Object Explorer).
        /// </summary>
        public static DatabaseContext Load(Urn urn)
        {
            if (TryLoadFromCache(urn, out var cached) && cached != null)
                return cached;
            var serverName = urn.ThrowIfNull(nameof(urn)).GetAttribute("Name", "Server") ?? "";
            if (!ServerConnections.TryGetValue(serverName, out var connection) || connection == null)
                throw new InvalidOperationException($"No connection to server {serverName} is open in Object Explorer");
            return Load(urn, connection.ConnectionString, connection);
        }

        public static DatabaseContext Load(Urn urn, string connectionString) => Load(urn, connectionString, null);

        /// <summary>
        /// Drops this context from the cache, so a context loaded for a single pass (such as a
        /// whole-server commit) is not kept; the next Load reads the server again.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in _cache)
            {
                if (ReferenceEquals(entry.Value, this))
                    _cache.TryRemove(entry.Key, out _);
            }
        }
    }
}
