using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using WelraVex.Telemetry;


namespace WelraVex.Database
{
    /// <summary>
    /// Maps "server|database" to an availability group name; a cached null means the database is
    /// known to have no group, or its group name could not be found.
    /// </summary>
    internal static class AvailabilityGroupHelper
    {
        /// <summary>
        /// Keys are case-insensitive, so the same server or database names differing only in case
        /// share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Attempts to load the availability group for the given server and database from cache
        /// </summary>
        /// <param name="serverName">The server name</param>
        /// <param name="databaseName">The database name</param>
        /// <param name="agName">The availability group name found in the cache, which may be null</param>
        /// <returns>Whether a value has been cached for the given server and database</returns>
        private static bool CacheTryLoad(string serverName, string databaseName, out string agName)
        {
            // A hit can still return null in agName; callers must treat "found" and "non-null" as
            // separate things.
            return _cache.TryGetValue($"{serverName}|{databaseName}", out agName);
        }

        /// <summary>
        /// Caches the availability group name for the given server and database
        /// </summary>
        /// <param name="serverName">The server name</param>
        /// <param name="databaseName">The database name</param>
        /// <param name="agName">The availability group name</param>
        private static void CacheSave(string serverName, string databaseName, string agName)
        {
            _cache.AddOrUpdate($"{serverName}|{databaseName}", agName, (_, _) => agName);
        }

        /// <summary>
        /// Checks if the server name is in the availability group cache
        /// </summary>
        /// <param name="serverName">The server name</param>
        /// <returns>Whether the server name is in the availability group cache</returns>
        public static bool IsServerInCacheAtAll(string serverName)
        {
            // This is a prefix match on the whole key, so server "SQL1" also matches keys for
            // "SQL10".
            return _cache.Keys.Any(x => x.StartsWith(serverName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retrieves the availability group name for the given server and database
        /// </summary>
        /// <param name="serverName">The server name</param>
        /// <param name="databaseName">The database name</param>
        /// <param name="IsHadrEnabled">Whether or not the server is enabled for availability groups</param>
        /// <param name="ExecuteSql">The ExecuteSql command to fetch database membership</param>
        /// <returns>An availability group name, or null if it could not be found</returns>
        public static string GetAvailabilityGroupName(string serverName, string databaseName, bool IsHadrEnabled, Func<string, DataSet> ExecuteSql)
        {
            if (!IsHadrEnabled)
                return null;

            // Cached nulls return here too, so a failed lookup is not retried for that database
            // until the process restarts.
            if (CacheTryLoad(serverName, databaseName, out var agName))
                return agName;

            // A miss reloads membership for every database on the server at once, not just this
            // one.
            CacheAvailabilityGroupsForServer(serverName, IsHadrEnabled, ExecuteSql);
            if (CacheTryLoad(serverName, databaseName, out var refreshedAgName))
                return refreshedAgName;

            // The null is stored so the next call for this database skips the two queries.
            CacheSave(serverName, databaseName, null);
            ExceptionHandler.Log(new Exception("Database is in an availability group, but was unable to obtain the availability group name"), "GetAvailabilityGroupName");

            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.AvailabilityGroupError, "No results");

            return null;
        }

        /// <summary>
        /// Caches all availability groups for the given server
        /// </summary>
        /// <param name="serverName">The server name</param>
        /// <param name="IsHadrEnabled">Whether or not the server is enabled for availability groups</param>
        /// <param name="ExecuteSql">The ExecuteSql command to fetch database membership</param>
        public static void CacheAvailabilityGroupsForServer(string serverName, bool IsHadrEnabled, Func<string, DataSet> ExecuteSql)
        {
            if (!IsHadrEnabled)
                return;

            var dbMembership = GetDatabaseMembership(ExecuteSql);

            // Databases not in a group are cached as null so later lookups for them hit the cache.
            dbMembership
                .Where(x => x.Item2 == false)
                .ToList()
                .ForEach(x => CacheSave(serverName, x.Item1, null));

            // The group query runs only if at least one database reports membership, which avoids
            // it on servers where no database is in a group.
            if (dbMembership.Any(x => x.Item2 == true))
                GetAvailabilityGroups(ExecuteSql)
                .ForEach(x => CacheSave(serverName, x.Item1, x.Item2));
        }

        [SuppressMessage("Reliability", "CC0033:Dispose Fields Properly", Justification = "The ref to this is passed where it should be")]
        internal static List<(string, bool)> GetDatabaseMembership(Func<string, DataSet> ExecuteSql)
        {
            try
            {
                // The query returns is_in_ag as 1 or 0; GetDatabaseMembershipFromDataSet compares
                // its text to "1".
                var dataSet = ExecuteSql("select name as database_name, case when group_database_id is null then 0 else 1 end as is_in_ag from sys.databases");

                return GetDatabaseMembershipFromDataSet(dataSet).ToList();
            } catch (Exception e)
            {
                ExceptionHandler.Log(e, "GetDatabaseMembership");
            }

            // Errors are logged and give an empty list, so nothing is cached and the next lookup
            // queries again.
            return new List<(string, bool)>();
        }

        internal static IEnumerable<(string, bool)> GetDatabaseMembershipFromDataSet(DataSet dataSet)
        {
            // A null DataSet or one with no tables yields nothing instead of throwing.
            if (dataSet?.Tables.Count > 0)
            {
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    yield return (row["database_name"].ToString(), row["is_in_ag"].ToString() == "1");
                }
            }
        }

        [SuppressMessage("Reliability", "CC0033:Dispose Fields Properly", Justification = "The ref to this is passed where it should be")]
        internal static List<(string, string)> GetAvailabilityGroups(Func<string, DataSet> ExecuteSql)
        {
            try
            {
                var dataSet = ExecuteSql(
                    @"SELECT ag.[name] AS ag_name, db.[database_name]
FROM sys.availability_databases_cluster db
JOIN sys.availability_groups_cluster ag ON db.group_id = ag.group_id");

                return GetAvailabilityGroupsFromDataSet(dataSet).ToList();
            }
            catch (Microsoft.SqlServer.Management.Common.ExecutionFailureException e) when (e.InnerException is SqlException innerException && innerException.Number == 208)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.AvailabilityGroupNotSupported);
                ExceptionHandler.Log(new Exception("Database is in an availability group, but encountered an error obtaining the availability group name", innerException), "GetAvailabilityGroups");
                return new List<(string, string)>(); // object name not recognized; invalid in earlier version
            }
            catch (Microsoft.SqlServer.Management.Common.ExecutionFailureException e) when (e.InnerException is SqlException innerException && (innerException.Number == 300 || innerException.Number == 297))
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.AvailabilityGroupNotAuthorized);
                ExceptionHandler.Log(new Exception("Database is in an availability group, but encountered an error obtaining the availability group name", innerException), "GetAvailabilityGroups");
                return new List<(string, string)>(); // availability group name not recognized; the current user does not have permissions on the current object
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(new Exception("Database is in an availability group, but encountered an error obtaining the availability group name", e), "GetAvailabilityGroups");
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.AvailabilityGroupError);
                return new List<(string, string)>();
            }
        }

        internal static IEnumerable<(string, string)> GetAvailabilityGroupsFromDataSet(DataSet dataSet)
        {
            if (dataSet?.Tables.Count > 0)
            {
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    // The tuple order is (database, group), which is the opposite of the query's
                    // column order.
                    yield return (row["database_name"].ToString(), row["ag_name"].ToString());
                }
            }
        }
    }
}
