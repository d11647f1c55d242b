/*
 * Prepares T-SQL object scripts for storage and comparison, and drives the scripting of database
 * objects. Scripts get a one-line header prepended, and PrepScriptForCompare undoes that. It also
 * strips session SET lines, GO separators and surrounding blank lines, so two copies of one object
 * compare equal. GenerateScripts scripts a list of DBObject items in parallel over a shared pool
 * of SMOOperations connections, recording unreadable objects and telemetry.
 * ConvertCreateToCreateOrAlter first splits a script into GO-separated batches through
 * AddBatchTerminators3, which falls back to a ScriptDom-based splitter, then rewrites CREATE and
 * ALTER of procedures, views, functions and triggers to CREATE OR ALTER.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.SqlParser.Parser;
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelraVex.Database;
using WelraVex.Utils;
using WelraVex.Forms;
using WelraVex.Telemetry;

namespace WelraVex.Extensions
{
    using ObjectContextMenuGroup = Framework.ObjectContextMenuGroup;

    /// <summary>
    /// Stateless extension methods apart from the parser self-test result cached in
    /// _sqlParserWorks.
    /// </summary>
    internal static class ScriptExtensions
    {
        public static string PrependScriptHeader(this string script, string type, string schema, string name)
        {
            // With schema "dbo" and name "Orders" the description is "[dbo].[Orders]"; with a null
            // schema it is just "[Orders]".
            string description = schema == null ? $"[{name}]" : $"[{schema}].[{name}]";
            return PrependScriptHeader(script, type, description, schema, name);
        }

        private static string PrependScriptHeader(this string script, string type, string description, string schema, string name)
        {
            // The header is followed by two line-break elements. RemoveSELLEROHeader finds this
            // line only by the marker text it contains, so changing that text stops the header
            // from being stripped before comparison.
            return script.ThrowIfNull(nameof(script)).Prepend(new[] { $"/****** Object:  {type} {description}    Committed by WelraVex https://www.welravex.com ******/", "\r\n", "\r\n" });
        }

        public static string PrependScriptHeader(this string script, ObjectContextMenuGroup type, string schema, string name)
        {
            // Unlike FriendlyName, the two function kinds map to names without a space; every
            // other value uses its enum name.
            return script.PrependScriptHeader(type switch { ObjectContextMenuGroup.TableFunction => "TableFunction", ObjectContextMenuGroup.ScalarFunction => "ScalarFunction", _ => type.ToString() }, schema, name);
        }

        /// <summary>
        /// StringSplitOptions.None keeps empty entries, so blank lines survive as empty strings and
        /// the line structure is kept.
        /// </summary>
        private static string[] SplitByLines(this string input) => input.Split(Common.PossibleLineEndings, StringSplitOptions.None);
        /// <summary>
        /// Only line-ending characters are trimmed; spaces and tabs at the edges stay.
        /// </summary>
        private static string RemoveSurroundingEmptyLines(this string input) => input.Trim(Common.PossibleLineEndings_Char);
        private static string RemoveEmptyLinesAtTop(this string input) => input.TrimStart(Common.PossibleLineEndings_Char);
        //The first line won't have any empty lines before this, so just check the first one and skip or don't.
        private static string[] RemoveSELLEROHeader(this string[] input) => input is { Length: >= 1 } && input[0].Contains("Committed by WelraVex https://www.welravex.com") ? input.Skip(1).ToArray() : input;
        /// <summary>
        /// Rejoining with CRLF makes scripts that arrived with different line endings compare
        /// equal.
        /// </summary>
        private static string JoinWithStandardLineEndings(this string[] input) => string.Join("\r\n", input);

        /// <summary>
        /// With the default flag, ["SELECT 1", "", "GO", "SELECT 2"] becomes ["SELECT 1", "SELECT
        /// 2"]: the blank line collected before GO is popped when GO is seen. With false the blank
        /// line stays.
        /// </summary>
        private static string[] RemoveGoLines(this string[] input, bool alsoRemoveEmptyLinesAfterGo = true)
        {
            var content = new List<string>();
            foreach (var line in input)
            {
                // The match ignores case and surrounding whitespace, but a GO line that also
                // carries a count or a comment is kept as content.
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    if (alsoRemoveEmptyLinesAfterGo)
                        while (content.Count > 0 && string.IsNullOrWhiteSpace(content.Last()))
                            content.RemoveAt(content.Count - 1);
                }
                else
                    content.Add(line);
            }
            return content.ToArray();
        }

        private static string EnsureEndsWithStandardLineEnding(this string input)
        {
            return input.EndsWith("\r\n") ? input : input + "\r\n";
        }

        /// <summary>
        /// The steps run in this order for a reason. Blank lines are trimmed first because the
        /// header check looks only at the first element. SET and GO lines are removed before the
        /// final trim, so blank lines left around them are trimmed too. A null script
        /// short-circuits the whole chain and returns null.
        /// </summary>
        public static string PrepScriptForCompare(this string script, string schema, string name, ObjectContextMenuGroup type)
        {
            return script?.RemoveEmptyLinesAtTop()
                          .SplitByLines()
                          .RemoveSELLEROHeader()
                          .RemoveSetAnsiNullsOn()
                          .RemoveSetQuotedIdentifierOn()
                          .RemoveGoLines()
                          .JoinWithStandardLineEndings()
                          .RemoveSurroundingEmptyLines()
                          .EnsureEndsWithStandardLineEnding()
                          .EnsureBrackets(schema, name, type);
        }
        /// <summary>
        /// The comparison is exact, so a lowercase variant or one with trailing spaces is kept.
        /// </summary>
        public static string[] RemoveSetQuotedIdentifierOn(this string[] input) => input.Where(x => x != "SET QUOTED_IDENTIFIER ON").ToArray();
        /// <summary>
        /// The comparison is exact in the same way as RemoveSetQuotedIdentifierOn.
        /// </summary>
        public static string[] RemoveSetAnsiNullsOn(this string[] input) => input.Where(x => x != "SET ANSI_NULLS ON").ToArray();

        /// <summary>
        /// Runs the synchronous GenerateScripts on the thread pool so callers can await it;
        /// exceptions, including cancellation, surface through the await.
        /// </summary>
        async public static Task GenerateScriptsAsync(this List<DBObject> data, CancellationToken cancellationToken, IProgress<CommitProgressForm.ProgressLog> progress = null)
        {
            await Task.Run(() =>
            {
                GenerateScripts(data, cancellationToken, progress);
            });
        }

        public static string FriendlyName(this ObjectContextMenuGroup group) => group switch
        {
            ObjectContextMenuGroup.TableFunction => "Table Function",
            ObjectContextMenuGroup.ScalarFunction => "Scalar Function",
            _ => group.ToString()
        };

        /// <summary>
        /// The first item's connection string, server and database are used for every connection
        /// opened here, and items are updated in place with their scripts or unreadable state.
        /// </summary>
        public static void GenerateScripts(this List<DBObject> data, CancellationToken cancellationToken, IProgress<CommitProgressForm.ProgressLog> progress = null)
        {
            if (data.Count == 0)
                return;
            // Connection pool: each parallel body pops an SMOOperations or creates one and pushes
            // it back when done; the finally block disposes whatever is left.
            ConcurrentStack<SMOOperations> smoOperations = new ConcurrentStack<SMOOperations>();
            GenerateScriptProperties telemetryTimings = null;
            using (var sp = new SteadyProgress(progress, cancellationToken))
            {
                telemetryTimings = new GenerateScriptProperties();
                try
                {
                    // A setting of zero or less is clamped to one.
                    var maxSqlConnections = Math.Max(WelraVex.Settings.CurrentSettings.MaxSqlConnections, 1);

                    //Parallel needs to be used here instead of Task.WhenAll because of the enumeration and dependencies we have
                    Parallel.ForEach(data.OrderBy(x => x.DataObjectType).ThenBy(x => x.Schema).ThenBy(x => x.Name).GroupBy(x => SMOOperations.SUPPORTED_TYPES.Contains(x.DataObjectType)), new ParallelOptions() { MaxDegreeOfParallelism = maxSqlConnections, CancellationToken = cancellationToken }, dataGroup =>
                    {
                        // The ordered data is grouped by a true/false key, so there are at most
                        // two groups, and each one is handled by a single body invocation. The
                        // sort keeps the objects of each type consecutive within a group.
                        if (!smoOperations.TryPop(out var smo))
                            smo = new SMOOperations(data[0].ConnectionString, data[0].Server, data[0].Database, cancellationToken);

                        // Bulk results are cached per object type and are local to this group, so
                        // each group runs a type's bulk query at most once.
                        var bulkResults = new Dictionary<ObjectContextMenuGroup, Dictionary<string, string>>();

                        // The counter is created lazily on first use and disposed when the group
                        // is finished.
                        SteadyProgress.ICounter throbber = null;

                        foreach (var y in dataGroup)
                        {
                            // Cancellation is checked before every object, not only between
                            // groups.
                            cancellationToken.ThrowIfCancellationRequested();
                            telemetryTimings.RecordStart(y.DataObjectType);
                            try
                            {
                                var bulkScriptSupported = new[] { ObjectContextMenuGroup.Table, ObjectContextMenuGroup.View, ObjectContextMenuGroup.StoredProcedure, ObjectContextMenuGroup.ScalarFunction, ObjectContextMenuGroup.TableFunction, ObjectContextMenuGroup.Trigger }.Contains(y.DataObjectType);
                                if (Settings.CurrentSettings.ScriptInBulk && bulkScriptSupported)
                                {
                                    // The bulk query runs when the first object of a type in this
                                    // group is reached. It covers the Sig of every item in data,
                                    // not just this group.
                                    if (!bulkResults.ContainsKey(y.DataObjectType) || bulkResults[y.DataObjectType] == null)
                                    {
                                        bulkResults[y.DataObjectType] = y.DataObjectType == ObjectContextMenuGroup.Table
                                            ? smo.ScriptBulkTables(data.Select(x => x.Sig), progress, out var unreadable)
                                            : smo.ScriptBulkNonSMO(data.Select(x => x.Sig), y.DataObjectType, progress, out unreadable);
                                        // The context passed reads like "View Bulk"; matching
                                        // objects are marked unreadable before the check below.
                                        ReportBulkUnreadable($"{y.DataObjectType.ToString()} Bulk", data, unreadable);
                                    }
                                    // IsUnreadable is nullable, and null counts as readable.
                                    if (y.IsUnreadable ?? false)
                                    {
                                        //If we can't read it in bulk, don't bother trying to read it individually
                                        continue;
                                    }
                                    y.GenerateScript(smo, bulkResults[y.DataObjectType]);
                                }
                                else if (y.DataObjectType == ObjectContextMenuGroup.Job && Settings.CurrentSettings.ScriptInBulk)
                                {
                                    // Jobs are not bulk-scripted, but in bulk mode a single
                                    // running counter replaces per-object progress messages.
                                    throbber ??= sp.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Scripting jobs... {0}"));
                                    throbber.Increment();
                                    y.GenerateScript(smo);
                                }
                                else
                                {
                                    if (Settings.CurrentSettings.ScriptInBulk)
                                    {
                                        throbber ??= sp.GetThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Scripting other objects... {0}"));
                                        throbber.Increment();
                                    }
                                    else
                                        progress?.Report(y.DisplayName, CommitProgressForm.MessageType.Reading);
                                    y.GenerateScript(smo);
                                }
                            }
                            catch (DBObject.ScriptException ex)
                            {
                                // Only UnknownError is logged; known codes are just recorded on
                                // the object and surfaced as warnings later.
                                if (ex.ErrorCode == DBObject.ScriptException.ScriptingErrorCode.UnknownError)
                                    ExceptionHandler.Log(ex, "Commit Operation", y.ConnectionString);
                                y.IsUnreadable = true;
                                y.UnreadableMessage = ex.Message;
                                y.UnreadableErrorCode = ex.ErrorCode;
                            }
                            telemetryTimings.RecordCompletion(y.DataObjectType);
                        }
                        // Returning the connection lets the other group reuse it instead of
                        // opening another.
                        smoOperations.Push(smo);
                        throbber?.Dispose();
                    });

                    // Warnings are issued after all groups have finished, and they include objects
                    // marked during bulk reads.
                    foreach (var unreadable in data.Where(x => x.IsUnreadable ?? false))
                        progress?.Warn($"{unreadable.DisplayName}: {unreadable.UnreadableMessage}");

                    // Outside bulk mode, a background bulk read runs unawaited on its own
                    // connection for comparison telemetry; this method does not wait for it.
                    if (!Settings.CurrentSettings.ScriptInBulk && !cancellationToken.IsCancellationRequested)
                        Task.Run(() => BulkReadTest(data)).FireAndForget("BulkTest");
                }
                finally
                {
                    // Telemetry is logged even when scripting was cancelled or threw.
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitDatabaseScriptingFinished, telemetryTimings);
                    while (smoOperations.TryPop(out var smo))
                        smo?.Dispose();
                }
            }
        }

        /// <summary>
        /// Reports are matched to objects by name and schema. A report with no match is ignored,
        /// and SingleOrDefault throws if more than one object matches.
        /// </summary>
        internal static void ReportBulkUnreadable(string context, IEnumerable<DBObject> data, IEnumerable<SMOOperations.UnreadableReport> unreadable)
        {
            foreach(var report in unreadable)
            {
                var unreadableDatum = data.SingleOrDefault(x => report.Name == x.Name && report.Schema == x.Schema);
                if (unreadableDatum == null)
                    continue;
                MarkUnreadibleObject(context, report, unreadableDatum);
            }
        }

        internal static void MarkUnreadibleObject(string context, SMOOperations.UnreadableReport unreadableReport, DBObject unreadableDatum)
        {
            unreadableDatum.IsUnreadable = true;
            // The report's own message takes priority over the exception message.
            unreadableDatum.UnreadableMessage = unreadableReport.Message ?? unreadableReport.Exception.Message;
            // A property-retrieval failure is classed as Encrypted. A failed operation gets
            // whatever code FromSmoException derives, or UnknownError if that gives null. Anything
            // else is UnknownError.
            unreadableDatum.UnreadableErrorCode = unreadableReport.Exception switch
            {
                PropertyCannotBeRetrievedException => DBObject.ScriptException.ScriptingErrorCode.Encrypted,
                FailedOperationException foe => DBObject.ScriptException.FromSmoException(unreadableReport.Name, foe)?.ErrorCode ?? DBObject.ScriptException.ScriptingErrorCode.UnknownError,
                _ => DBObject.ScriptException.ScriptingErrorCode.UnknownError
            };
            if (unreadableDatum.UnreadableErrorCode == DBObject.ScriptException.ScriptingErrorCode.UnknownError)
                ExceptionHandler.Log(unreadableReport.Exception, "Commit Operation - " + context, null);
        }

        /// <summary>
        /// For each of six object types, this bulk-scripts all items, hands the result to
        /// ReportAnyDiscrepancies and logs a timing. It needs a non-empty list because it reads
        /// data[0]. Its token source is never cancelled.
        /// </summary>
        internal static void BulkReadTest(List<DBObject> data)
        {
            //Used for testing
            using var smo = new SMOOperations(data[0].ConnectionString, data[0].Server, data[0].Database, new CancellationTokenSource().Token);
            var sw = Stopwatch.StartNew();
            foreach (ObjectContextMenuGroup type in new[] { ObjectContextMenuGroup.Trigger, ObjectContextMenuGroup.View, ObjectContextMenuGroup.StoredProcedure, ObjectContextMenuGroup.ScalarFunction, ObjectContextMenuGroup.TableFunction, ObjectContextMenuGroup.Table })
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ScriptBulkStart, type.ToString());
                var bulkReadResults = type == ObjectContextMenuGroup.Table
                    ? smo.ScriptBulkTables(data.Select(x => x.Sig), null, out var unreadableObjects)
                    : smo.ScriptBulkNonSMO(data.Select(x => x.Sig), type, null, out unreadableObjects);
                SMOOperations.ReportAnyDiscrepancies(data, type, bulkReadResults);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ScriptBulkSuccess, new TimedProperties(sw.Elapsed, $"{bulkReadResults.Keys.Count} {type} scripts"));
                // The restart makes each logged timing cover a single type.
                sw.Restart();
            }
        }

        /// <summary>
        /// AppendLine follows every item with Environment.NewLine, including the last; an empty
        /// collection yields "".
        /// </summary>
        public static string Join(this StringCollection sc)
        {
            var sb = new StringBuilder();
            foreach (string line in sc)
                sb.AppendLine(line);
            return sb.ToString();
        }

        /// <summary>
        /// The script is first split into batches, then parsed with the SqlParser package and
        /// rebuilt token by token. On parse errors it either throws or warns and returns the script
        /// unchanged from that point.
        /// </summary>
        public static string ConvertCreateToCreateOrAlter(this string sqlScript, bool throwOnParseError = false)
        {
            // Any failure while adding terminators leaves the script as it was given.
            try { sqlScript = AddBatchTerminators3(sqlScript); } catch (Exception) { }

            var ast = Parser.Parse(sqlScript);
            if (ast.Errors.Any())
            {
                // Each parser message is stored in Data under the keys 0, 1, 2 and so on, in
                // order.
                var ex = new Exception("SQL script contains errors and could not be parsed.");
                var dataIndex = 0;
                foreach (var error in ast.Errors)
                    ex.Data.Add(dataIndex++, error.Message);
                if (throwOnParseError)
                    throw ex;
                ExceptionHandler.Warn(ex, "script-change-to-alter", null, true);
                // What is returned is the script after terminators were added, if that step
                // succeeded, not the original input.
                return sqlScript;
            }

            var sb = new StringBuilder();
            // Set after CREATE while waiting for the object-kind keyword.
            bool next_is_drop_or_exists_or_end = false;
            // -1 means no ALTER is waiting; otherwise this is the ALTER's start position in the
            // builder.
            int pendingAlterIndex = -1;
            int pendingAlterLength = 0;
            foreach (var token in ((SqlCodeObject)ast.Script).Tokens)
            {
                if (!token.IsSignificant)
                    sb.Append(token.Text);
                else
                {
                    // A waiting ALTER is settled at the next significant token. "ALTER PROCEDURE
                    // p" becomes "CREATE OR ALTER PROCEDURE p", while "ALTER TABLE t" is left
                    // alone. The stored index stays valid because the builder is only appended to
                    // after it.
                    if (pendingAlterIndex >= 0)
                    {
                        if (token.Type is "TOKEN_PROCEDURE" or "TOKEN_VIEW" or "TOKEN_FUNCTION" or "TOKEN_TRIGGER")
                            sb.Remove(pendingAlterIndex, pendingAlterLength).Insert(pendingAlterIndex, "CREATE OR ALTER");
                        pendingAlterIndex = -1;
                    }
                    // The CREATE token itself is appended at the end of this block like any other
                    // token.
                    if (token.Type == "TOKEN_CREATE")
                        next_is_drop_or_exists_or_end = true;
                    else if(next_is_drop_or_exists_or_end)
                    {
                        switch (token.Type)
                        {
                            // This case keeps an existing "CREATE OR ALTER" unchanged. The ALTER
                            // that follows takes this switch path, not the bare-ALTER branch, so
                            // it is never turned into a pending ALTER.
                            case "TOKEN_OR":
                                //Ignore. We don't need "CREATE OR ALTER OR ALTER". Don't flip bool off since then we'd double-add OR ALTER
                                break;
                            case "TOKEN_ALTER":
                                //We *do* need "CREATE OR ALTER"
                                next_is_drop_or_exists_or_end = false;
                                break;
                            case "TOKEN_PROCEDURE":
                            case "TOKEN_VIEW":
                            case "TOKEN_FUNCTION":
                            case "TOKEN_TRIGGER":
                                // The space after CREATE has already been appended, so "CREATE
                                // PROCEDURE" becomes "CREATE OR ALTER PROCEDURE".
                                sb.Append("OR ALTER ");
                                next_is_drop_or_exists_or_end = false;
                                break;
                            // Any other kind, such as TABLE or INDEX, is left as written.
                            default:
                                next_is_drop_or_exists_or_end = false;
                                break;
                        }
                    }
                    else if(token.Type == "TOKEN_ALTER")
                    {
                        //Another one!
                        // A bare ALTER is written as it is and remembered. It is replaced by
                        // "CREATE OR ALTER" only when the next significant token is one of the
                        // four object kinds above.
                        pendingAlterIndex = sb.Length;
                        // The stored length is that of the original token text, so the exact
                        // keyword, whatever its case, is what gets replaced.
                        pendingAlterLength = token.Text.Length;
                    }
                    sb.Append(token.Text);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The parser messages are stored as a list under the "ParseErrors" key.
        /// AddBatchTerminators3 catches this type to switch to the fallback splitter.
        /// </summary>
        public class SqlParsingException : Exception
        {
            public SqlParsingException(string message, IEnumerable<string> parseErrors = null) : base(message)
            {
                if(parseErrors != null)
                    this.Data.Add("ParseErrors", parseErrors.ToList());
            }
        }

        /// <summary>
        /// Computed once when the class is initialised; both fast-path methods throw when it is
        /// false.
        /// </summary>
        private static readonly bool _sqlParserWorks = SqlParserWorks();

        private static bool SqlParserWorks()
        {
            var sqlPkgVersion = typeof(Microsoft.SqlServer.Management.SqlParser.Parser.Parser).Assembly.GetName().Version;
            if (sqlPkgVersion is null || sqlPkgVersion.Major < 17) //v17 of the package adds a concept of batches, which is what we need.
                return false;

            //Test if it actually works
            var result = Parser.Parse("CREATE PROCEDURE foo AS SELECT 1\r\nCREATE TRIGGER bar ON foo FOR INSERT AS SELECT 1");
            var actualErrors = result.Errors.ToList();
            // A procedure followed by a trigger in one batch must raise this exact message,
            // because SplitStatementsFast finds its split points by that same message.
            return actualErrors.Any(x => x.Message.Contains("must be the only statement in the batch")); //expected error; old bug failed to parse at all
        }

        /// <summary>
        /// Null or blank input is returned unchanged. Only SqlParsingException leads to the
        /// fallback; any other exception propagates to the caller.
        /// </summary>
        public static string AddBatchTerminators3(this string sqlScript)
        {
            void AssertWillParse(string script)
            {
                var result = Parser.Parse(script);
                if (result.Errors.Any())
                    throw new SqlParsingException("Failed to parse processed SQL script", result.Errors.Select(x => x.Message));
            }

            if (string.IsNullOrWhiteSpace(sqlScript))
                return sqlScript;

            try
            {
                var commandSet = SplitStatementsFast(sqlScript);
                // This separator uses LF line endings, while the fallback joins with CRLF.
                var processedScript = string.Join("\nGO\n\n", commandSet);
                AssertWillParse(processedScript);
                // Re-parsing the joined text turns every statement into its own batch, not just
                // the ones that had to stand alone.
                commandSet = ExpandAllocatedCommands(processedScript);
                processedScript = string.Join("\nGO\n\n", commandSet);
                return processedScript;
            }
            catch (SqlParsingException ex)
            {
                ExceptionHandler.Warn(ex, "new-batch-terminators-parse-error", null, false);
                return AddBatchTerminatorsFallback(sqlScript);
            }
        }

        /// <summary>
        /// Splits a script so that every statement which must be the only statement in its batch gets a batch of its own. Batches holding several statements are split afterwards by ExpandAllocatedCommands.
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        /// <exception cref="SqlParsingException"></exception>
        internal static IEnumerable<string> SplitStatementsFast(string script)
        {
            // Throwing here makes AddBatchTerminators3 use the fallback instead.
            if(!_sqlParserWorks)
                throw new SqlParsingException("Fast SQL parser self-test failed; falling back to slower parser");

            var result = Parser.Parse(script);
            // An error-free parse means the whole remaining text is one batch.
            if (!result.Errors.Any())
            {
                yield return script;
                yield break;
            }
            // Errors of any other kind cannot be fixed by splitting, so parsing stops.
            var firstErrorMatch = result.Errors.FirstOrDefault(e => e.Message.Contains("must be the only statement in the batch"));
            if (firstErrorMatch is null)
                throw new SqlParsingException("Error parsing SQL script", result.Errors.Select(x => x.Message));
            
            var error = firstErrorMatch;
            // If the error starts after position 0, the text before it becomes one batch. If the
            // flagged statement starts at 0, the cut is made at its end instead.
            int statementLength = error.Start.Offset > 0 ? error.Start.Offset : error.End.Offset;
            if(statementLength <= 0)
                throw new SqlParsingException("Error determining statement length");

            // The head is trimmed, and a head that is only whitespace yields nothing.
            string statement = script.Substring(0, statementLength).Trim();
            if (!string.IsNullOrWhiteSpace(statement))
                yield return statement;

            // TrimStart with an empty array trims whitespace. The remainder is re-parsed
            // recursively, and since every cut is longer than zero the recursion ends.
            string nextStatement = script.Substring(statementLength).TrimStart(Array.Empty<char>());

            foreach (string batch in SplitStatementsFast(nextStatement))
                yield return batch;
        }

        /// <summary>
        /// Requires an error-free parse and yields each statement's SQL text across all batches in
        /// order, so existing GO separators disappear.
        /// </summary>
        internal static IEnumerable<string> ExpandAllocatedCommands(string script)
        {
            if (!_sqlParserWorks)
                throw new SqlParsingException("Fast SQL parser self-test failed; falling back to slower parser");

            var result = Parser.Parse(script);
            if (result.Errors.Any())
                throw new SqlParsingException("Error parsing SQL script", result.Errors.Select(x => x.Message));

            foreach (SqlBatch batch in result.Script.Batches)
                foreach (var statement in batch.Statements)
                    yield return statement.Sql;
        }

        /// <summary>
        /// If the given parser reports errors, a parser for every SqlVersion value is tried with
        /// the same quoted-identifier setting. The first error-free result wins; otherwise the
        /// original fragment and errors are returned.
        /// </summary>
        internal static TSqlFragment ParseRelaxed(string script, TSqlParser parser, out IList<ParseError> errors)
        {
            var fragment = parser.Parse(new StringReader(script), out errors);
            if (errors.Count == 0)
                return fragment;

            //Often another version will parse it, so try each of them
            foreach (var alternative in Enum.GetValues(typeof(SqlVersion)))
            {
                var tryThis = parser
                    .Create((SqlVersion)alternative, parser.QuotedIdentifier)
                    .Parse(new StringReader(script), out var retryErrors);

                if (retryErrors.Count == 0)
                {
                    errors = retryErrors;
                    return tryThis;
                }
            }
            return fragment;
        }
        /// <summary>
        /// When retries are allowed and an error with number 46010 mentions CREATE or EXECUTE, this
        /// returns null and hands that error back so the caller can split there. Every other error
        /// is logged one by one, then the first one is thrown.
        /// </summary>
        internal static TSqlScript TryParse(string script, TSqlParser parser, bool checkForRetry, out ParseError retryableError)
        {
            retryableError = null;
            var fragment = ParseRelaxed(script, parser, out var errors);
            if (errors.Count > 0)
            {
                if (checkForRetry)
                {
                    retryableError = errors
                       .FirstOrDefault(x => x.Number == 46010 && (x.Message.Contains("CREATE") || x.Message.Contains("EXECUTE")));
                    if (retryableError != null)
                        return null;
                }
                foreach (var error in errors)
                    ExceptionHandler.Log(new Exception($"Parse error: ({error.Line},{error.Column},{error.Offset}) ({error.Number}) {error.Message}"), nameof(AddBatchTerminatorsFallback));
                throw new Exception("Parse error: " + errors[0].Message);
            }

            if (fragment is not TSqlScript tSqlScript)
                throw new InvalidOperationException("Script parse mismatched type: " + fragment.GetType().FullName);

            return tSqlScript;
        }

        private static string AddBatchTerminatorsFallback(this string script)
        {
            // The argument turns quoted identifiers off for the initial parse, and ParseRelaxed
            // keeps that setting for every retry.
            TSqlParser parser = new TSql160Parser(false);

            TSqlScript tsqlScript = null;
            // The counter allows ten GO insertions. The eleventh retryable error disables
            // retrying, and then TryParse either returns a script or throws, which ends the loop.
            int counter = 10;
            bool checkForRetry = true;
            do
            {
                //Parse here to find errors, then add GO:
                tsqlScript = TryParse(script, parser, checkForRetry, out var retryableError); //TryParse may throw at the end, but otherwise any errors we've found we're dealing with here
                //Fix errors:
                if (retryableError != null)
                {
                    if (counter-- <= 0)
                        checkForRetry = false; //stop trying to split statements, and just accept files that won't create anymore
                    else
                    {
                        //Errors 46010 have to be the first statement of a batch, so add GO before them
                        script = script.Insert(retryableError.Offset, "\r\nGO\r\n\r\n");
                    }
                }
            } while (tsqlScript == null);

            // Every statement of every batch becomes its own batch, joined by CRLF GO lines, with
            // a final GO appended.
            return string.Join("\r\nGO\r\n\r\n", tsqlScript.Batches.SelectMany((batch, batchIndex) => batch.Statements.Select((statement, statementIndex) =>
            {
                // Token indices count from the start of the whole script's token stream. The first
                // statement starts at token 0, so leading comments are kept. For a statement with
                // tokens 12 to 20, 12 tokens are skipped and 9 taken.
                int mayBeMisparsedExtraMicrosoftPeriods = statementIndex == 0 && batchIndex == 0 ? 0 : statement.FirstTokenIndex;
                //This is safer than getting the last char index, because we want trailing whitespace
                return string.Concat(statement.ScriptTokenStream.Skip(mayBeMisparsedExtraMicrosoftPeriods).Take(statement.LastTokenIndex - mayBeMisparsedExtraMicrosoftPeriods + 1).Select(token => token.Text));
            }))) + "\r\nGO";
        }
    }
}
