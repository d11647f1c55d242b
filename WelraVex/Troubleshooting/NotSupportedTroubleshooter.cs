using System;
using System.Collections.Generic;
using System.Text;
using WelraVex.VCS;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// Builds the diagnostic log shown when an operation fails in a way that suggests the
    /// repository is not compatible, for the user to copy and send to support.
    /// </summary>
    internal static class NotSupportedTroubleshooter
    {
        public static string GetLogMessage(ConnectionInfo conn, Exception ex, List<VCSFile> changedFiles)
        {
            var log = new StringBuilder();
            log.AppendLine($"WelraVex {Common.ProductVersion}, {Environment.OSVersion}");
            if (conn != null)
            {
                // User info is left out of the URL so that no password is copied along.
                var url = Uri.TryCreate(conn.VersionControlUrl, UriKind.Absolute, out Uri uri)
                    ? uri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped)
                    : conn.VersionControlUrl;
                log.AppendLine($"Repository: {conn.Type} {conn.Protocol} {url}");
                log.AppendLine($"Branch: {(string.IsNullOrEmpty(conn.Branch) ? "(default)" : conn.Branch)}");
                log.AppendLine($"Root directory: {conn.RootDirectory}; server name in path: {conn.IncludeServerNameInPath}; database name in path: {conn.IncludeDatabaseNameInPath}; schema in file name: {conn.PutSchemaInFileName}");
            }
            log.AppendLine($"Changed files: {changedFiles?.Count ?? 0}");
            try
            {
                foreach (var file in changedFiles ?? new List<VCSFile>())
                    log.AppendLine($"    {file.RelPath_FwdSlash}{(file.IsInDB ? "" : " (deleted)")}");
            }
            catch (Exception pathEx)
            {
                log.AppendLine($"    (file paths unavailable: {pathEx.Message})");
            }
            log.AppendLine("Error:");
            log.AppendLine(ex?.ToString() ?? "(none)");
            return log.ToString();
        }
    }
}
