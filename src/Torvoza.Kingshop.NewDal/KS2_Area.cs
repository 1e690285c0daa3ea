/*
 * Reads a table of areas arranged as a tree, where each row's ParentID points to its parent and
 * Type gives its level. It answers three lookups: all areas at one level, the children of a named
 * area, and the name of a named area's parent. Each method gets a fresh Database from
 * DatabaseService, builds its SQL in a StringBuilder and binds one parameter. On any exception it
 * logs a method tag, the exception and the SQL text, then rethrows. No state is kept between
 * calls.
 */
using System;
using System.Text;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Torvoza.Common.Dal;
using Torvoza.Core;
namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 按Type类型查询
    /// </summary>
    public class KS2_Area
    {
        /// <summary>
        /// Returns every area whose Type equals the given level, ordered by ID.
        /// </summary>
        public DataSet SelectByType(int type)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd = null;
            StringBuilder str = new StringBuilder();
            try
            {
                str.Length = 0;
                str.AppendLine("SELECT A.*");
                str.AppendLine(" FROM KS2_Area A");
                str.AppendLine(" WHERE Type = @Type");
                str.AppendLine(" ORDER BY A.ID");
                // The using block disposes the command after the DataSet has been filled, so the
                // returned DataSet does not depend on it.
                using (dbCmd = db.GetSqlStringCommand(str.ToString()))
                {
                    db.AddInParameter(dbCmd, "Type", System.Data.DbType.Int16, type); DataSet ds = DatabaseService.ExecuteDataSetWithKey(dbCmd);
                    // Renaming the first table lets callers find it by the name KS2_Area.
                    ds.Tables[0].TableName = "KS2_Area";
                    return ds;
                }
            }
            catch (Exception ex)
            {
                // Only the SQL text is logged, not the parameter value.
                Log.Instance.SaveLog("KS2_Area(SelectByType)", ex, str.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns the children of the named area. If a level-1 row named X has ID 5, the result is
        /// every level-2 row with ParentID 5. If several areas share the name, the children of all
        /// of them are returned; if none match, the table is empty.
        /// </summary>
        public DataSet SelectByName(string name)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd = null;
            StringBuilder str = new StringBuilder();
            try
            {
                str.Length = 0;
                str.AppendLine("SELECT A.*");
                str.AppendLine(" FROM KS2_Area A");
                str.AppendLine(" WHERE EXISTS (SELECT 1");
                str.AppendLine("               FROM KS2_Area");
                str.AppendLine("               WHERE Name = @Name");
                str.AppendLine("                   AND ID = A.ParentID");
                // Requiring the parent's Type to be one less than the child's keeps the match to
                // the direct parent level.
                str.AppendLine("                   AND Type = A.Type - 1");
                str.AppendLine("              )");
                str.AppendLine(" ORDER BY A.ID");
                using (dbCmd = db.GetSqlStringCommand(str.ToString()))
                {
                    db.AddInParameter(dbCmd, "Name", System.Data.DbType.AnsiString, name); DataSet ds = DatabaseService.ExecuteDataSetWithKey(dbCmd);
                    ds.Tables[0].TableName = "KS2_Area";
                    return ds;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Area(SelectByName)", ex, str.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns the trimmed name of the named area's parent. ExecuteScalar reads only the first
        /// column of the first row, so when the name matches areas under several parents, only the
        /// parent with the lowest ID is returned.
        /// </summary>
        public string GetUpperLevelByName(string name)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd = null;
            StringBuilder str = new StringBuilder();
            try
            {
                str.Length = 0;
                str.AppendLine("SELECT A.name FROM KS2_Area A");
                str.AppendLine(" WHERE EXISTS (SELECT 1 FROM KS2_Area");
                str.AppendLine("               WHERE Name = @Name");
                str.AppendLine("                   AND ParentID = A.ID ");
                // This is the same parent test as in SelectByName, seen from the parent's side.
                str.AppendLine("                   AND Type = A.Type + 1");
                str.AppendLine("              )");
                str.AppendLine(" ORDER BY A.ID");
                using (dbCmd = db.GetSqlStringCommand(str.ToString()))
                {
                    db.AddInParameter(dbCmd, "Name", System.Data.DbType.AnsiString, name);
                    return ConvertService.ConvertToString(db.ExecuteScalar(dbCmd)).Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Area(GetUpperLevelByName)", ex, str.ToString());
                throw ex;
            }
        }
    }
}
