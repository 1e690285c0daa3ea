/*
 * Builds and runs one SELECT ... INTO that sums the Stock table's size columns S1..Sn per
 * Goods_No, ColorID and Long into a new ## temp table, then returns the table's name. Goods are
 * limited to those in a caller-named table. Customers are limited either to one StockID or to a
 * caller-named customer table. The caller's connection must stay open for the result table to be
 * usable.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 库存
    /// </summary>
    public class Stock
    {
        /// <summary>
        /// 客户可用库存 (有客户表时为表中全部客户), 限于货品表中的货品, 及给出的仓库、颜色、尺码; 写入新临时表 (S1..Sn), 返回表名
        /// </summary>
        public static string GetCustomerUsableStock(Database db, DbConnection conn, string customer_id, string customerTableName,
            string warehouseNo, string goodsTableName, string colorID, string size)
        {
            string tmpTable = DatabaseService.NewTempTableName();
            StringBuilder sb = new StringBuilder();
            try
            {
                // Tool.GetSizeCount gives n, the number of S columns summed; with 3, the select
                // lists S1, S2 and S3.
                int sizeCount = Tool.GetSizeCount();
                sb.AppendLine("SELECT A.Goods_No,A.ColorID,A.Long");
                for (int i = 1; i <= sizeCount; i++)
                {
                    if (string.IsNullOrEmpty(size))
                    {
                        sb.AppendLine(",SUM(A.S" + i + ") AS S" + i);
                    }
                    else
                    {
                        // With a size given, column i is kept only for goods whose size group puts
                        // that size at position i. For example, if a goods' group has size M at
                        // position 2, size "M" keeps its S2 and gives 0 for every other column.
                        sb.AppendLine(",SUM(CASE WHEN EXISTS(SELECT 1 FROM Goods G INNER JOIN SizeGroupDetail S ON S.SizeGroup=G.SizeGroup"
                            + " WHERE G.Goods_No=A.Goods_No AND S.SizeNo=" + i + " AND S.Size=@Size) THEN A.S" + i + " ELSE 0 END) AS S" + i);
                    }
                }
                sb.AppendLine("INTO [" + tmpTable + "]");
                sb.AppendLine("FROM Stock A");
                sb.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + goodsTableName + "] G WHERE G.Goods_No=A.Goods_No)");
                if (string.IsNullOrEmpty(customerTableName))
                {
                    sb.AppendLine("AND A.StockID=@Customer_ID");
                }
                else
                {
                    sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + customerTableName + "] C WHERE C.Customer_ID=A.StockID)");
                }
                // The warehouse test also uses StockID. Without a customer table, a row passes
                // only if the customer ID and the warehouse number are the same value.
                if (!string.IsNullOrEmpty(warehouseNo))
                {
                    sb.AppendLine("AND A.StockID=@Warehouse_No");
                }
                if (!string.IsNullOrEmpty(colorID))
                {
                    sb.AppendLine("AND A.ColorID=@ColorID");
                }
                sb.AppendLine("GROUP BY A.Goods_No,A.ColorID,A.Long");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // All four parameters are always added; those whose clause was not appended
                    // are simply not referenced by the SQL.
                    db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouseNo);
                    db.AddInParameter(cmd, "ColorID", DbType.AnsiString, colorID);
                    db.AddInParameter(cmd, "Size", DbType.AnsiString, size);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
                return tmpTable;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Stock(GetCustomerUsableStock)", ex, sb.ToString());
                throw;
            }
        }
    }
}
