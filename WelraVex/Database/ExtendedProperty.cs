/*
 * Models one SQL Server extended property as a name, a value and up to three ordered (type, name)
 * levels, and converts it to and from an `EXEC sys.sp_addextendedproperty` statement. Instances
 * come from two paths. TryParse reads an existing script and keeps its text. The Get* methods run
 * catalog queries through an SMO Database, map each result row to the nested ExPropQueryResult,
 * and build the levels from it. GetScript returns the kept text when there is one; otherwise it
 * builds the EXEC statement with ScriptDom, where the index of each level becomes the digit in
 * @level{i}type and @level{i}name.
 */
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace WelraVex.Database
{
    record ExtendedProperty
    {
        /// <summary>
        /// Each query returns name, value and level0/level1 columns, plus level2 where present;
        /// FromDataSet decides which levels exist from these column names. Here class 1 with
        /// minor_id 0 selects properties on the procedure object itself.
        /// </summary>
        const string SQL_PROCEDURES = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'PROCEDURE' AS level1type, o.name AS level1name
FROM sys.extended_properties ep
 JOIN sys.procedures o ON ep.major_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1 AND ep.minor_id = 0";

        /// <summary>
        /// Class 2 properties hang on parameters, so minor_id is matched to parameter_id to name
        /// the parameter.
        /// </summary>
        const string SQL_PROCEDURE_PARAMETERS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'PROCEDURE' AS level1type, o.name AS level1name,
'PARAMETER' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.parameters o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.parameter_id
 JOIN sys.procedures o ON o2.object_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 2";

        const string SQL_VIEWS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'VIEW' AS level1type, o.name AS level1name
FROM sys.extended_properties ep
 JOIN sys.views o ON ep.major_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1 AND ep.minor_id = 0";

        /// <summary>
        /// For columns, class 1 properties carry the column_id in minor_id.
        /// </summary>
        const string SQL_VIEW_COLUMNS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'VIEW' AS level1type, o.name AS level1name,
'COLUMN' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.columns o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.column_id
 JOIN sys.views o ON o2.object_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1";

        /// <summary>
        /// Class 7 properties belong to indexes, with minor_id holding the index_id.
        /// </summary>
        const string SQL_VIEW_INDEXES = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'VIEW' AS level1type, o.name AS level1name,
'INDEX' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.indexes o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.index_id
 JOIN sys.views o ON o2.object_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 7";

        /// <summary>
        /// Filters only on minor_id and the object types FN, IF and TF, with no class condition.
        /// </summary>
        const string SQL_FUNCTIONS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'FUNCTION' AS level1type, o.name AS level1name
FROM sys.extended_properties ep
 JOIN sys.objects o ON ep.major_id = o.object_id  AND o.type IN ('FN', 'IF', 'TF')
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.minor_id = 0";

        const string SQL_FUNCTION_PARAMETERS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'FUNCTION' AS level1type, o.name AS level1name,
'PARAMETER' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.parameters o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.parameter_id
 JOIN sys.objects o ON o2.object_id = o.object_id AND o.type IN ('FN', 'IF', 'TF') 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 2";

        const string SQL_FUNCTION_COLUMNS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'FUNCTION' AS level1type, o.name AS level1name,
'COLUMN' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.columns o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.column_id
 JOIN sys.objects o ON o2.object_id = o.object_id AND o.type IN ('FN', 'IF', 'TF') 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1";

        /// <summary>
        /// Ordered levels whose array index is the level number used in the generated script;
        /// GetName returns the first pair whose type matches.
        /// </summary>
        private readonly (string type, string name)[] _levels;

        /// <summary>
        /// The levels array is stored as passed. A non-null script is returned unchanged by
        /// GetScript in place of generated text.
        /// </summary>
        public ExtendedProperty(string name, string value, string script = null, params (string type, string name)[] levels)
        {
            Name = name;
            Value = value;
            Script = script;
            _levels = levels;
        }

        /// <summary>
        /// Level 0 is always added, even when its values are null. Level 1 is added only when both
        /// its fields are non-null, and level 2 only after level 1 was added. This overwrites the
        /// empty array set by the chained constructor.
        /// </summary>
        private ExtendedProperty(ExPropQueryResult result) : this(result.Name, result.Value, null)
        {
            var lvlList = new List<(string, string)>
            {
                (result.Level0type, result.Level0name),
            };

            if (result.Level1type != null && result.Level1name != null)
            {
                lvlList.Add((result.Level1type, result.Level1name));

                if (result.Level2type != null && result.Level2name != null)
                {
                    lvlList.Add((result.Level2type, result.Level2name));
                }
            }

            _levels = lvlList.ToArray();
        }

        public string Name { get; init; }
        public string Value { get; init; }
        private string Script { get; init; }

        /// <summary>
        /// When no level matches, FirstOrDefault yields the default tuple, so the result is null.
        /// The comparison is exact and case-sensitive, so a parsed level of type "schema" is not
        /// found by Schema.
        /// </summary>
        private string GetName(string type)
        {
            return _levels.FirstOrDefault(x => x.Item1 == type).Item2;
        }

        public string Schema { get => GetName("SCHEMA"); }
        /// <summary>
        /// None of the catalog queries here produce a TABLE level, so this is set only through the
        /// public constructor or TryParse.
        /// </summary>
        public string Table { get => GetName("TABLE"); }
        public string Column { get => GetName("COLUMN"); }
        public string Procedure { get => GetName("PROCEDURE"); }
        public string Parameter { get => GetName("PARAMETER"); }
        public string View { get => GetName("VIEW"); }
        public string Function { get => GetName("FUNCTION"); }

        public string GetScript()
        {
            // Builds a named argument whose value is an N'' literal (IsNational), so values are
            // scripted as Unicode strings.
            ExecuteParameter GetParameter(string name, string value)
            {
                return new ExecuteParameter()
                {
                    ParameterValue = new StringLiteral() { Value = value, IsNational = true },
                    Variable = new VariableReference() { Name = name }
                };
            }

            // Script is set only by TryParse or a caller of the public constructor.
            if (Script != null)
            {
                return Script;
            }

            var sg = new Sql80ScriptGenerator();

            var son = new SchemaObjectName();
            son.Identifiers.Add(new Identifier() { Value = "sys" });
            son.Identifiers.Add(new Identifier() { Value = "sp_addextendedproperty" });

            var sp = new ExecutableProcedureReference()
            {
                ProcedureReference = new ProcedureReferenceName()
                {
                    ProcedureReference = new ProcedureReference()
                    {
                        Name = son
                    }
                }
            };

            sp.Parameters.Add(GetParameter("@name", Name));
            sp.Parameters.Add(GetParameter("@value", Value));

            // Example: levels [(SCHEMA, dbo), (PROCEDURE, p)] add @level0type=N'SCHEMA',
            // @level0name=N'dbo', @level1type=N'PROCEDURE', @level1name=N'p' after @name and
            // @value.
            for (int i = 0; i < _levels.Length; i++)
            {
                sp.Parameters.Add(GetParameter($"@level{i}type", _levels[i].type));
                sp.Parameters.Add(GetParameter($"@level{i}name", _levels[i].name));
            }

            var ef = new ExecuteStatement()
            {
                ExecuteSpecification = new ExecuteSpecification()
                {
                    ExecutableEntity = sp,
                }
            };

            sg.GenerateScript(ef, out var script);

            return script;
        }

        public static bool TryParse(string script, out ExtendedProperty ep)
        {
            ep = null;

            // Parse errors are not inspected; acceptance depends only on the shape of the returned
            // fragment checked below.
            var parser = new TSql80Parser(false);
            TSqlFragment stat = parser.ParseStatementList(new StringReader(script), out var errors);

            if (!(stat is StatementList sl && sl.Statements.Count != 0 && sl.Statements[0] is ExecuteStatement es))
            {
                return false;
            }

            // BaseIdentifier is the last name part, so both sys.sp_addextendedproperty and plain
            // sp_addextendedproperty match, but only in this exact casing.
            var procName = (es.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference)?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value;
            if (procName != "sp_addextendedproperty")
            {
                return false;
            }

            // The script must consist of exactly this one EXEC statement.
            if (sl.Statements.Count > 1)
            {
                return false;
            }

            // Positional arguments are rejected because the values are keyed by parameter name
            // below.
            if (es.ExecuteSpecification.ExecutableEntity.Parameters.Any(p => p.Variable == null))
            {
                return false;
            }

            // ToDictionary throws if a parameter name appears twice. Literals yield their unquoted
            // value; any other expression, such as a variable, yields its original token text
            // joined together.
            var parameters = es.ExecuteSpecification.ExecutableEntity.Parameters.ToDictionary(k => k.Variable.Name, v => {
                if (v.ParameterValue is Literal pv)
                {
                    return pv?.Value;
                }
                else
                {
                    return string.Concat(v.ParameterValue.ScriptTokenStream
                        .Skip(v.ParameterValue.FirstTokenIndex)
                        .Take(v.ParameterValue.LastTokenIndex - v.ParameterValue.FirstTokenIndex + 1)
                        .Select(x =>  x.Text)
                        );
                }
            });

            // @name and @value are both required; the level parameters are optional.
            if (!parameters.TryGetValue("@name", out var name) || !parameters.TryGetValue("@value", out var value) || name == null || value == null)
            {
                return false;
            }

            var levelList = new List<(string type, string name)>();
            // Only levels 0 to 2 are read, and a level is kept only when both its type and name
            // are present. Gaps close up: a script with only @level1type/@level1name stores that
            // pair at index 0, so GetScript would emit it as level 0.
            for (int i = 0; i < 3; i++)
            {
                if (parameters.TryGetValue($"@level{i}type", out var type) && parameters.TryGetValue($"@level{i}name", out var levelName) && type != null && levelName != null)
                {
                    levelList.Add((type, levelName));
                }
            }

            // The original script is kept so that GetScript reproduces it exactly rather than
            // regenerating it.
            ep = new ExtendedProperty(name, value, script, levelList.ToArray());
            return true;
        }

        public static IEnumerable<ExtendedProperty> GetForStoredProcedures(Microsoft.SqlServer.Management.Smo.Database db)
        {
            // Get is lazy, so no query runs until the result is enumerated, and each enumeration
            // runs the queries again.
            return Get(db, new string[] { SQL_PROCEDURES, SQL_PROCEDURE_PARAMETERS });
        }

        internal static IEnumerable<ExtendedProperty> GetForViews(Microsoft.SqlServer.Management.Smo.Database db)
        {
            return Get(db, new string[] { SQL_VIEWS, SQL_VIEW_COLUMNS, SQL_VIEW_INDEXES });
        }

        internal static IEnumerable<ExtendedProperty> GetForFunctions(Microsoft.SqlServer.Management.Smo.Database db)
        {
            return Get(db, new string[] { SQL_FUNCTIONS, SQL_FUNCTION_PARAMETERS, SQL_FUNCTION_COLUMNS });
        }

        private static IEnumerable<ExtendedProperty> Get(Microsoft.SqlServer.Management.Smo.Database db, string[] queries)
        {
            // Only the first table of each returned DataSet is read, and the rows of all queries
            // are concatenated in the order of the array.
            return queries.SelectMany(x => ExPropQueryResult.FromDataSet(db.ExecuteWithResults(x))).Select(x => new ExtendedProperty(x));
        }

        /// <summary>
        /// Mirrors one row of the catalog queries, with optional deeper levels left null when the
        /// query lacks those columns.
        /// </summary>
        private sealed record ExPropQueryResult(string Name, string Value, string Level0type, string Level0name, string Level1type = null, string Level1name = null, string Level2type = null, string Level2name = null)
        {
            public static IEnumerable<ExPropQueryResult> FromDataSet(DataSet ds, int tableIndex = 0)
            {
                // A null DataSet, or one without the requested table, yields no rows.
                if (ds?.Tables.Count > tableIndex)
                {
                    var table = ds.Tables[tableIndex];

                    // Level presence is decided once per table from the column names, not per row.
                    bool hasLevel1 = table.Columns.Contains("level1type");
                    bool hasLevel2 = table.Columns.Contains("level2type");

                    foreach (DataRow row in table.Rows)
                    {
                        // ToString turns a database NULL into an empty string, so the
                        // constructor's null checks treat such levels as present.
                        yield return new ExPropQueryResult(
                            row["name"].ToString(),
                            row["value"].ToString(),
                            row["level0type"].ToString(),
                            row["level0name"].ToString(),
                            hasLevel1 ? row["level1type"].ToString() : null,
                            hasLevel1 ? row["level1name"].ToString() : null,
                            hasLevel2 ? row["level2type"].ToString() : null,
                            hasLevel2 ? row["level2name"].ToString() : null
                            );
                    }
                }
            }
        }
    }
}
