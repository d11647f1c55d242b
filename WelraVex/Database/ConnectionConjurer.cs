using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace WelraVex.Database
{
    /// <summary>
    /// Connection details of an Object Explorer node.
    /// </summary>
    internal static class ConnectionConjurer
    {
        public static string GetConnectionString(INodeInformation node)
        {
            return node.Connection.ConnectionString;
        }

        /// <summary>
        /// The open connection SSMS holds for the node's server: the node's own, else the one kept when the
        /// server was last selected; null when there is neither.
        /// </summary>
        public static ServerConnection GetServerConnection(INodeInformation node)
        {
            if (node.Connection is SqlConnectionInfoWithConnection info && info.ServerConnection != null)
                return info.ServerConnection;

            return DatabaseContext.ServerConnections.TryGetValue(node.Connection.ServerName ?? "", out var connection) ? connection : null;
        }
    }
}
