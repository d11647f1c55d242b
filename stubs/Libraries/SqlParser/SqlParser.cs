// Stand-in for Microsoft.SqlServer.Management.SqlParser (17.x, the parser shipped with SSMS), which NuGet does not
// serve here. Only the members ScriptExtensions reads: Parser.Parse hands the text to the served ScriptDom
// (TSql160Parser) and answers with the script's tokens, its batches and statements, and its errors; an error at a
// CREATE/ALTER that has to start its own batch is reported as "... must be the only statement in the batch", the
// message ScriptExtensions splits batches on. The assembly carries version 17 because ScriptExtensions only uses
// parsers of version 17 or later (the ones that know batches).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using Microsoft.SqlServer.TransactSql.ScriptDom;

[assembly: AssemblyVersion("17.0.0.0")]

namespace Microsoft.SqlServer.Management.SqlParser.Parser
{
    public static class Parser
    {
        // Statements of these kinds must be alone in their batch.
        private static readonly HashSet<TSqlTokenType> BatchOnlyKinds = new HashSet<TSqlTokenType>
        {
            TSqlTokenType.Procedure, TSqlTokenType.Proc, TSqlTokenType.View, TSqlTokenType.Function, TSqlTokenType.Trigger,
            TSqlTokenType.Schema, TSqlTokenType.Default, TSqlTokenType.Rule
        };

        public static ParseResult Parse(string sql)
        {
            var parser = new TSql160Parser(false);
            var fragment = parser.Parse(new StringReader(sql), out var parseErrors) as TSqlScript;
            var tokens = fragment?.ScriptTokenStream ?? parser.GetTokenStream(new StringReader(sql), out _);
            var all = tokens.Where(t => t.TokenType != TSqlTokenType.EndOfFile).Select(t => new Token(t)).ToList();
            var errors = parseErrors.Select(e => ToError(e, tokens)).ToList();
            var script = new SqlScript(sql, 0, sql.Length, all, fragment == null || errors.Count > 0 ? new List<SqlBatch>() : fragment.Batches.Select(b => ToBatch(sql, b)).ToList());
            return new ParseResult(script, errors);
        }

        private static Error ToError(ParseError error, IList<TSqlParserToken> tokens)
        {
            var at = tokens.FirstOrDefault(t => t.Offset == error.Offset && t.TokenType != TSqlTokenType.EndOfFile);
            var end = at == null ? error.Offset : at.Offset + at.Text.Length;
            if (at != null && (at.TokenType == TSqlTokenType.Create || at.TokenType == TSqlTokenType.Alter))
            {
                // The kind is the next significant token after CREATE [OR ALTER].
                var kind = tokens.Skip(tokens.IndexOf(at) + 1).Where(Significant)
                                 .FirstOrDefault(t => t.TokenType != TSqlTokenType.Or && t.TokenType != TSqlTokenType.Alter);
                if (kind != null && BatchOnlyKinds.Contains(kind.TokenType))
                    return new Error($"'{at.Text.ToUpperInvariant()} {kind.Text.ToUpperInvariant()}' must be the only statement in the batch.", error.Offset, end);
            }
            return new Error(error.Message, error.Offset, end);
        }

        private static SqlBatch ToBatch(string sql, TSqlBatch batch)
        {
            var stream = batch.ScriptTokenStream;
            var statements = new List<SqlStatement>();
            foreach (var statement in batch.Statements)
            {
                // A statement's text starts at the comments right in front of it (after the statement or GO before).
                var first = statement.FirstTokenIndex;
                while (first > 0 && !Significant(stream[first - 1]))
                    first--;
                while (first < statement.FirstTokenIndex && stream[first].TokenType == TSqlTokenType.WhiteSpace)
                    first++;
                statements.Add(new SqlStatement(sql, stream[first].Offset, statement.StartOffset + statement.FragmentLength));
            }
            return new SqlBatch(sql, batch.StartOffset, batch.StartOffset + batch.FragmentLength, statements);
        }

        internal static bool Significant(TSqlParserToken token) =>
            token.TokenType != TSqlTokenType.WhiteSpace && token.TokenType != TSqlTokenType.SingleLineComment
            && token.TokenType != TSqlTokenType.MultilineComment && token.TokenType != TSqlTokenType.EndOfFile;
    }

    public class ParseResult
    {
        internal ParseResult(SqlScript script, IEnumerable<Error> errors) { Script = script; Errors = errors; }
        public SqlScript Script { get; }
        public IEnumerable<Error> Errors { get; }
    }

    public class Error
    {
        internal Error(string message, int start, int end) { Message = message; Start = new Location(start); End = new Location(end); }
        public string Message { get; }
        public Location Start { get; }
        public Location End { get; }
    }

    public struct Location
    {
        internal Location(int offset) { Offset = offset; }
        /// <summary>Character offset into the parsed text.</summary>
        public int Offset { get; }
    }

    public class Token
    {
        internal Token(TSqlParserToken token)
        {
            Text = token.Text;
            IsSignificant = Parser.Significant(token);
            // PROC is the short form of PROCEDURE: both are the one keyword.
            Type = "TOKEN_" + (token.TokenType == TSqlTokenType.Proc ? TSqlTokenType.Procedure : token.TokenType).ToString().ToUpperInvariant();
        }
        /// <summary>False for white space and comments.</summary>
        public bool IsSignificant { get; }
        public string Text { get; }
        /// <summary>The token kind, e.g. TOKEN_CREATE, TOKEN_OR, TOKEN_ALTER, TOKEN_PROCEDURE.</summary>
        public string Type { get; }
    }
}

namespace Microsoft.SqlServer.Management.SqlParser.SqlCodeDom
{
    using Microsoft.SqlServer.Management.SqlParser.Parser;

    public abstract class SqlCodeObject
    {
        private protected SqlCodeObject(string text, int start, int end, IEnumerable<Token> tokens)
        {
            Sql = text.Substring(start, end - start);
            Tokens = tokens;
        }
        /// <summary>Every token of the script, white space and comments included, in text order (read only on the
        /// script; batches and statements carry none here).</summary>
        public IEnumerable<Token> Tokens { get; }
        public string Sql { get; }
    }

    public class SqlScript : SqlCodeObject
    {
        internal SqlScript(string text, int start, int end, IEnumerable<Token> tokens, IEnumerable<SqlBatch> batches) : base(text, start, end, tokens) { Batches = batches; }
        public IEnumerable<SqlBatch> Batches { get; }
    }

    public class SqlBatch : SqlCodeObject
    {
        internal SqlBatch(string text, int start, int end, IEnumerable<SqlStatement> statements) : base(text, start, end, null) { Statements = statements; }
        public IEnumerable<SqlStatement> Statements { get; }
    }

    public class SqlStatement : SqlCodeObject
    {
        internal SqlStatement(string text, int start, int end) : base(text, start, end, null) { }
    }
}
