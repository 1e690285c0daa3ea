/*
 * Static data-access helpers. ExistColumn and GetColDataFromSize build their own SQL, log it
 * through Log on failure and rethrow. GetOptions and SelectTableDataByID pass the work to
 * KS2_Commons. GetColDataFromSize asks Tool.GetSizeCount how many size columns S1..Sn to turn into
 * rows, then runs one generated statement on the connection the caller passes in.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.NewDal;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 通用数据访问
    /// </summary>
    public class Generic
    {
        /// <summary>
        /// 表中是否有此列; 表不存在时为 false
        /// </summary>
        public static bool ExistColumn(string tableName, string columnName)
        {
            Database db = DatabaseService.NewDatabase();
            // The builder is created outside the try so that the catch can log whatever SQL has
            // been built up to the failure.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS");
                sb.AppendLine("WHERE TABLE_NAME=@TableName AND COLUMN_NAME=@ColumnName");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                    db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, columnName);
                    return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Generic(ExistColumn)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 系统选项 (Options 表); 没有时为 ""
        /// </summary>
        public static string GetOptions(string name)
        {
            return new KS2_Commons().GetOptionsData(name);
        }

        /// <summary>
        /// 按ID查询表中的字段
        /// </summary>
        public static DataTable SelectTableDataByID(string tableName, string fields, string idField, string id)
        {
            // Only the first table of the result is returned. The arguments are passed in a
            // different order: idField and id come before fields.
            return KS2_Commons.GetCustomTableColumns(tableName, idField, id, fields).Result.Tables[0];
        }

        /// <summary>
        /// 把尺码列 S1..Sn 转成行: toTable(Goods_No, ColorID, Long, Size, Quantity), Size 为尺码组中的尺码名
        /// </summary>
        public static void GetColDataFromSize(Database db, DbConnection conn, string fromTable, string toTable)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // GetSizeCount opens its own Database through DatabaseService instead of using db
                // and conn, so the count comes from the database that DatabaseService points at.
                int sizeCount = Tool.GetSizeCount();
                for (int i = 1; i <= sizeCount; i++)
                {
                    if (i > 1)
                    {
                        sb.AppendLine("UNION ALL");
                    }
                    // Only the first SELECT carries INTO, so the UNION ALL result creates toTable
                    // once. For example, sizeCount 3 gives three SELECTs joined by two UNION ALL
                    // lines, which yields one row per source row for each of sizes 1 to 3. With
                    // sizeCount 0 the command text is empty.
                    sb.AppendLine("SELECT A.Goods_No,A.ColorID,A.Long,S.Size,A.S" + i + " AS Quantity" + (i == 1 ? " INTO [" + toTable + "]" : ""));
                    sb.AppendLine("FROM [" + fromTable + "] A INNER JOIN Goods G ON A.Goods_No=G.Goods_No");
                    // The inner join on SizeNo=i takes the i-th size name from the size group of
                    // each goods item. Rows whose group has no i-th size drop out of that part.
                    sb.AppendLine("INNER JOIN SizeGroupDetail S ON S.SizeGroup=G.SizeGroup AND S.SizeNo=" + i);
                }
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // The command runs on the caller's conn, which must already be open, so
                    // toTable is created through that connection.
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Generic(GetColDataFromSize)", ex, sb.ToString());
                throw;
            }
        }
    }
}
