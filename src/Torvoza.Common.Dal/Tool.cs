/*
 * Runs a command so that, if it fails, its SQL text is written to Log and the same exception is
 * then rethrown. GetSizeCount reads the database schema to find how many size columns the box
 * detail table has.
 */
using System;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 工具
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// 执行并在出错时记录SQL
        /// </summary>
        public static object ExecuteScalarForLog(DbCommand cmd)
        {
            try
            {
                // The command runs directly on its own connection rather than through Database, so
                // the caller must set that connection and open it first.
                return cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Tool(ExecuteScalarForLog)", ex, cmd.CommandText);
                // A bare throw keeps the original stack trace, so callers still see the failure
                // and the log only adds the SQL.
                throw;
            }
        }

        /// <summary>
        /// 执行并在出错时记录SQL
        /// </summary>
        public static int ExecuteNonQueryForLog(DbCommand cmd)
        {
            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Tool(ExecuteNonQueryForLog)", ex, cmd.CommandText);
                throw;
            }
        }

        /// <summary>
        /// 尺码数: 箱明细的尺码列 S1..Sn 的个数
        /// </summary>
        public static int GetSizeCount()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS");
            // This counts every BoxDetail column whose name starts with S; columns S1 to S5 and no
            // other S-named column give 5.
            sb.AppendLine("WHERE TABLE_NAME='BoxDetail' AND COLUMN_NAME LIKE 'S%'");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                // A null or non-numeric scalar becomes 0.
                return ConvertService.ConvertToInt(db.ExecuteScalar(cmd));
            }
        }
    }
}
