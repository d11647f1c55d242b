using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelraVex.Database;
using ObjectContextMenuGroup = Framework.ObjectContextMenuGroup;

namespace WelraVex.VCS
{
    /// <summary>
    /// A database object as named by its path in the repository.
    /// </summary>
    internal record SqlObjectIdentification(ObjectContextMenuGroup Type, string Name, string Schema);

    /// <summary>
    /// Reads a script file's path back into the object it holds, the reverse of
    /// ConnectionInfo.GetPathToDepth_*: database-level folders, then [schema folder /] type
    /// folder / file, with the schema in the file name when PutSchemaInFileName is set.
    /// </summary>
    internal static class SqlObjectIdentifier
    {
        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '/', '\\' };

        /// <summary>
        /// Types that are written to files; folder kinds are not.
        /// </summary>
        private static readonly ObjectContextMenuGroup[] ScriptedTypes = Enum.GetValues(typeof(ObjectContextMenuGroup)).Cast<ObjectContextMenuGroup>()
            .Where(x => !x.ToString().EndsWith("_List") && !new[] { ObjectContextMenuGroup.Unknown, ObjectContextMenuGroup.Database, ObjectContextMenuGroup.Folder, ObjectContextMenuGroup.UDF, ObjectContextMenuGroup.JobServer }.Contains(x))
            .ToArray();

        /// <summary>
        /// False when the path is not a script below the connection's database folder, or when
        /// its folder fits more than one type (e.g. combined function folders), since a wrong guess
        /// could get another object's file deleted.
        /// </summary>
        public static bool TryIdentifyObject(Uri path, ConnectionInfo connection, out SqlObjectIdentification identification)
        {
            identification = null;
            var parts = (path.IsAbsoluteUri ? path.LocalPath : Uri.UnescapeDataString(path.OriginalString)).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var baseParts = connection.RelPath_DatabaseLevel.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

            // The database-level folders are searched from the end, since the working directory
            // above them is not known here. The file and its type folder follow them.
            for (var start = parts.Length - 2; start >= baseParts.Length; start--)
            {
                if (!baseParts.Select((x, i) => string.Equals(x, parts[start - baseParts.Length + i], StringComparison.OrdinalIgnoreCase)).All(x => x))
                    continue;

                var matches = ScriptedTypes.Select(type => Identify(type, parts.Skip(start).ToArray(), connection)).Where(x => x != null).ToList();
                if (matches.Count == 1)
                {
                    identification = matches[0];
                    return true;
                }
                if (matches.Count > 1)
                    return false;
            }
            return false;
        }

        private static SqlObjectIdentification Identify(ObjectContextMenuGroup type, string[] parts, ConnectionInfo connection)
        {
            string typeFolder;
            try
            {
                typeFolder = connection.GetObjectTypeOutputFolderName(type);
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            var file = parts.Last();
            if (!file.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) return null;
            var fileName = file.Substring(0, file.Length - 4);

            var hasSchema = DBObject.TypeHasSchema(type);
            var schemaFolder = hasSchema && !connection.PutSchemaInFileName;
            var typeParts = typeFolder.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var folders = parts.Take(parts.Length - 1).ToArray();
            if (folders.Length != typeParts.Length + (schemaFolder ? 1 : 0) ||
                !typeParts.Select((x, i) => string.Equals(x, folders[folders.Length - typeParts.Length + i], StringComparison.OrdinalIgnoreCase)).All(x => x))
                return null;

            string schema = null, name = fileName;
            if (schemaFolder)
            {
                schema = folders[0];
            }
            else if (hasSchema)
            {
                // "dbo.MyProc.sql"; a file without a dot is an object with an empty schema. Escaped
                // names keep their dots, so the first dot is taken as the separator.
                var dot = fileName.IndexOf('.');
                schema = dot < 0 ? "" : fileName.Substring(0, dot);
                name = dot < 0 ? fileName : fileName.Substring(dot + 1);
            }
            return new SqlObjectIdentification(type, Common.UnescapeName(name), Common.UnescapeName(schema));
        }
    }
}
