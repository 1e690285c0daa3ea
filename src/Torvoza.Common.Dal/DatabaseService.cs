/*
 * Builds SqlDatabase objects from the static ConnectionString and runs two kinds of work with
 * them. ExecuteDataSetWithKey runs a command on a connection it opens and closes itself, and reads
 * the result with key information. DataTableToSqlTmpTable copies a DataTable into a fresh ##-named
 * temp table on the caller's open connection and returns the table's name, so later queries on
 * that connection can use it. On failure it logs the SQL built so far and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库服务
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// 连接字符串, 由宿主程序启动时设置
        /// </summary>
        public static string ConnectionString;

        public static Database NewDatabase()
        {
            return new SqlDatabase(ConnectionString);
        }

        /// <summary>
        /// 在自己的连接上执行查询, 带主键信息
        /// </summary>
        public static DataSet ExecuteDataSetWithKey(DbCommand cmd)
        {
            Database db = NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                cmd.Connection = conn;
                DataSet ds = new DataSet();
                // KeyInfo makes the reader include key column information, which DataSet.Load
                // turns into the loaded table's PrimaryKey.
                using (DbDataReader reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    ds.Load(reader, LoadOption.OverwriteChanges, "Table");
                }
                return ds;
            }
        }

        /// <summary>
        /// 新的临时表名
        /// </summary>
        public static string NewTempTableName()
        {
            // The ## prefix makes a global temp table. The GUID in N format (32 hex digits, no
            // dashes) keeps names from clashing between callers.
            return "##T" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 把DataTable写入连接上新的临时表, 返回临时表名
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable table)
        {
            string tmpTable = NewTempTableName();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("CREATE TABLE [" + tmpTable + "] (");
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    Type type = table.Columns[i].DataType;
                    // DateTime maps to DATETIME, primitives and decimal to DECIMAL(18,4), and
                    // everything else to NVARCHAR(4000). For example, an int or bool column
                    // becomes DECIMAL(18,4) and a Guid column becomes NVARCHAR(4000).
                    string sqlType = type == typeof(DateTime) ? "DATETIME" : type.IsPrimitive || type == typeof(decimal) ? "DECIMAL(18,4)" : "NVARCHAR(4000)";
                    // The first column gets a leading space and later ones a comma, so an int Id
                    // then a string Name give " [Id] DECIMAL(18,4)" then ",[Name] NVARCHAR(4000)".
                    sb.AppendLine((i == 0 ? " " : ",") + "[" + table.Columns[i].ColumnName + "] " + sqlType);
                }
                sb.AppendLine(")");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                sb.AppendLine("INSERT INTO [" + tmpTable + "]");
                sb.AppendLine("VALUES (");
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // The placeholders @Value0..@Value(n-1) follow the DataTable's column order,
                    // which matches the column order of the table just created.
                    sb.AppendLine((i == 0 ? " " : ",") + "@Value" + i);
                }
                sb.AppendLine(")");
                foreach (DataRow row in table.Rows)
                {
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            db.AddInParameter(cmd, "Value" + i, DbType.Object, row[i]);
                        }
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
                return tmpTable;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService(DataTableToSqlTmpTable)", ex, sb.ToString());
                throw;
            }
        }
    }
}
