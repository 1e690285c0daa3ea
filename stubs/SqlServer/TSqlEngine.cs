// Stand-in for Microsoft SQL Server's T-SQL: runs the project's T-SQL on SQLite. Statements are split and walked
// from the parse tree of Microsoft.SqlServer.TransactSql.ScriptDom; DECLARE, SET, IF/ELSE, BEGIN/END, EXEC and
// CREATE PROCEDURE run here, and each query is rewritten token by token into SQLite's dialect. It covers what the
// project's SQL uses, and nothing more. Procedures are kept in the database file (table TSqlProcedures).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal class TSqlEngine
    {
        public readonly List<DataTable> Tables = new List<DataTable>();
        public int RowsAffected;
        /// <summary>CommandBehavior.KeyInfo: results carry their tables' primary keys, as SQL Server sends them only then.</summary>
        public bool KeyInfo;
        private readonly SqliteConnection sqlite;
        private Dictionary<string, object> variables = NewScope();

        public TSqlEngine(SqliteConnection sqlite)
        {
            this.sqlite = sqlite;
        }

        public void Run(DbCommand command)
        {
            foreach (DbParameter parameter in command.Parameters)
            {
                variables[VariableName(parameter.ParameterName)] = Bindable(parameter.Value);
            }
            if (command.CommandType != CommandType.StoredProcedure)
            {
                RunScript(command.CommandText);
                return;
            }
            Dictionary<string, object> result = Call(command.CommandText, variables);
            foreach (DbParameter parameter in command.Parameters)
            {
                object value;
                if (parameter.Direction != ParameterDirection.Input && result.TryGetValue(VariableName(parameter.ParameterName), out value))
                {
                    parameter.Value = value ?? DBNull.Value;
                }
            }
        }

        private void RunScript(string sql)
        {
            foreach (TSqlBatch batch in Parse(sql).Batches)
            {
                foreach (TSqlStatement statement in batch.Statements) Execute(statement);
            }
        }

        private static TSqlScript Parse(string sql)
        {
            IList<ParseError> errors;
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            // Parse errors throw InvalidOperationException in this stub, where SQL Server reports
            // them as a SqlException.
            if (errors.Count > 0) throw new InvalidOperationException("Line " + errors[0].Line + ": " + errors[0].Message);
            return script;
        }

        private void Execute(TSqlStatement statement)
        {
            if (statement is DeclareVariableStatement declare)
            {
                foreach (DeclareVariableElement element in declare.Declarations)
                {
                    variables[element.VariableName.Value] = element.Value == null ? null : Evaluate(element.Value);
                }
            }
            else if (statement is SetVariableStatement set)
            {
                variables[set.Variable.Name] = Evaluate(set.Expression);
            }
            else if (statement is IfStatement ifStatement)
            {
                if (Convert.ToInt64(Evaluate(ifStatement.Predicate)) == 1) Execute(ifStatement.ThenStatement);
                else if (ifStatement.ElseStatement != null) Execute(ifStatement.ElseStatement);
            }
            else if (statement is BeginEndBlockStatement block)
            {
                foreach (TSqlStatement inner in block.StatementList.Statements) Execute(inner);
            }
            else if (statement is CreateProcedureStatement procedure)
            {
                SaveProcedure(procedure);
            }
            else if (statement is ExecuteStatement execute)
            {
                Execute(execute.ExecuteSpecification.ExecutableEntity);
            }
            else
            {
                RunQuery(statement);
            }
        }

        private void Execute(ExecutableEntity entity)
        {
            ExecutableProcedureReference procedure = entity as ExecutableProcedureReference;
            if (procedure != null)
            {
                Dictionary<string, object> arguments = NewScope();
                foreach (ExecuteParameter parameter in procedure.Parameters)
                {
                    // Only named arguments (@p = value) are handled. A positional argument has no
                    // Variable and fails here, where SQL Server matches it by position.
                    arguments[parameter.Variable.Name] = Evaluate(parameter.ParameterValue);
                }
                Call(procedure.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value, arguments);
                return;
            }
            // EXEC(@sql): dynamic SQL runs in a variable scope of its own, on the same connection.
            string sql = string.Concat(((ExecutableStringList)entity).Strings.Select(s => Convert.ToString(Evaluate(s), CultureInfo.InvariantCulture)));
            Dictionary<string, object> outer = variables;
            variables = NewScope();
            try
            {
                RunScript(sql);
            }
            finally
            {
                variables = outer;
            }
        }

        private void SaveProcedure(CreateProcedureStatement procedure)
        {
            StringBuilder definition = new StringBuilder();
            for (int i = procedure.FirstTokenIndex; i <= procedure.LastTokenIndex; i++) definition.Append(procedure.ScriptTokenStream[i].Text);
            using (SqliteCommand command = sqlite.CreateCommand())
            {
                // INSERT OR REPLACE lets a second CREATE PROCEDURE with the same name overwrite
                // the first, whereas SQL Server rejects it because the object already exists.
                command.CommandText = "CREATE TABLE IF NOT EXISTS TSqlProcedures (Name TEXT PRIMARY KEY COLLATE NOCASE, Definition TEXT);"
                    + " INSERT OR REPLACE INTO TSqlProcedures (Name, Definition) VALUES (@name, @definition)";
                command.Parameters.AddWithValue("@name", procedure.ProcedureReference.Name.BaseIdentifier.Value);
                command.Parameters.AddWithValue("@definition", definition.ToString());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a stored procedure in a scope of its own; gives back that scope (its OUTPUT parameters).</summary>
        private Dictionary<string, object> Call(string name, Dictionary<string, object> arguments)
        {
            object definition;
            using (SqliteCommand command = sqlite.CreateCommand())
            {
                command.CommandText = "SELECT Definition FROM TSqlProcedures WHERE Name = @name";
                command.Parameters.AddWithValue("@name", name);
                definition = command.ExecuteScalar();
            }
            if (definition == null) throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            CreateProcedureStatement procedure = (CreateProcedureStatement)Parse((string)definition).Batches[0].Statements[0];
            Dictionary<string, object> outer = variables;
            variables = NewScope();
            try
            {
                foreach (ProcedureParameter parameter in procedure.Parameters)
                {
                    object value;
                    string parameterName = parameter.VariableName.Value;
                    // A parameter with no argument and no default gets null here, whereas SQL
                    // Server fails the call, saying the parameter was not supplied.
                    variables[parameterName] = arguments.TryGetValue(parameterName, out value) ? value : parameter.Value == null ? null : Evaluate(parameter.Value);
                }
                foreach (TSqlStatement statement in procedure.StatementList.Statements) Execute(statement);
                return variables;
            }
            finally
            {
                variables = outer;
            }
        }

        private object Evaluate(TSqlFragment expression)
        {
            bool predicate = expression is BooleanExpression;
            using (SqliteCommand command = Translate(expression, predicate ? "SELECT CASE WHEN " : "SELECT ", predicate ? " THEN 1 ELSE 0 END" : ""))
            {
                object value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        private void RunQuery(TSqlStatement statement)
        {
            SelectStatement select = statement as SelectStatement;
            using (SqliteCommand command = Translate(statement, "", ""))
            {
                if (select == null || select.Into != null)
                {
                    int rows = command.ExecuteNonQuery();
                    // Statements other than INSERT, UPDATE and DELETE add nothing, so a script of
                    // only CREATE TABLE returns 0, where SqlCommand.ExecuteNonQuery returns -1.
                    if (statement is InsertStatement || statement is UpdateStatement || statement is DeleteStatement) RowsAffected += rows;
                    return;
                }
                DataTable table;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    table = Load(reader);
                    if (KeyInfo) table.PrimaryKey = reader.GetSchemaTable().Rows.Cast<DataRow>().Where(r => true.Equals(r["IsKey"])).Select(r => table.Columns[(int)r["ColumnOrdinal"]]).ToArray();
                }
                QuerySpecification query = select.QueryExpression as QuerySpecification;
                List<SelectSetVariable> targets = query == null ? new List<SelectSetVariable>() : query.SelectElements.OfType<SelectSetVariable>().ToList();
                if (targets.Count == 0)
                {
                    Tables.Add(table);
                }
                else if (table.Rows.Count > 0)
                {
                    // SELECT @v = ...: the last row's values, as in SQL Server.
                    for (int i = 0; i < targets.Count; i++) variables[targets[i].Variable.Name] = Bindable(table.Rows[table.Rows.Count - 1][i]);
                }
            }
        }

        /// <summary>A statement or expression in SQLite's dialect, with the variables it reads bound.</summary>
        private SqliteCommand Translate(TSqlFragment fragment, string prefix, string suffix)
        {
            Rewriter rewriter = new Rewriter(fragment.ScriptTokenStream);
            fragment.Accept(rewriter);
            SqliteCommand command = sqlite.CreateCommand();
            StringBuilder sql = new StringBuilder(prefix);
            for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
            {
                string text;
                if (rewriter.Before.TryGetValue(i, out text)) sql.Append(text);
                sql.Append(rewriter.Replaced.TryGetValue(i, out text) ? text : Token(fragment.ScriptTokenStream[i], command));
                if (rewriter.After.TryGetValue(i, out text)) sql.Append(text);
            }
            command.CommandText = sql.Append(suffix).ToString();
            return command;
        }

        private string Token(TSqlParserToken token, SqliteCommand command)
        {
            string text = token.Text;
            switch (token.TokenType)
            {
                case TSqlTokenType.QuotedIdentifier:
                    return text.StartsWith("[") ? Quote(text.Substring(1, text.Length - 2).Replace("]]", "]")) : text;
                case TSqlTokenType.Identifier:
                    if (text.StartsWith("#")) return Quote(text);
                    return text.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) ? "IFNULL" : text;
                case TSqlTokenType.UnicodeStringLiteral:
                    return text.Substring(1);
                case TSqlTokenType.Variable:
                    // SQL Server matches variable names whatever their case.
                    string name = text.ToLowerInvariant();
                    object value;
                    if (!variables.TryGetValue(name, out value)) throw new InvalidOperationException("Must declare the scalar variable \"" + text + "\".");
                    if (!command.Parameters.Contains(name)) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    return name;
                default:
                    return text;
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Rows as SQL Server gives them: integers as int where they fit, other numbers as decimal.</summary>
        private static DataTable Load(SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            DataTable table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                List<object> values = rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
                // Types come from the values read, not from the declared columns as in SQL Server.
                // A column whose values are all null is typed object, and a BIGINT column whose
                // values all fit in int is typed int.
                Type type = values.Any(v => v is string) ? typeof(string)
                    : values.Any(v => v is double) ? typeof(decimal)
                    : values.Any(v => v is long && ((long)v < int.MinValue || (long)v > int.MaxValue)) ? typeof(long)
                    : values.Count > 0 && values.All(v => v is long) ? typeof(int) : typeof(object);
                string name = reader.GetName(i);
                table.Columns.Add(table.Columns.Contains(name) ? name + i : name, type);
            }
            foreach (object[] values in rows)
            {
                table.Rows.Add(values.Select((v, i) => v == DBNull.Value ? v : Convert.ChangeType(v, table.Columns[i].DataType, CultureInfo.InvariantCulture)).ToArray());
            }
            return table;
        }

        /// <summary>A value as SQLite binds it; dates in one text form that sorts as dates.</summary>
        private static object Bindable(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            // Milliseconds are dropped, unlike SQL Server's datetime, which keeps them to about 3
            // ms.
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? 1L : 0L;
            // Decimals are bound as double, so values with more than about 15 significant digits
            // lose precision, unlike SQL Server's decimal.
            if (value is decimal) return (double)(decimal)value;
            return value;
        }

        private static string VariableName(string name)
        {
            return name.StartsWith("@") ? name : "@" + name;
        }

        private static Dictionary<string, object> NewScope()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Collects the token edits that turn T-SQL into SQLite's dialect.</summary>
        private class Rewriter : TSqlFragmentVisitor
        {
            public readonly Dictionary<int, string> Replaced = new Dictionary<int, string>();
            public readonly Dictionary<int, string> Before = new Dictionary<int, string>();
            public readonly Dictionary<int, string> After = new Dictionary<int, string>();
            private readonly IList<TSqlParserToken> tokens;

            public Rewriter(IList<TSqlParserToken> tokens)
            {
                this.tokens = tokens;
            }

            // SELECT ... INTO t -> CREATE [TEMP] TABLE t AS SELECT ...
            public override void Visit(SelectStatement node)
            {
                if (node.Into == null) return;
                string name = node.Into.BaseIdentifier.Value;
                // A ##name table also becomes TEMP, so it is seen only on this connection, whereas
                // SQL Server shares a ## table with all sessions.
                AddBefore(node.FirstTokenIndex, "CREATE " + (name.StartsWith("#") ? "TEMP " : "") + "TABLE " + Quote(name) + " AS ");
                Delete(Find(node.Into.FirstTokenIndex, -1, TSqlTokenType.Into), node.Into.LastTokenIndex);
            }

            // TOP n -> LIMIT n
            public override void Visit(QuerySpecification node)
            {
                // Only TOP's number is kept, so PERCENT and WITH TIES are lost: TOP 10 PERCENT
                // gives at most 10 rows here.
                if (node.TopRowFilter == null) return;
                Delete(node.TopRowFilter.FirstTokenIndex, node.TopRowFilter.LastTokenIndex);
                StringBuilder limit = new StringBuilder(" LIMIT ");
                for (int i = node.TopRowFilter.Expression.FirstTokenIndex; i <= node.TopRowFilter.Expression.LastTokenIndex; i++) limit.Append(tokens[i].Text);
                AddAfter(node.LastTokenIndex, limit.ToString());
            }

            // DELETE t WHERE ... -> DELETE FROM t WHERE ...
            public override void Visit(DeleteSpecification node)
            {
                int next = node.FirstTokenIndex + 1;
                while (tokens[next].TokenType == TSqlTokenType.WhiteSpace) next++;
                if (tokens[next].TokenType != TSqlTokenType.From) AddAfter(node.FirstTokenIndex, " FROM");
            }

            // WITH(NOLOCK) and other table hints go.
            public override void Visit(NamedTableReference node)
            {
                if (node.TableHints.Count == 0) return;
                Delete(Find(node.TableHints[0].FirstTokenIndex, -1, TSqlTokenType.With), Find(node.TableHints[node.TableHints.Count - 1].LastTokenIndex, 1, TSqlTokenType.RightParenthesis));
            }

            // dbo.t, INFORMATION_SCHEMA.COLUMNS -> t, COLUMNS
            public override void Visit(SchemaObjectName node)
            {
                if (node.Identifiers.Count > 1) Delete(node.FirstTokenIndex, node.BaseIdentifier.FirstTokenIndex - 1);
            }

            public override void Visit(CreateTableStatement node)
            {
                if (node.SchemaObjectName.BaseIdentifier.Value.StartsWith("#")) AddAfter(node.FirstTokenIndex, " TEMP");
            }

            // SELECT @v = expr -> SELECT expr (the engine assigns the value)
            public override void Visit(SelectSetVariable node)
            {
                Delete(node.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);
            }

            // SQL Server converts the other side of a comparison with a number to a number: ISNULL(textColumn, 0) = 1.
            public override void Visit(BooleanComparisonExpression node)
            {
                // Only a literal number triggers the cast. When the other side is compared with a
                // numeric variable or column, it is not converted here, while SQL Server converts
                // it by type precedence in that case too.
                bool first = node.FirstExpression is IntegerLiteral || node.FirstExpression is NumericLiteral;
                bool second = node.SecondExpression is IntegerLiteral || node.SecondExpression is NumericLiteral;
                if (first == second) return;
                ScalarExpression other = first ? node.SecondExpression : node.FirstExpression;
                AddBefore(other.FirstTokenIndex, "CAST(");
                AddAfter(other.LastTokenIndex, " AS NUMERIC)");
            }

            private void AddBefore(int index, string text)
            {
                string existing;
                Before[index] = Before.TryGetValue(index, out existing) ? existing + text : text;
            }

            private void AddAfter(int index, string text)
            {
                string existing;
                After[index] = After.TryGetValue(index, out existing) ? text + existing : text;
            }

            private void Delete(int from, int to)
            {
                for (int i = from; i <= to; i++) Replaced[i] = "";
            }

            private int Find(int index, int step, TSqlTokenType type)
            {
                while (tokens[index].TokenType != type) index += step;
                return index;
            }
        }
    }
}
