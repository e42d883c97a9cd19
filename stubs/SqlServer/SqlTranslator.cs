// Stand-in for Microsoft SQL Server (tests and example only): rewrites a T-SQL statement's tokens for SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// Turns a parsed T-SQL fragment into SQLite SQL: TOP as LIMIT, N'' literals, [names], #temp tables,
    /// dbo./tempdb. prefixes, + beside a string as ||, object_id/OBJECTPROPERTY over sysobjects, identity columns,
    /// IDENTITY() as row_number(), SELECT INTO as CREATE TABLE AS, @@spid, @@identity and scope_identity().
    /// </summary>
    internal class SqlTranslator : TSqlFragmentVisitor
    {
        private readonly Dictionary<int, (int End, Func<string> Text)> _replace = new Dictionary<int, (int, Func<string>)>();
        private readonly Dictionary<int, Func<string>> _after = new Dictionary<int, Func<string>>();
        private readonly int _spid;
        private IList<TSqlParserToken> _tokens;

        public SqlTranslator(int spid)
        {
            _spid = spid;
        }

        /// <summary>
        /// The variables (lower case, with @) that the translated text uses.
        /// </summary>
        public HashSet<string> Variables { get; } = new HashSet<string>();

        /// <summary>
        /// The SQLite text of the fragment.
        /// </summary>
        public string Translate(TSqlFragment fragment)
        {
            _tokens = fragment.ScriptTokenStream;
            fragment.Accept(this);
            return Emit(fragment);
        }

        public override void Visit(QuerySpecification node)
        {
            if (node.TopRowFilter != null)
            {
                Replace(node.TopRowFilter, () => "");
                // Only the TOP expression is kept as a LIMIT, so PERCENT and WITH TIES are
                // ignored: TOP 10 PERCENT returns ten rows, not a tenth of them.
                _after[node.LastTokenIndex] = () => " limit " + Emit(node.TopRowFilter.Expression);
            }

            foreach (SelectElement element in node.SelectElements)
            {
                if (element is SelectScalarExpression { Expression: IdentityFunctionCall identity })
                {
                    // The type, seed and increment of IDENTITY() are dropped, so numbering always
                    // starts at 1 and steps by 1.
                    Replace(identity, () => "row_number() over (" + (node.OrderByClause == null ? "" : Emit(node.OrderByClause)) + ")");
                }
                else if (element is SelectSetVariable assignment)
                {
                    Replace(assignment, () => Emit(assignment.Expression));
                }
            }
        }

        public override void Visit(SelectStatement node)
        {
            if (node.Into == null)
            {
                return;
            }

            int into = node.Into.FirstTokenIndex;
            while (_tokens[into].TokenType != TSqlTokenType.Into)
            {
                into--;
            }

            string name = node.Into.BaseIdentifier.Value;
            Replace(into, node.Into.LastTokenIndex, () => "");
            Replace(node.FirstTokenIndex, node.FirstTokenIndex, () => (name.StartsWith("#") ? "create temp table " : "create table ") + Quote(name) + " as " + _tokens[node.FirstTokenIndex].Text);
        }

        public override void Visit(CreateTableStatement node)
        {
            if (node.SchemaObjectName.BaseIdentifier.Value.StartsWith("#"))
            {
                Replace(node.FirstTokenIndex, node.FirstTokenIndex, () => "create temp");
            }
        }

        public override void Visit(ColumnDefinition node)
        {
            if (node.IdentityOptions == null)
            {
                return;
            }

            Replace(node.DataType, () => "integer");
            // The seed and increment are lost here too: the column numbers rows as SQLite's
            // autoincrement does, whatever IDENTITY(seed, increment) said.
            Replace(node.IdentityOptions, () => "primary key autoincrement");
            foreach (UniqueConstraintDefinition key in node.Constraints.OfType<UniqueConstraintDefinition>().Where(c => c.IsPrimaryKey))
            {
                Replace(key, () => "");
            }
        }

        public override void Visit(SqlDataTypeReference node)
        {
            if (node.Parameters.Any(p => p is MaxLiteral))
            {
                Replace(node, () => node.Name.BaseIdentifier.Value);
            }
        }

        public override void Visit(FunctionCall node)
        {
            switch (node.FunctionName.Value.ToLowerInvariant())
            {
                case "object_id":
                    Replace(node, () => "(select id from sysobjects where name = object_name_part(" + Emit(node.Parameters[0]) + ")"
                        + (node.Parameters.Count > 1 ? " and xtype = trim(" + Emit(node.Parameters[1]) + ")" : "") + ")");
                    break;
                case "objectproperty":
                    // The property name in the second argument is ignored, so every property asks
                    // only whether the id is a user table.
                    Replace(node, () => "(" + Emit(node.Parameters[0]) + " in (select id from sysobjects where xtype = 'U'))");
                    break;
                case "scope_identity":
                    // last_insert_rowid() covers the whole connection and gives 0, not null,
                    // before any insert, unlike scope_identity().
                    Replace(node, () => "last_insert_rowid()");
                    break;
            }
        }

        public override void Visit(GlobalVariableExpression node)
        {
            switch (node.Name.ToLowerInvariant())
            {
                case "@@spid":
                    Replace(node, () => _spid.ToString());
                    break;
                case "@@identity":
                    Replace(node, () => "last_insert_rowid()");
                    break;
            }
        }

        private void Replace(TSqlFragment fragment, Func<string> text)
        {
            Replace(fragment.FirstTokenIndex, fragment.LastTokenIndex, text);
        }

        private void Replace(int first, int last, Func<string> text)
        {
            _replace[first] = (last, text);
        }

        private string Emit(TSqlFragment fragment)
        {
            StringBuilder sql = new StringBuilder();
            for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
            {
                if (_replace.TryGetValue(i, out var replacement) && replacement.End <= fragment.LastTokenIndex)
                {
                    sql.Append(replacement.Text());
                    i = replacement.End;
                }
                else if (IsSchemaPrefix(i))
                {
                    i++;
                }
                else
                {
                    sql.Append(TokenText(i));
                }

                if (_after.TryGetValue(i, out var after))
                {
                    sql.Append(after());
                }
            }
            return sql.ToString();
        }

        private string TokenText(int index)
        {
            TSqlParserToken token = _tokens[index];
            switch (token.TokenType)
            {
                case TSqlTokenType.UnicodeStringLiteral:
                    return token.Text.Substring(1);
                case TSqlTokenType.QuotedIdentifier:
                    return Quote(Unquote(token.Text));
                case TSqlTokenType.Identifier:
                    return token.Text.StartsWith("#") ? Quote(token.Text) : token.Text;
                case TSqlTokenType.Variable:
                    string name = token.Text.ToLowerInvariant();
                    Variables.Add(name);
                    return name;
                case TSqlTokenType.Plus:
                    // Only a + next to a string literal becomes ||; two string columns or
                    // variables joined by + are still added as numbers by SQLite.
                    return IsString(Neighbour(index, -1)) || IsString(Neighbour(index, 1)) ? "||" : "+";
                default:
                    return token.Text;
            }
        }

        private bool IsSchemaPrefix(int index)
        {
            TSqlParserToken token = _tokens[index];
            string name = token.TokenType == TSqlTokenType.QuotedIdentifier ? Unquote(token.Text) : token.Text;
            return (token.TokenType == TSqlTokenType.Identifier || token.TokenType == TSqlTokenType.QuotedIdentifier)
                && (name.Equals("dbo", StringComparison.OrdinalIgnoreCase) || name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
                && index + 1 < _tokens.Count && _tokens[index + 1].TokenType == TSqlTokenType.Dot;
        }

        private TSqlParserToken Neighbour(int index, int step)
        {
            for (index += step; index >= 0 && index < _tokens.Count; index += step)
            {
                TSqlTokenType type = _tokens[index].TokenType;
                if (type != TSqlTokenType.WhiteSpace && type != TSqlTokenType.SingleLineComment && type != TSqlTokenType.MultilineComment)
                {
                    return _tokens[index];
                }
            }
            return null;
        }

        private static bool IsString(TSqlParserToken token)
        {
            return token != null && (token.TokenType == TSqlTokenType.AsciiStringLiteral || token.TokenType == TSqlTokenType.UnicodeStringLiteral);
        }

        private static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
        }

        /// <summary>
        /// A name quoted for SQLite.
        /// </summary>
        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
