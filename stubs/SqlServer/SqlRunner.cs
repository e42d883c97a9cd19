// Stand-in for Microsoft SQL Server (tests and example only): runs T-SQL batches, sp_executesql and procedures on SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// One session's SQLite connection to its catalog, and the T-SQL statements run on it: variables, IF,
    /// BEGIN...END, RETURN and CREATE PROCEDURE here, every other statement translated and run by SQLite.
    /// </summary>
    internal class SqlRunner : IDisposable
    {
        /// <summary>
        /// Only tables (as 'U') and views (as 'V') are listed, never procedures, so object_id on a
        /// procedure name gives null, unlike SQL Server, whose sysobjects lists procedures too.
        /// </summary>
        private const string Views =
            "create temp view sysobjects as"
            + " select rowid as id, name collate nocase as name, case type when 'table' then 'U' else 'V' end as xtype from main.sqlite_master where type in ('table', 'view') and name not like 'sqlite%'"
            + " union all select -rowid, name collate nocase, 'U' from temp.sqlite_master where type = 'table';"
            + " create temp view syscolumns as select o.id as id, c.name collate nocase as name from sysobjects o join pragma_table_info(o.name) c;";

        private readonly TdsServer _server;
        private readonly string _catalog;
        private readonly int _spid;
        private readonly SqliteConnection _db;

        public SqlRunner(TdsServer server, string catalog, int spid)
        {
            _server = server;
            _catalog = catalog;
            _spid = spid;
            _db = new SqliteConnection("Data Source=" + Path.Combine(server.DataFolder, Path.GetFileName(catalog) + ".db") + ";Pooling=False");
            _db.Open();
            _db.CreateFunction("object_name_part", (string name) => name?.Split('.').Last().Trim('[', ']', '"'));
            Control("PRAGMA journal_mode=WAL; " + Views);
        }

        /// <summary>
        /// Runs a SQL batch; each statement answers with its rows and a DONE, a failing one with an ERROR.
        /// </summary>
        public void RunBatch(string sql, TdsWriter writer)
        {
            Context context = new Context { Writer = writer, DoneToken = TdsWriter.Done };
            if (Run(() => Execute(Parse(sql), context), context))
            {
                writer.EndBatch();
            }
        }

        /// <summary>
        /// Runs sp_executesql (no name) or a stored procedure by name, then RETURNSTATUS, the output parameters and DONEPROC.
        /// </summary>
        public void RunRpc(string name, List<RpcParameter> parameters, TdsWriter writer)
        {
            Context context = new Context { Writer = writer, DoneToken = TdsWriter.DoneInProc };
            bool ok = Run(() =>
            {
                if (name == null)
                {
                    foreach (RpcParameter parameter in parameters.Skip(2))
                    {
                        // The second parameter, the definition string, is skipped, so values keep
                        // the types they were sent with instead of being converted to the declared
                        // types as in SQL Server.
                        context.Scope[parameter.Name] = parameter.Value;
                    }
                    Execute(Parse((string)parameters[0].Value), context);
                    return;
                }

                if (!_server.Procedures.TryGetValue(ProcedureKey(name.Split('.').Last().Trim('[', ']')), out CreateProcedureStatement procedure))
                {
                    // A missing procedure reports this text as error 50000 through Run, where SQL
                    // Server uses error 2812.
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                }

                for (int i = 0; i < procedure.Parameters.Count; i++)
                {
                    ProcedureParameter declared = procedure.Parameters[i];
                    RpcParameter given = parameters.FirstOrDefault(p => string.Equals(p.Name, declared.VariableName.Value, StringComparison.OrdinalIgnoreCase))
                        ?? (i < parameters.Count && string.IsNullOrEmpty(parameters[i].Name) ? parameters[i] : null);
                    // An omitted parameter without a default becomes null here, where SQL Server
                    // raises a not-supplied error.
                    context.Scope[declared.VariableName.Value] = given != null ? given.Value : declared.Value == null ? null : Evaluate(declared.Value, context);
                }
                Execute(procedure.StatementList.Statements, context);
            }, context);

            if (ok)
            {
                writer.ReturnStatus(context.ReturnValue);
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (parameters[i].Output)
                    {
                        writer.ReturnValue(i, parameters[i].Name, context.Scope.GetValueOrDefault(parameters[i].Name));
                    }
                }
            }
            writer.DoneToken(TdsWriter.DoneProc, ok ? 0 : TdsWriter.Error, 0, 0);
        }

        /// <summary>
        /// Runs plain SQLite SQL (transaction control); gives SQLite's message when it fails.
        /// </summary>
        public string Control(string sql)
        {
            try
            {
                using SqliteCommand command = _db.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
                return null;
            }
            catch (SqliteException e)
            {
                return e.Message;
            }
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        private bool Run(Action action, Context context)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                // Every failure, syntax errors included, gets 50000 or 50000 plus the SQLite error
                // code instead of SQL Server's own error numbers.
                context.Writer.ErrorToken(e is SqliteException ? 50000 + ((SqliteException)e).SqliteErrorCode : 50000, e.Message);
                if (context.DoneToken == TdsWriter.Done)
                {
                    context.Writer.DoneToken(TdsWriter.Done, TdsWriter.Error, 0, 0);
                }
                return false;
            }
        }

        private static IList<TSqlStatement> Parse(string sql)
        {
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0)
            {
                throw new InvalidOperationException("Incorrect syntax near line " + errors[0].Line + ": " + errors[0].Message);
            }
            return script.Batches.SelectMany(b => b.Statements).ToList();
        }

        private void Execute(IList<TSqlStatement> statements, Context context)
        {
            foreach (TSqlStatement statement in statements)
            {
                if (context.Returned)
                {
                    return;
                }

                switch (statement)
                {
                    case BeginEndBlockStatement block:
                        Execute(block.StatementList.Statements, context);
                        break;
                    case DeclareVariableStatement declare:
                        foreach (DeclareVariableElement element in declare.Declarations)
                        {
                            context.Scope[element.VariableName.Value] = element.Value == null ? null : Evaluate(element.Value, context);
                        }
                        break;
                    case SetVariableStatement set:
                        context.Scope[set.Variable.Name] = Evaluate(set.Expression, context);
                        break;
                    case ReturnStatement ret:
                        context.ReturnValue = ret.Expression == null ? 0 : Convert.ToInt32(Evaluate(ret.Expression, context));
                        context.Returned = true;
                        break;
                    case IfStatement test:
                        if (Convert.ToInt64(Evaluate(test.Predicate, context, "select case when {0} then 1 else 0 end")) == 1)
                        {
                            Execute(new[] { test.ThenStatement }, context);
                        }
                        else if (test.ElseStatement != null)
                        {
                            Execute(new[] { test.ElseStatement }, context);
                        }
                        break;
                    case CreateProcedureStatement create:
                        // Procedures live only in the server process's memory, and creating an
                        // existing name replaces it silently, whereas SQL Server stores them in
                        // the database and rejects the duplicate.
                        _server.Procedures[ProcedureKey(create.ProcedureReference.Name.BaseIdentifier.Value)] = create;
                        context.Writer.DoneToken(context.DoneToken, TdsWriter.More, 0, 0);
                        break;
                    // SET options such as NOCOUNT are ignored, so counts are still sent after each
                    // statement.
                    case PredicateSetStatement:
                        break;
                    default:
                        RunStatement(statement, context);
                        break;
                }
            }
        }

        private void RunStatement(TSqlStatement statement, Context context)
        {
            ResultSet result = Query(Translate(statement, out var variables), variables, context);
            QuerySpecification query = (statement as SelectStatement)?.QueryExpression as QuerySpecification;
            List<SelectSetVariable> assignments = query?.SelectElements.OfType<SelectSetVariable>().ToList();
            if (assignments?.Count > 0)
            {
                object[] last = result.Rows.LastOrDefault();
                for (int i = 0; last != null && i < assignments.Count; i++)
                {
                    context.Scope[assignments[i].Variable.Name] = last[i];
                }
            }
            else if (result.Columns.Length > 0)
            {
                context.Writer.ResultSet(result.Columns, result.Rows);
                context.Writer.DoneToken(context.DoneToken, TdsWriter.More | TdsWriter.Count, 0xC1, result.Rows.Count);
            }
            else
            {
                int curCmd = statement is InsertStatement ? 0xC3 : statement is DeleteStatement ? 0xC4 : statement is UpdateStatement ? 0xC5 : 0;
                context.Writer.DoneToken(context.DoneToken, curCmd == 0 ? TdsWriter.More : TdsWriter.More | TdsWriter.Count, curCmd, Math.Max(result.RecordsAffected, 0));
            }
        }

        private object Evaluate(TSqlFragment expression, Context context, string query = "select {0}")
        {
            return Query(string.Format(query, Translate(expression, out var variables)), variables, context).Rows[0][0];
        }

        private string ProcedureKey(string name)
        {
            return _catalog + "." + name;
        }

        private string Translate(TSqlFragment fragment, out HashSet<string> variables)
        {
            SqlTranslator translator = new SqlTranslator(_spid);
            string sql = translator.Translate(fragment);
            variables = translator.Variables;
            return sql;
        }

        private ResultSet Query(string sql, HashSet<string> variables, Context context)
        {
            using SqliteCommand command = _db.CreateCommand();
            command.CommandText = sql;
            foreach (string variable in variables)
            {
                command.Parameters.AddWithValue(variable, context.Scope.GetValueOrDefault(variable) ?? DBNull.Value);
            }

            using SqliteDataReader reader = command.ExecuteReader();
            ResultSet result = new ResultSet { Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray() };
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
            }
            result.RecordsAffected = reader.RecordsAffected;
            return result;
        }

        private class Context
        {
            public Dictionary<string, object> Scope { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public TdsWriter Writer { get; set; }

            public byte DoneToken { get; set; }

            public bool Returned { get; set; }

            public int ReturnValue { get; set; }
        }

        private class ResultSet
        {
            public string[] Columns { get; set; }

            public List<object[]> Rows { get; } = new List<object[]>();

            public int RecordsAffected { get; set; }
        }
    }
}
