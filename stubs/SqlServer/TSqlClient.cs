// Stand-in for Microsoft SQL Server and its ADO.NET client: connection, command and parameter classes whose
// commands are T-SQL, run by TSqlEngine on a SQLite database (Microsoft.Data.Sqlite). The connection string is
// SQLite's. Temp tables (#t, ##t) live in the connection, as in a SQL Server session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TSqlClientFactory : DbProviderFactory
    {
        public static readonly TSqlClientFactory Instance = new TSqlClientFactory();

        public override DbConnection CreateConnection() { return new TSqlConnection(); }

        public override DbCommand CreateCommand() { return new TSqlCommand(); }

        public override DbParameter CreateParameter() { return new TSqlParameter(); }
    }

    public class TSqlConnection : DbConnection
    {
        internal SqliteConnection Sqlite;

        public override string ConnectionString { get; set; }
        /// <summary>
        /// Always "main" in this stub, unlike SqlConnection, which names the database the
        /// connection is using.
        /// </summary>
        public override string Database { get { return "main"; } }
        public override string DataSource { get { return new SqliteConnectionStringBuilder(ConnectionString).DataSource; } }
        public override string ServerVersion { get { return "SQLite " + Sqlite.ServerVersion; } }
        public override ConnectionState State { get { return Sqlite == null ? ConnectionState.Closed : ConnectionState.Open; } }

        public override void Open()
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(ConnectionString) { Pooling = false };
            Sqlite = new SqliteConnection(builder.ToString());
            Sqlite.Open();
            using (SqliteCommand command = Sqlite.CreateCommand())
            {
                // INFORMATION_SCHEMA.COLUMNS, read as COLUMNS (the engine drops schema names).
                command.CommandText = "CREATE TEMP VIEW COLUMNS AS SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME"
                    + " FROM main.sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table'";
                command.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            if (Sqlite != null) Sqlite.Dispose();
            Sqlite = null;
        }

        /// <summary>
        /// Throws in this stub, unlike SqlConnection, which changes the connection's current
        /// database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }

        /// <summary>
        /// Transactions are not supported here: SqlConnection.BeginTransaction starts one, but this
        /// throws NotSupportedException.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }

        protected override DbCommand CreateDbCommand() { return new TSqlCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public class TSqlCommand : DbCommand
    {
        private readonly TSqlParameterCollection parameters = new TSqlParameterCollection();

        public override string CommandText { get; set; }
        /// <summary>
        /// Only stored: no timeout is enforced in this stub, and it starts at 0, where SqlCommand
        /// defaults to 30 seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing in this stub, while SqlCommand tries to cancel the running command.
        /// </summary>
        public override void Cancel() { }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return new TSqlParameter(); }

        public override int ExecuteNonQuery() { return Run().RowsAffected; }

        public override object ExecuteScalar()
        {
            List<DataTable> tables = Run().Tables;
            return tables.Count > 0 && tables[0].Rows.Count > 0 ? tables[0].Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // Only the KeyInfo flag is read. Other flags such as CloseConnection are ignored here,
            // unlike SqlCommand, and the whole command runs and is buffered before the reader is
            // returned.
            List<DataTable> tables = Run((behavior & CommandBehavior.KeyInfo) != 0).Tables;
            if (tables.Count == 0) tables.Add(new DataTable());
            return new DataTableReader(tables.ToArray());
        }

        private TSqlEngine Run(bool keyInfo = false)
        {
            TSqlConnection connection = (TSqlConnection)Connection;
            if (connection == null || connection.Sqlite == null) throw new InvalidOperationException("The command needs an open connection.");
            TSqlEngine engine = new TSqlEngine(connection.Sqlite);
            engine.KeyInfo = keyInfo;
            engine.Run(this);
            return engine;
        }
    }

    public class TSqlParameter : DbParameter
    {
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType() { DbType = DbType.AnsiString; }
    }

    public class TSqlParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }

        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }

        public override void AddRange(Array values) { foreach (object value in values) Add(value); }

        public override void Clear() { items.Clear(); }

        public override bool Contains(object value) { return items.Contains((DbParameter)value); }

        public override bool Contains(string value) { return IndexOf(value) >= 0; }

        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }

        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public override int IndexOf(object value) { return items.IndexOf((DbParameter)value); }

        /// <summary>Names match whatever their case and with or without '@', as in SQL Server.</summary>
        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) { items.Insert(index, (DbParameter)value); }

        public override void Remove(object value) { items.Remove((DbParameter)value); }

        public override void RemoveAt(int index) { items.RemoveAt(index); }

        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }

        protected override DbParameter GetParameter(int index) { return items[index]; }

        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }

        protected override void SetParameter(int index, DbParameter value) { items[index] = value; }

        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = value; }
    }
}
