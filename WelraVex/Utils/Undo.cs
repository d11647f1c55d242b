using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Framework;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// "Undo Changes": finds the script an object is to be put back to. The caller opens it in a query
    /// window; nothing is run here.
    /// </summary>
    internal static class Undo
    {
        /// <summary>
        /// Lets the user pick a revision in the history window (with a diff against the database); a
        /// folder keeps no history, only its one script of the object, which is then the one to go back
        /// to. What the script uses is checked against the database; quick undo ("Skips dependency
        /// checking ... against non-table objects") leaves that check out for an object that is not a
        /// table. The callback starts a commit of the object, offered when it has no history yet.
        /// </summary>
        public static async Task<string> UndoAsync(VCSFile vcsFile, DBObject datum, IProgress<ProgressLog> progress, CancellationToken cancellationToken, Func<Task> commitCallback, IWin32Window parentWindow)
        {
            var connection = ConnectionInfo.Load(datum.DatabaseContext);
            var script = connection.Type == VersionControlSystem.VCS_Type.Git || connection.Type == VersionControlSystem.VCS_Type.Subversion
                ? await PickRevisionAsync(connection, datum, progress, cancellationToken, commitCallback, parentWindow)
                : await vcsFile.GetRepoScriptAsync() ?? throw new Exception("Object is not present in repository. Has it been committed?");

            if (!Settings.CurrentSettings.UndoQuick || datum.DataObjectType == ObjectContextMenuGroup.Table)
                await CheckDependenciesAsync(script, datum, progress, cancellationToken);
            return script;
        }

        private static async Task<string> PickRevisionAsync(ConnectionInfo connection, DBObject datum, IProgress<ProgressLog> progress, CancellationToken cancellationToken, Func<Task> commitCallback, IWin32Window parentWindow)
        {
            // The database's script fills the history window's "Diff with Database" tab; without it
            // the tab is left out.
            if (datum.Script == null)
            {
                progress.Preparing("Generating script");
                try
                {
                    using var smo = new SMOOperations(datum.ConnectionString, datum.Server, datum.Database, cancellationToken);
                    await Task.Run(() => datum.GenerateScript(smo), cancellationToken);
                }
                catch (Exception ex) when (!ex.IsCancellation())
                {
                    progress.Warn("Unable to script the object from the database: " + ex.Message);
                }
            }

            var revision = await HistoryForm.GetRevision(connection, HistoryFormModel.ContextType.Item, parentWindow, progress, cancellationToken,
                () => commitCallback().FireAndForget("Undo.StartCommit", true), datum);
            return revision.Result?.Script ?? throw new Exception("The object does not exist at the selected revision");
        }

        /// <summary>
        /// Warns of the tables, views, functions and procedures the script uses that the database no
        /// longer has, since the script would then fail or bind to nothing.
        /// </summary>
        private static async Task CheckDependenciesAsync(string script, DBObject datum, IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            progress.Preparing("Checking dependencies");
            var fragment = new TSql160Parser(false).Parse(new StringReader(script), out var errors);
            if (errors.Count > 0)
            {
                progress.Warn("The selected script could not be parsed, so its dependencies were not checked");
                return;
            }
            var visitor = new ReferenceVisitor();
            fragment.Accept(visitor);
            var used = visitor.GetReferences();
            if (used.Count == 0)
                return;

            var objects = await DBObject.LoadAsync(ObjectContextMenuGroup.Database, datum.ConnectionString, datum.DatabaseContext).AbortOnCancellation(cancellationToken);
            var existing = new HashSet<string>(objects.Select(x => $"{x.Schema}.{x.Name}"), StringComparer.OrdinalIgnoreCase);
            foreach (var name in used.Where(x => !existing.Contains(x)).OrderBy(x => x))
                progress.Warn($"{name} is used by the selected script but is not in the database");
        }

        private sealed class ReferenceVisitor : TSqlFragmentVisitor
        {
            private readonly List<SchemaObjectName> _names = new List<SchemaObjectName>();
            /// <summary>
            /// Common table expressions and aliases, which unqualified names may stand for.
            /// </summary>
            private readonly HashSet<string> _localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public override void Visit(NamedTableReference node)
            {
                _names.Add(node.SchemaObject);
                if (node.Alias != null)
                    _localNames.Add(node.Alias.Value);
            }

            public override void Visit(SchemaObjectFunctionTableReference node) => _names.Add(node.SchemaObject);

            public override void Visit(ExecutableProcedureReference node) => _names.Add(node.ProcedureReference?.ProcedureReference?.Name);

            public override void Visit(CommonTableExpression node) => _localNames.Add(node.ExpressionName.Value);

            /// <summary>
            /// "schema.name" of each object the script uses in this database; names on other
            /// databases or servers, temporary tables, system objects and unqualified sp_/xp_
            /// procedures are left out, and any other unqualified name is taken to be in dbo.
            /// </summary>
            public HashSet<string> GetReferences()
            {
                var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in _names.Where(x => x?.BaseIdentifier != null && x.ServerIdentifier == null && x.DatabaseIdentifier == null))
                {
                    var baseName = name.BaseIdentifier.Value;
                    var schema = name.SchemaIdentifier?.Value;
                    if (baseName.StartsWith("#") || (schema == null && (_localNames.Contains(baseName) || IsSystemProcedure(baseName))))
                        continue;
                    if (string.Equals(schema, "sys", StringComparison.OrdinalIgnoreCase) || string.Equals(schema, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                        continue;
                    references.Add($"{schema ?? "dbo"}.{baseName}");
                }
                return references;
            }

            private static bool IsSystemProcedure(string name) => name.StartsWith("sp_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("xp_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
