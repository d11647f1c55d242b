using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace WelraVex.Database
{
    /// <summary>
    /// Object Explorer node helpers for the menu items.
    /// </summary>
    internal static class NodeExtensions
    {
        /// <summary>
        /// The database context of the node, read from its Context or NavigationContext Urn.
        /// </summary>
        public static DatabaseContext GetDatabaseContext(this INodeInformation node, DatabaseContext.Context_Type context = DatabaseContext.Context_Type.Context)
        {
            return DatabaseContext.Load(node, context);
        }

        /// <summary>
        /// True for SQL Server Agent nodes (job server, jobs folder, job).
        /// </summary>
        public static bool IsSqlJob(this INodeInformation node)
        {
            return Common.IsSqlJob(new Urn(node.Context));
        }
    }
}
