// Stand-in for Enterprise Library's Data Access block (Microsoft.Practices.EnterpriseLibrary.Data), which no
// registry serves here: only the members the project calls. A command that has a connection runs on it; one that
// has none runs on a connection opened and closed for that one call. A parameter name gets '@' when it lacks one.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory dbProviderFactory;

        protected Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            // This stub does not check its arguments. Enterprise Library throws for an empty
            // connection string or a null factory.
            this.connectionString = connectionString;
            this.dbProviderFactory = dbProviderFactory;
        }

        public DbConnection CreateConnection()
        {
            DbConnection connection = dbProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(query, CommandType.Text);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(storedProcedureName, CommandType.StoredProcedure);
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, ParameterDirection.Input, 0, value);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, ParameterDirection.Output, size, DBNull.Value);
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[BuildParameterName(name)].Value;
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Execute(command, c => c.ExecuteNonQuery());
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Execute(command, c => c.ExecuteScalar());
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Execute(command, c =>
            {
                DataSet dataSet = new DataSet();
                using (DbDataReader reader = c.ExecuteReader())
                {
                    while (!reader.IsClosed)
                    {
                        DataTable table = new DataTable(dataSet.Tables.Count == 0 ? "Table" : "Table" + dataSet.Tables.Count);
                        table.Load(reader);
                        dataSet.Tables.Add(table);
                    }
                }
                return dataSet;
            });
        }

        private DbCommand CreateCommand(string text, CommandType commandType)
        {
            DbCommand command = dbProviderFactory.CreateCommand();
            command.CommandText = text;
            command.CommandType = commandType;
            return command;
        }

        private static void AddParameter(DbCommand command, string name, DbType dbType, ParameterDirection direction, int size, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = BuildParameterName(name);
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Size = size;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private static string BuildParameterName(string name)
        {
            return name.StartsWith("@") ? name : "@" + name;
        }

        private T Execute<T>(DbCommand command, Func<DbCommand, T> run)
        {
            // Here a command keeps the connection it already has. Enterprise Library's
            // command-only Execute methods instead set the command's connection to one that the
            // Database opens itself.
            if (command.Connection != null)
            {
                return run(command);
            }
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try
                {
                    return run(command);
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
