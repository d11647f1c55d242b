using System;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using WelraVex.Extensions;

namespace WelraVex.Database
{
    /// <summary>
    /// This contains information about the server.
    /// </summary>
    internal record ServerContext(string ServerName, string ServerEdition, string ProductVersion, bool IsHadrEnabled, bool IsLocalDb)
    {
        /// <summary>
        /// Keyed by server name with the default ordinal comparer, so names that differ only in
        /// case get separate entries. Entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ServerContext> _cache = new ConcurrentDictionary<string, ServerContext>();

        /// <summary>
        /// Is this an Sql Azure instance?
        /// </summary>
        public bool IsSqlAzure => ServerEdition.IndexOf("azure", StringComparison.OrdinalIgnoreCase) >= 0;

        public static System.Collections.Generic.ICollection<ServerContext> CachedDatabaseContexts => _cache.Values;

        /// <summary>
        /// Returns the cached context for the server, querying the database only when none is cached.
        /// </summary>
        public static ServerContext Load(Urn urn, Func<string, DataSet> ExecuteSql, out bool cacheHit)
        {
            var serverName = GetServerName(urn);

            //Check cache first
            if (_cache.TryGetValue(serverName, out ServerContext? storedContext) &&
                storedContext != null)
            {
                cacheHit = true;
                return storedContext;
            }

            cacheHit = false;
            // Two threads that miss the cache together both run this query. The AddOrUpdate below
            // keeps whichever result is stored last.
            var xp = ExecuteSql.Invoke("SELECT serverproperty('Edition') as server_edition, serverproperty('ProductVersion') as product_version, serverproperty('IsHadrEnabled') as is_hadr_enabled, serverproperty('IsLocalDB') as is_local_db");

            // Expects exactly one row. An empty result set throws here, and nothing is cached.
            DataRow row = xp.Tables[0].Rows[0];
            var newCtx = new ServerContext(
                serverName,
                row["server_edition"].ToString(),
                row["product_version"].ToString(),
                row["is_hadr_enabled"].ToString() == "1",
                row["is_local_db"].ToString() == "1"
            );

            //Store in cache for next use
            return _cache.AddOrUpdate(serverName, newCtx, (_, _) => 
            {
                // We would have returned early by this point if something was found in cache
                return newCtx;
            });
        }

        public static string GetServerName(Urn urn)
        {
            return CleanLocalDbHash(urn.ThrowIfNull().GetAttribute("Name", "Server") ?? throw new InvalidCastException("Urn does not contain server information"));
        }

        private static string CleanLocalDbHash(string serverName)
        {
            if(serverName.Contains(@"\LOCALDB#")) 
            {
                // Drops the text from the last '#' onward, so "(localdb)\LOCALDB#ab12" becomes
                // "(localdb)\LOCALDB". Every connection to the same LocalDB instance then shares
                // one cache key.
                serverName = serverName.Substring(startIndex: 0, length: serverName.LastIndexOf('#'));
            }
            return serverName;
        }
    }
}
