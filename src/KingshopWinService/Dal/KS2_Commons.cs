/*
 * Builds and runs SQL Server command text through the Enterprise Library Database object for the
 * shop service. It covers generic exists, update and select helpers keyed by comma-separated
 * column lists, an Options name/value store, user rights and stock lookups, keyword and status
 * mapping, and a customer credit check. Methods that take no connection open their own and close
 * it on exit; methods that take a DbConnection use it as given and return the name of a table they
 * created and filled, which the caller reads on that same connection. CheckCredit resolves the
 * account customer, collects that account's customers into a table, then passes one StringBuilder
 * and connection through private helpers that each clear the builder, sum one kind of amount and
 * return it. Most failures are logged with the SQL text last held in the builder and rethrown; two
 * lookups instead wrap the error in SqlMsgException unless the log identity is the admin one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using System.Data.SqlClient;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Holds no fields, so nothing is kept between calls; methods share only what they are passed,
    /// such as a Database, an open connection or a StringBuilder.
    /// </summary>
    public class KS2_Commons
    {
        public bool ExistTableColumnValue(string tableName, string columsNames, string columsValues)
        {

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {

                    conn.Open();

                    string[] columsNameArray = columsNames.Split(',');
                    string[] columsValueArray = columsValues.Split(',');

                    sb.Length = 0;
                    sb.AppendLine("SELECT 1 ");
                    sb.AppendLine("FROM [" + tableName + "]");
                    // The constant-true 2=2 lets every condition below start with AND, whatever
                    // the number of conditions.
                    sb.AppendLine("WHERE 2=2 ");
                    for (int i = 0; i < columsNameArray.Length; i++)
                    {
                        sb.AppendLine(" AND [" + columsNameArray[i].Trim() + "]=@Value" + i);
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        // Parameter names Value0..ValueN mirror the placeholders written above, so
                        // both loops must walk the same index range; extra entries in the value
                        // list are ignored.
                        for (int i = 0; i < columsNameArray.Length; i++)
                        {
                            db.AddInParameter(cmd, "Value" + i, DbType.AnsiString, columsValueArray[i].Trim());
                        }
                        cmd.Connection = conn;
                        object result = db.ExecuteScalar(cmd);
                        // The query selects the literal 1, so a hit unboxes cleanly as int;
                        // ExecuteScalar returns null when no row matches, which yields false.
                        if (result != null && (int)result > 0)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The builder holds the query text once it has been built, so the log records the
                // exact SQL that failed before the exception goes back to the caller.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_Commons(ExistTableColumnValue)", ex, sb.ToString());
                throw ex;
            }
        }

        public void SavaOptions(string Name,string Data)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {

                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("DELETE Options");
                    sb.AppendLine("WHERE Name=@Name");
                    sb.AppendLine("INSERT INTO Options(Name,Data) ");
                    sb.AppendLine("SELECT @Name,@Data");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "Name", DbType.AnsiString, Name);
                        db.AddInParameter(cmd, "Data", DbType.AnsiString, Data);
                        cmd.Connection = conn;
                        db.ExecuteNonQuery(cmd);
                    }
                }

            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_Commons(SavaOptions)", ex, sb.ToString());
                throw ex;
            }


        }

        public bool UpdateTableColumnValue(string tableName, string columsNamesWhere, string columsValuesWhere,string columsNames, string columsValues)
        {

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {

                    conn.Open();

                    string[] columsNamesWhereArray = columsNamesWhere.Split(',');
                    string[] columsValuesWhereArray = columsValuesWhere.Split(',');

                    string[] columsNameArray = columsNames.Split(',');
                    string[] columsValueArray = columsValues.Split(',');

                    sb.Length = 0;
                    sb.AppendLine("UPDATE  " + tableName+" SET ");
                    for (int i = 0; i < columsNameArray.Length; i++)
                    {
                        // A comma goes before each assignment except the first, so the SET list
                        // has no leading or trailing separator.
                        if (i != 0)
                        {
                            sb.Append(",");
                        }

                        sb.AppendLine("[" + columsNameArray[i].Trim() + "]=@SetValue" + i);
                    }
                    sb.AppendLine("WHERE 2=2 ");
                    for (int i = 0; i < columsNamesWhereArray.Length; i++)
                    {
                        sb.AppendLine(" AND [" + columsNamesWhereArray[i].Trim() + "]=@WhereValue" + i);
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        for (int i = 0; i < columsNameArray.Length; i++)
                        {
                            db.AddInParameter(cmd, "SetValue" + i, DbType.AnsiString, columsValueArray[i].Trim());
                        }
                        for (int i = 0; i < columsNamesWhereArray.Length; i++)
                        {
                            db.AddInParameter(cmd, "WhereValue" + i, DbType.AnsiString, columsValuesWhereArray[i].Trim());
                        }
                        cmd.Connection = conn;
                        // Zero affected rows is a normal outcome reported as false, not an error.
                        int rows = db.ExecuteNonQuery(cmd);
                        if (rows > 0)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_Commons(UpdateTableColumnValue)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Fills a new table with the customers and warehouses userNo may see and returns its name.
        /// It runs on the caller's connection, which must already be open, and never opens or
        /// closes it, so the table can be read afterwards through that same connection. Each half
        /// checks the user's rights table for a row whose id is the literal '全部'. If one exists,
        /// every row of the master table goes in; otherwise only the rows joined through the rights
        /// table for that user are copied.
        /// </summary>
        public static string GetRightCustomerAndWarehouse(string userNo, DbConnection conn)
        {

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
     
                    string tmpTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // SELECT TOP 0 ... INTO creates the table with fixed column types and no rows:
                    // StockID and StockName up to 500 characters, StockType up to 4; every insert
                    // below must fit these types.
                    sb.AppendLine("SELECT Top 0 CAST('' AS VARCHAR(500)) StockID,CAST('' AS VARCHAR(500)) StockName, CAST('' AS VARCHAR(4)) StockType");
                    sb.AppendLine("INTO " + tmpTable);
                    sb.AppendLine("");
                    //店铺
                    sb.AppendLine("DECLARE @CNTCust INT");
                    sb.AppendLine("SET @CNTCust = 0");
                    // COUNT(*) lands in @CNTCust, and any value above zero takes the all-customers
                    // branch, so a single wildcard row overrides the user's individual rows.
                    sb.AppendLine("SELECT @CNTCust = COUNT(*) FROM RIGHTCUST WHERE USERNO=@UserNo AND CUSTOMER_ID='全部' ");
                    sb.AppendLine("IF @CNTCust > 0");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("	INSERT INTO [" + tmpTable + "] ");
                    sb.AppendLine("	SELECT Customer_ID,Customer_Na,'店铺' FROM CUSTOMER");
                    sb.AppendLine("END");
                    sb.AppendLine("ELSE");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("	INSERT INTO [" + tmpTable + "] ");
                    // Without the wildcard, only customers listed for this user in RIGHTCUST are
                    // copied; a user with no rows there gets no customer rows at all.
                    sb.AppendLine("	SELECT A.Customer_ID,Customer_Na,'店铺' FROM CUSTOMER A INNER JOIN RIGHTCUST B ON A.CUSTOMER_ID=B.CUSTOMER_ID");
                    sb.AppendLine("	WHERE B.USERNO=@UserNo ");
                    sb.AppendLine("END");
                    sb.AppendLine("");
                    //仓库
                    sb.AppendLine("DECLARE @CNTWare INT");
                    sb.AppendLine("SET @CNTWare = 0");
                    // The warehouse half repeats the same wildcard test against RightWare, so
                    // customer and warehouse rights are decided independently of each other.
                    sb.AppendLine("SELECT @CNTWare = COUNT(*) FROM RightWare WHERE USERNO=@UserNo AND Warehouse_No='全部' ");
                    sb.AppendLine("IF @CNTWare > 0");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("	INSERT INTO [" + tmpTable + "] ");
                    sb.AppendLine("	SELECT Warehouse_No,Warehouse_Na,'仓库' FROM Warehouse");
                    sb.AppendLine("END");
                    sb.AppendLine("ELSE");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("	INSERT INTO [" + tmpTable + "] ");
                    sb.AppendLine("	SELECT A.Warehouse_No,Warehouse_Na,'仓库' FROM Warehouse A INNER JOIN RightWare B ON A.Warehouse_No = B.Warehouse_No");
                    sb.AppendLine("	WHERE B.USERNO=@UserNo ");
                    sb.AppendLine("END");
                    // Both halves go to the server as one batch that shares the single @UserNo
                    // parameter; cmd.ExecuteNonQuery runs directly on the caller's connection.
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    return tmpTable;

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetRightCustomerAndWarehouse)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据登录用户得到权限店铺
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static string GetRightCustomer(string userNo, DbConnection conn)
        {

            // Applies the same wildcard-or-join rule as GetRightCustomerAndWarehouse, for
            // customers only. It uses the same three-column table layout but takes StockName from
            // Abbrev instead of Customer_Na, and adds no warehouse rows. The caller's connection
            // must be open and is left open.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                string tmpTable = DatabaseService.NewTempTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT Top 0 CAST('' AS VARCHAR(500)) StockID,CAST('' AS VARCHAR(500)) StockName, CAST('' AS VARCHAR(4)) StockType");
                sb.AppendLine("INTO " + tmpTable);
                sb.AppendLine("");
                //店铺
                sb.AppendLine("DECLARE @CNTCust INT");
                sb.AppendLine("SET @CNTCust = 0");
                sb.AppendLine("SELECT @CNTCust = COUNT(*) FROM RIGHTCUST WHERE USERNO=@UserNo AND CUSTOMER_ID='全部' ");
                sb.AppendLine("IF @CNTCust > 0");
                sb.AppendLine("BEGIN");
                sb.AppendLine("	INSERT INTO [" + tmpTable + "] ");
                sb.AppendLine("	SELECT Customer_ID,Abbrev,'店铺' FROM CUSTOMER");
                sb.AppendLine("END");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendLine("	INSERT INTO [" + tmpTable + "] ");
                sb.AppendLine("	SELECT A.Customer_ID,Abbrev,'店铺' FROM CUSTOMER A INNER JOIN RIGHTCUST B ON A.CUSTOMER_ID=B.CUSTOMER_ID");
                sb.AppendLine("	WHERE B.USERNO=@UserNo ");
                sb.AppendLine("END");
                sb.AppendLine("");
                
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                return tmpTable;

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetRightCustomerAndWarehouse)", ex, sb.ToString());
                throw ex;
            }
        }
        //仓库
        public string GetRightWarehouse(string UserNo,DbConnection conn)
        {
            // Builds a one-column table of the warehouses UserNo may see, judged by RightWareEdit
            // rather than the RightWare table used by GetRightCustomerAndWarehouse. It is an
            // instance method while the customer variants are static, but it keeps no state
            // either. The table name is returned for reading on the caller's open connection.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                string tmpTable = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // Copying the column from RightWareEdit with TOP 0 gives the new table the same
                // Warehouse_No type, so values taken from Warehouse fit it.
                sb.AppendFormat("SELECT TOP 0 Warehouse_No INTO {0} FROM RightWareEdit \n", tmpTable);
                sb.AppendLine("DECLARE @CNT INT");
                sb.AppendLine("SET @CNT=0");
                // A wildcard row for the user in RightWareEdit switches to copying every
                // warehouse; otherwise only warehouses joined through the user's RightWareEdit
                // rows are inserted.
                sb.Append("SELECT @CNT=COUNT(*) FROM RightWareEdit WHERE USERNO=@UserNo AND Warehouse_No='全部'\n");
                sb.AppendLine("IF @CNT>0");
                sb.AppendLine("BEGIN");
                sb.AppendFormat("INSERT INTO {0}\n", tmpTable);
                sb.AppendLine("SELECT Warehouse_No FROM Warehouse");
                sb.AppendLine("END");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendFormat("INSERT INTO {0} \n", tmpTable);
                sb.AppendLine("SELECT a.Warehouse_No FROM Warehouse A INNER JOIN RightWareEdit B ON A.Warehouse_No=B.Warehouse_No");
                sb.Append("WHERE B.USERNO=@UserNo\n");
                sb.AppendLine("END");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, UserNo);
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                return tmpTable;

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetRightWarehouse)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Reads the Data saved under Name by SavaOptions. ExecuteScalar gives null when no row
        /// exists and DBNull when Data is NULL; both become an empty string, so callers cannot tell
        /// a missing option from an empty one.
        /// </summary>
        public string GetOptionsData(string Name)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {

                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("SELECT [Data] FROM Options");
                    sb.AppendLine("WHERE Name=@Name");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "Name", DbType.AnsiString, Name);
                        cmd.Connection = conn;
                        object obj = db.ExecuteScalar(cmd);
                        if (obj == null || obj == DBNull.Value)
                        {
                            return "";
                        }
                        else
                        {
                            return obj.ToString();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_Commons(GetOptionsData)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取可用库存
        /// </summary>
        /// <param name="db">Dal 空时默认自动生成</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="warehouse_no">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <returns></returns>
        public static string GetUsableStockByGoodsNo(Database db, DbConnection conn, string warehouse_no, string goodsNo)
        {
            // Delegates to stored procedure p_GetUsableStock, passing a freshly named table in
            // @DataTable together with the warehouse, the goods number and SpID 0. It returns that
            // name so the caller can read what the procedure wrote. A null db is replaced by a new
            // Database, and the command runs through cmd.ExecuteNonQuery on whatever connection
            // was assigned here. There is no catch, so database errors reach the caller without
            // being logged here.
            StringBuilder sb = new StringBuilder();
            string tabName = DatabaseService.NewTempTableName();
            if (db == null) db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetStoredProcCommand("p_GetUsableStock");
            if (conn != null) cmd.Connection = conn;
            db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, warehouse_no);
            db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goodsNo);
            db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tabName);
            db.AddInParameter(cmd, "SpID", DbType.Int32, 0);
            cmd.ExecuteNonQuery();
            return tabName;
        }

        /// <summary>
        /// 根据平台映射ID获取映射Name
        /// </summary>
        /// <param name="mappingID"></param>
        /// <param name="platformID"></param>
        public static string ConvertResultID(int platformID, string mappingID)
        {
            // Maps a platform's refund status code to the system status. The row in
            // KS2_OrderGoodsRefundStatusAdd with this PlatformID and MappingID names a StatusID,
            // and the MappingID of the KS2_OrderGoodsRefundStatus row with that id is returned. No
            // connection is set on the command; the Database object's ExecuteScalar supplies one.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.MappingID ");
                sb.AppendLine("FROM KS2_OrderGoodsRefundStatus A");
                sb.AppendLine("INNER JOIN KS2_OrderGoodsRefundStatusAdd B ON A.MappingID=B.StatusID ");
                sb.AppendLine(" WHERE B.PlatformID = @PlatformID AND B.MappingID=@MappingID");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);
                    db.AddInParameter(cmd, "MappingID", DbType.AnsiString, mappingID);
                    string result = ConvertService.ConvertToString(db.ExecuteScalar(cmd));
                    // Whatever ConvertToString yields for a missing row, a null or whitespace
                    // result becomes null, so callers only need one null check.
                    if (string.IsNullOrWhiteSpace(result)) return null;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetResultID)", ex, sb.ToString());
                throw ex;
            }
        }

        public static string GetKSCustomerOptions(string RetailOrderID, string Key)
        {
            // Returns the KS2_Options Data stored under Key for the KSCustomer that owns the given
            // retail order. The EXISTS test ties option rows to the order through
            // KS2_RetailOrder.KSCustomer_ID, read WITH(NOLOCK). If several rows match,
            // ExecuteScalar takes the first column of the first row.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.Data ");
                sb.AppendLine("FROM KS2_Options A");
                sb.AppendLine(" Where 1=1");
                sb.AppendLine(" and a.[Key]=@Key");
                sb.AppendLine(" And Exists(Select 1 From KS2_RetailOrder CA WITH(NOLOCK) where CA.RetailOrderID=@RetailOrderID And CA.KSCustomer_ID=A.KSCustomer_ID)");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                    db.AddInParameter(cmd, "Key", DbType.AnsiString, Key);
                    return ConvertService.ConvertToString(db.ExecuteScalar(cmd));
                }
            }
            catch (Exception ex)
            {
                // Under the admin log identity the error is logged and the original exception is
                // rethrown by the final throw. Under any other identity it is wrapped in
                // SqlMsgException carrying the SQL text instead, so the final throw is reached
                // only in the admin case.
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.AdminIdentity)
                {
                    Log.Instance.SaveLog("KS2_Commons(GetKSCustomerOptions)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }

        }

        /// <summary>
        /// 获取自定义表格列数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="whereColumsNames">查询条件字段</param>
        /// <param name="whereColumsValues">查询条件值</param>
        /// <param name="selectColumnsNames">查询字段</param>
        /// <returns>The custom table columns.</returns>
        public static ResultDataSet GetCustomTableColumns(string tableName, string whereColumsNames, string whereColumsValues, string selectColumnsNames)
        {
            // Runs SELECT selectColumnsNames FROM [tableName] with optional equality filters and
            // returns the rows inside a ResultDataSet. selectColumnsNames is copied into the SQL
            // verbatim, so it can be a list such as "Goods_No,Goods_Na". The filter is added only
            // when both the name list and the value list are non-empty; otherwise every row of the
            // table is returned.
            Database db = DatabaseService.NewDatabase();
            var sb = new StringBuilder();
            var result = new ResultDataSet();

            try
            {
                using (var conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine(string.Format("SELECT {0} ", selectColumnsNames));
                    sb.AppendLine("FROM [" + tableName + "]");
                    sb.AppendLine("WHERE 2=2 ");

                    string[] columsValueArray = null;
                    if (!string.IsNullOrEmpty(whereColumsNames) && !string.IsNullOrEmpty(whereColumsValues)) {
                        string[] columsNameArray = whereColumsNames.Split(',');
                        columsValueArray = whereColumsValues.Split(',');

                        for (int i = 0; i < columsNameArray.Length; i++)
                        {
                            sb.AppendLine(" AND [" + columsNameArray[i].Trim() + "]=@Value" + i);
                        }
                        // Cutting the value array to the number of names keeps parameters aligned
                        // with the conditions: names "A,B" with values "1,2,3" bind @Value0='1'
                        // and @Value1='2' and drop '3'.
                        Array.Resize(ref columsValueArray, columsNameArray.Length);
                    }

                    using (var cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        // columsValueArray stays null when no filter was written, so no parameters
                        // are added in that case.
                        if (columsValueArray != null)
                        {
                            for (int i = 0; i < columsValueArray.Length; i++)
                            {
                                db.AddInParameter(cmd, "Value" + i, DbType.AnsiString, columsValueArray[i].Trim());
                            }
                        }
                        cmd.Connection = conn;
                        result.Result = db.ExecuteDataSet(cmd);
                    }
                }

                return result;

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetCustomTableColumns)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 检查客户账户信息是否可用
        /// </summary>
        /// <param name="paramStrCustomerID">客户ID</param>
        /// <param name="paramOrderAmount">预计订单应支付金额</param>
        /// <param name="resultMessage">检查结果</param>
        /// <returns>是否可用</returns>
        public static bool CheckCredit(string paramStrCustomerID, decimal paramOrderAmount, out string resultMessage)
        {
            // Decides whether a customer can take an order of paramOrderAmount without exceeding
            // credit. Everything runs on one connection opened here, and one StringBuilder is
            // cleared and refilled by each helper, so a failure log shows only the last statement
            // built. The KS2_SystemVersion option picks the formula: "1" or empty uses the _MR
            // helpers and the Customer credit limit, and any other value uses the _820 helpers and
            // p_GetCreditAudit. Both formulas end by checking that the projected outstanding
            // amount is at most the limit.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sqlSb = new StringBuilder();
            bool result = true;
            resultMessage = string.Empty;
            string strKS2_SystemVersion = Fgs.DAL.Generic.GetOptions("KS2_SystemVersion");

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    #region 获得客户账套客户ID
                    // The account customer falls back to paramStrCustomerID when the customer has
                    // no account or the account id has no Customer row. The table built next lists
                    // every customer whose AccountCustomer_ID is that id, plus the account itself,
                    // and scopes the payment, subscription and pre-receive sums below.
                    string accountCustomerID = GetAccountCustomer(db, conn, sqlSb, paramStrCustomerID);
                    string accountCustomerTableName = GetCustomerTableByAccount(db, conn, accountCustomerID);
                    //记录订单总额折扣比
                    decimal OutAmountJZB = ConvertService.ConvertToDecimal(Fgs.DAL.OptionsSetNet.GetOptionDataByName("OutAmountJZB")) / 100;

                    #endregion
                    // Today's date is the end of every range below; the time of day is dropped.
                    DateTime cusEndDate = DateTime.Now.Date;
                    if (strKS2_SystemVersion.Trim() == "1" || string.IsNullOrEmpty(strKS2_SystemVersion))
                    {

                        // When the customer is not its own account but carries AccountCustomerFlag
                        // 1, the snapshot balance, pending shipments, happen amount and credit
                        // limit below are taken for the customer itself rather than for its
                        // account.
                        if (!paramStrCustomerID.Equals(accountCustomerID, StringComparison.CurrentCultureIgnoreCase))
                        {
                            DataTable dt = Fgs.DAL.Generic.SelectTableDataByID("Customer", "Mathod,CAST(ISNULL(AccountCustomerFlag,0) AS VARCHAR(20)) AS AccountCustomerFlag", "Customer_ID", paramStrCustomerID);
                            // Only exactly one matching row is trusted; zero or several rows leave
                            // the account id unchanged.
                            if (dt.Rows.Count == 1)
                            {
                                if (dt.Rows[0]["AccountCustomerFlag"].ToString() == "1")                                    
                                    accountCustomerID = paramStrCustomerID;
                            }
                        }

                        decimal lastBalance = 0;
                        DateTime lastDate = new DateTime(1900, 1, 1);

                        sqlSb.Clear();
                        // Takes the newest HReceivable snapshot saved before today. With none,
                        // lastBalance stays 0 and lastDate keeps its early default, so the later
                        // date ranges cover all history.
                        sqlSb.AppendLine(" SELECT TOP 1 SaveDate,Amount");
                        sqlSb.AppendLine(" FROM HReceivable");
                        sqlSb.AppendLine(" WHERE Customer_ID=@AccountCustomer");
                        sqlSb.AppendLine(" AND SaveDate<@EndDate");
                        sqlSb.AppendLine(" ORDER BY SaveDate DESC");

                        using (DbCommand cmd = db.GetSqlStringCommand(sqlSb.ToString()))
                        {
                            cmd.Connection = conn;

                            db.AddInParameter(cmd, "AccountCustomer", DbType.AnsiString, accountCustomerID);
                            db.AddInParameter(cmd, "EndDate", DbType.Date, cusEndDate);
                            DataTable lastBalanceTable = db.ExecuteDataSet(cmd).Tables[0];

                            if (lastBalanceTable.Rows.Count > 0)
                            {
                                lastBalance = ConvertService.ConvertToDecimal(lastBalanceTable.Rows[0]["Amount"]);
                                lastDate = ConvertService.ConvertToDateTime(lastBalanceTable.Rows[0]["SaveDate"]);
                            }
                        }

                        //可出货额度(已批待发)
                        decimal readySortingAmount = 0m;
                        //可出货额度(已批待发)-当日
                        decimal currentReadySortingAmount = 0m;
                        //全部待发-当日 
                        decimal sortingAmount = 0m;

                        // Both calls cover all pending documents of the account's customers.
                        // readySortingAmount takes the total over every status, and the second
                        // call, limited to futures rows, gives currentReadySortingAmount, the base
                        // for the subscription deduction below.
                        CreditInfo readyCredit = GetReadySortingAmountEx_MR(db, conn, sqlSb, paramStrCustomerID, new DateTime(1900, 1, 1), cusEndDate, false, accountCustomerID);
                        readySortingAmount = readyCredit.CurrentReadySortingAmount;
                        sortingAmount = readyCredit.ReadySortingAmount;

                        CreditInfo currentReadyCredit = GetReadySortingAmountEx_MR(db, conn, sqlSb, paramStrCustomerID, new DateTime(1900, 1, 1), cusEndDate, true, accountCustomerID);
                        currentReadySortingAmount = currentReadyCredit.CurrentReadySortingAmount;

                        //当日之前客户收款
                        decimal paymentAmount = 0m;
                        //当日客户收款
                        decimal currentPaymentAmount = 0m;
                        //营销发生额
                        decimal happenAmount = 0m;

                        // Payments received after lastDate up to today are split into posted
                        // (paymentAmount) and unposted (currentPaymentAmount) by
                        // GetPaymentAmount's flag; both are subtracted from the exposure.
                        paymentAmount = GetPaymentAmount(db, conn, sqlSb, lastDate, cusEndDate, false, accountCustomerTableName);
                        currentPaymentAmount = GetPaymentAmount(db, conn, sqlSb, lastDate, cusEndDate, true, accountCustomerTableName);
                        // Account activity since the snapshot starts the day after lastDate, so
                        // the snapshot day is not counted twice.
                        happenAmount = GetHappenAmount_MR(db, conn, sqlSb, accountCustomerID, lastDate, cusEndDate, false);

                        //未导入客户信用金额
                        decimal CreditAmount = 0m;
                        //未导入信用已超额度
                        decimal CreditShortAmount = 0m;
                        //可用合计授信额度
                        decimal creditTotal = 0m;
                        //信用余额
                        decimal balance = 0;

                        //授信额度
                        CreditAmount = GetCreditAmountByCustomer_MR(db, conn, accountCustomerID);
                        // The limit is the Customer.Credit value plus the CreditShortExec total
                        // for the account.
                        CreditShortAmount = GetCreditShortAmountByCustomer(db, conn, accountCustomerID);
                        creditTotal = CreditAmount + CreditShortAmount;

                        balance = creditTotal - (lastBalance + happenAmount + paymentAmount);
                        decimal subScriptionAmount = GetSubScriptionAmount(db, conn, sqlSb, accountCustomerTableName, lastDate, cusEndDate);
                        decimal subScriptionCFAmount = GetSubScriptionCFAmount(db, conn, sqlSb, accountCustomerTableName, lastDate, cusEndDate);
                        // Posted subscription money up to today, minus the posted SubScriptionCf
                        // amounts, gives what is still usable.
                        decimal usableSubScriptionAmount = subScriptionAmount - subScriptionCFAmount;

                        decimal currentCreditBalance = 0m;
                        decimal currentCreditBalance2 = 0m;
                        decimal currentBalance = lastBalance;
                        decimal currentAmount = lastBalance + happenAmount + paramOrderAmount + readySortingAmount - (paymentAmount + currentPaymentAmount);

                        currentCreditBalance = creditTotal - (currentAmount - paramOrderAmount);
                        currentCreditBalance2 = creditTotal - (lastBalance + happenAmount + paramOrderAmount + readySortingAmount - (paymentAmount + currentPaymentAmount));

                        decimal exceededSubScriptionAmount = 0m;

                        // The subscription can cover at most its usable amount. When the futures
                        // amount scaled by OutAmountJZB exceeds it (both rounded to cents), only
                        // the usable subscription is deducted; otherwise the scaled futures amount
                        // is. Example: lastBalance 1000, happenAmount 200, readySortingAmount 500,
                        // payments 300 and 100, order 400, and futures 800 at 0.30 give 240
                        // against a usable 150. So 150 is deducted: 1000+200+500-400-150+400 =
                        // 1550, which passes against a limit of 2000.
                        if (Math.Round(currentReadySortingAmount * OutAmountJZB, 2, MidpointRounding.AwayFromZero) > Math.Round(usableSubScriptionAmount, 2, MidpointRounding.AwayFromZero))
                        {
                            exceededSubScriptionAmount = usableSubScriptionAmount;

                            result = (Math.Round(currentBalance + happenAmount + readySortingAmount - (paymentAmount + currentPaymentAmount) - usableSubScriptionAmount + paramOrderAmount, 2, MidpointRounding.AwayFromZero)) <= creditTotal;
                        }
                        else
                        {
                            result = Math.Round(currentBalance + happenAmount + readySortingAmount - (paymentAmount + currentPaymentAmount) - currentReadySortingAmount * OutAmountJZB + paramOrderAmount, 2, MidpointRounding.AwayFromZero) <= creditTotal;
                        }
                    }
                    else
                    {
                       
                        //客户信用余额
                        decimal lastBalance = 0;
                        //与客户信用余额对应的借支日期
                        DateTime lastDate = new DateTime(1900, 1, 1);

                        if (string.IsNullOrWhiteSpace(accountCustomerID))
                        {
                            accountCustomerID = paramStrCustomerID;
                        }

                        //客户信用余额
                        sqlSb.Clear();
                        // In this branch the newest snapshot is taken regardless of date, so one
                        // saved today also counts.
                        sqlSb.AppendLine(" SELECT TOP 1 SaveDate,Amount");
                        sqlSb.AppendLine(" FROM HReceivable");
                        sqlSb.AppendLine(" WHERE Customer_ID=@AccountCustomer");
                        sqlSb.AppendLine(" ORDER BY SaveDate DESC");

                        using (DbCommand cmd = db.GetSqlStringCommand(sqlSb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "AccountCustomer", DbType.AnsiString, accountCustomerID);

                            DataTable lastBalanceTable = db.ExecuteDataSet(cmd).Tables[0];

                            if (lastBalanceTable.Rows.Count > 0)
                            {
                                //客户信用余额
                                lastBalance = ConvertService.ConvertToDecimal(lastBalanceTable.Rows[0]["Amount"]);
                                //与客户信用余额对应的借支日期
                                lastDate = ConvertService.ConvertToDateTime(lastBalanceTable.Rows[0]["SaveDate"]);
                            }
                        }
                        //客户账户发生额
                        decimal happenAmount = GetCustomerHappenAmount_820(db, conn, sqlSb, accountCustomerID, lastDate);
                        //已完成的款额
                        decimal paymentAmount = GetPaymentAmount(db, conn, sqlSb, lastDate, cusEndDate, false, accountCustomerTableName);
                        //发货未完成的款额
                        decimal currentPaymentAmount = GetPaymentAmount(db, conn, sqlSb, lastDate, cusEndDate, true, accountCustomerTableName);
                        //客户账户未发货前出库
                        decimal readySortingAmount = 0.00m;
                        //客户账户已发货前出库
                        decimal currentReadySortingAmount = 0.00m;
                        //客户账户准备出库
                        decimal sortingAmount = 0.00m;
                        //客户账户预付款
                        decimal readyPreReceiveBoxToCustAmount = GetReadyPreReceiveBoxToCustAmount(db, conn, sqlSb, accountCustomerTableName);

                        //账户信息（子账户信用）
                        decimal customerCreditAudit = GetCustomerCreditAudit(db, conn, sqlSb, paramStrCustomerID);

                        //客户子账户信用额度(这是需要发生额度)
                        decimal subScriptionBalance = GetSubscriptionBalance(db, conn, sqlSb, paramStrCustomerID,cusEndDate);

                        // The first call, without the futures filter, puts the all-status total of
                        // pending documents in currentReadySortingAmount. The second call, futures
                        // only, puts its all-status total in sortingAmount and its total without
                        // status 2 in readySortingAmount, which is the figure the comparison
                        // scales by OutAmountJZB.
                        GetReadySortingAmount_820(db, conn, sqlSb, accountCustomerTableName, lastDate, false, cusEndDate, out currentReadySortingAmount, out readySortingAmount);
                        GetReadySortingAmount_820(db, conn, sqlSb, accountCustomerTableName, lastDate, true, cusEndDate, out sortingAmount, out readySortingAmount);
                        

                        // Applies the same capping rule as the first branch, against
                        // p_GetSubscriptionBalance for the customer and the summed
                        // p_GetCreditAudit limit. Here only the scaled futures amount is rounded,
                        // and the exposure also adds the net pre-received box amount. Example:
                        // readySortingAmount 500 at 0.30 gives 150; with a subScriptionBalance of
                        // 100, the 100 is deducted.
                        if (Math.Round(readySortingAmount * OutAmountJZB, 2) > subScriptionBalance)
                        {
                            result = (lastBalance + happenAmount - paymentAmount - currentPaymentAmount + currentReadySortingAmount + readyPreReceiveBoxToCustAmount - subScriptionBalance + paramOrderAmount) <= customerCreditAudit;
                        }
                        else
                        {
                            result = (lastBalance + happenAmount - paymentAmount - currentPaymentAmount + currentReadySortingAmount + readyPreReceiveBoxToCustAmount - readySortingAmount*OutAmountJZB + paramOrderAmount) <= customerCreditAudit;
                        }

                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // sqlSb holds the text of whichever helper query ran last, and that is what the
                // log records before rethrowing.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_Commons(CheckCredit)", ex, sqlSb.ToString());
                throw ex;
            }
        }
        #region Private
        /// <summary>
        /// Reads the customer's AccountCustomer_ID and falls back to the customer's own id when
        /// that is blank or names no Customer row. The result is therefore either
        /// paramStrCustomerID or an id found in Customer. It clears and reuses the caller's
        /// StringBuilder, and CheckTableData clears it again.
        /// </summary>
        private static string GetAccountCustomer(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID)
        {
            string accountCustomerID = string.Empty;

            #region 获取账号客户ID

            sb.Clear();
            sb.AppendLine(" SELECT A.AccountCustomer_ID");
            sb.AppendLine(" FROM Customer A");
            sb.AppendLine(" WHERE A.Customer_ID=@Customer_ID");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                accountCustomerID = ConvertService.ConvertToString(cmd.ExecuteScalar());
            }


            #endregion

            #region 如果客户账套账户为空时，
            //1、账户ID=当前客户ID，以向后兼容
            //2、账户ID=当前客户ID，以加快后续查询客户账户时需查询父子客户的账户时结果唯一
            //3、此账户ID在其他方面的作用：当客户账户ID为空时，客户账套账户ID、门店账套账户ID均指向当前客户ID

            if (string.IsNullOrWhiteSpace(accountCustomerID))
            {
                accountCustomerID = paramStrCustomerID;
            }
            else {

                if (!CheckTableData(db, conn, sb, "Customer", "Customer_ID", accountCustomerID)) {
                    accountCustomerID = paramStrCustomerID;
                }
            }

            #endregion

            return accountCustomerID;
        }

        public static bool CheckTableData(Database db, DbConnection conn, StringBuilder sb, string paramTableName, string paramColumnName, string paramConditionValue)
        {
            sb.Clear();
            sb.AppendLine(" SELECT TOP 1 1");
            sb.AppendLine(" FROM [" + paramTableName + "]");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND " + paramColumnName + "=@ConditionValue");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "ConditionValue", DbType.AnsiString, paramConditionValue);
                int number = ConvertService.ConvertToInt(Tool.ExecuteScalarForLog(cmd));
                if (number > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }



        /// <summary>
        /// Reads the customer's subscription balance from the output parameter of
        /// p_GetSubscriptionBalance, called with an empty Company_ID, the given date and
        /// IsJoinCustomerFilterCompany false. The output value is read only after ExecuteNonQuery
        /// returns, when the provider has filled it.
        /// </summary>
        private static decimal GetSubscriptionBalance(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID, DateTime endDate)
        {
            #region 获取客户的子账户销售折扣额
            using (DbCommand cmd = db.GetStoredProcCommand("p_GetSubscriptionBalance"))
            {
                cmd.Connection = conn;

                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                db.AddInParameter(cmd, "Company_ID", DbType.AnsiString, string.Empty);
                db.AddInParameter(cmd, "Date", DbType.Date, endDate);
                db.AddInParameter(cmd, "IsJoinCustomerFilterCompany", DbType.Boolean, false);
                db.AddOutParameter(cmd, "SubscriptionBalance", DbType.Decimal, 20);

                db.ExecuteNonQuery(cmd);

                return ConvertService.ConvertToDecimal(db.GetParameterValue(cmd, "SubscriptionBalance"));
            }
            #endregion
        }

        /// <summary>
        /// Runs p_GetCreditAudit for the customer and adds up the CreditTotal column over every row
        /// of its first result set. With no rows the limit is 0, which makes any positive exposure
        /// fail the credit check.
        /// </summary>
        private static decimal GetCustomerCreditAudit(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID)
        {
            decimal customerCreditAudit = 0;

            #region 获取客户的授信额度及未导入的授信额度
            sb.Clear();
            sb.AppendLine("EXEC p_GetCreditAudit @Customer_ID=@Customer_ID");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;

                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);

                DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        customerCreditAudit = customerCreditAudit + ConvertService.ConvertToDecimal(row["CreditTotal"]);
                    }
                }
            }
            #endregion

            return customerCreditAudit;
        }


        /// <summary>
        /// 客户授信额度
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        protected static decimal GetCreditAmountByCustomer_MR(Database db, DbConnection conn, string customer_id)
        {
            // SUM over the single customer's Credit returns NULL when the customer does not exist;
            // ConvertService.ConvertToDecimal turns the result into the decimal used as the base
            // credit limit.
            string sql = "SELECT SUM(a.Credit) FROM Customer a WHERE a.Customer_ID=@Customer_ID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
            cmd.Connection = conn;
            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
        }

        /// <summary>
        /// 未导入信用已超额度
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        protected static decimal GetCreditShortAmountByCustomer(Database db, DbConnection conn, string customer_id)
        {
            // Adds every CreditShortExec amount for the customer; CheckCredit adds this to the
            // Credit limit.
            string sql = "SELECT SUM(a.Amount) FROM CreditShortExec a WHERE a.Customer_ID = @Customer_ID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, customer_id);
            cmd.Connection = conn;
            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
        }


        /// <summary>
        /// Values the boxes pre-received for the customers in tbCustomer. Each box line is priced
        /// at the order line's UnitPrice, or at the Goods UnitPrice when that is zero or missing,
        /// times the size-quantity expression from SizeField.GetSizeAddField for the configured
        /// size count. The second UNION ALL part repeats the pricing for agent acceptance boxes
        /// tied to those pre-receive documents with the sign flipped, so accepted quantities net
        /// out. Example: 10 units at a Goods price of 50 give 500, and an acceptance of 4 gives
        /// -200, leaving 300.
        /// </summary>
        private static decimal GetReadyPreReceiveBoxToCustAmount(Database db, DbConnection conn, StringBuilder sb, string tbCustomer)
        {
            int sizeCount = Tool.GetSizeCount();
            string sizeAddField = SizeField.GetSizeAddField(sizeCount, "");

            sb.Clear();

            sb.AppendLine("SELECT SUM(X.Amount) AS Amount");
            sb.AppendLine(" FROM (");
            sb.AppendLine("         SELECT CASE ISNULL(D.UnitPrice,0) WHEN 0 THEN ISNULL(G.UnitPrice,0) ELSE ISNULL(D.UnitPrice,0) END * (" + sizeAddField + ") AS Amount");
            sb.AppendLine("         FROM PreReceiveBoxToCust A INNER JOIN PreReceiveBoxToCustGoods B ON A.PreReceiveBoxToCustID = B.PreReceiveBoxToCustID");
            sb.AppendLine("             INNER JOIN BoxDetail C ON B.BoxNo=C.BoxNo");
            sb.AppendLine("             LEFT JOIN OrderGoods D ON  A.OrderID=D.OrderID AND C.Goods_No=D.Goods_No");
            sb.AppendLine("             LEFT JOIN Goods G ON C.Goods_No=G.Goods_No");
            sb.AppendLine("         WHERE 1=1 ");
            sb.AppendLine("         AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] CA WHERE CA.Customer_ID=A.Customer_ID)");
            sb.AppendLine("         UNION ALL");
            sb.AppendLine("         SELECT (-1) * CASE ISNULL(O.UnitPrice,0) WHEN 0 THEN ISNULL(G.UnitPrice,0) ELSE ISNULL(O.UnitPrice,0) END * (" + sizeAddField + ") AS Amount");
            sb.AppendLine("         FROM AgentCheckAcceptBox A INNER JOIN AgentCheckAcceptBoxGoods B ON A.AgentCheckAcceptBoxID = B.AgentCheckAcceptBoxID");
            sb.AppendLine("             INNER JOIN AgentCheckAcceptBoxDetail C ON B.AgentCheckAcceptBoxGoodsID=C.AgentCheckAcceptBoxGoodsID");
            sb.AppendLine("             LEFT JOIN PreReceiveBoxToCust D ON  A.PreReceiveBoxToCustID=D.PreReceiveBoxToCustID");
            sb.AppendLine("             LEFT JOIN OrderGoods O ON  O.OrderID=D.OrderID AND O.Goods_No=C.Goods_No");
            sb.AppendLine("             LEFT JOIN Goods G ON C.Goods_No=G.Goods_No");
            sb.AppendLine("         WHERE 1=1 ");
            sb.AppendLine("         AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] CA WHERE CA.Customer_ID=D.Customer_ID)");
            sb.AppendLine(" ) X");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                return ConvertService.ConvertToDecimal(Tool.ExecuteScalarForLog(cmd));
            }
        }

        /// <summary>
        /// Sums pending business for the customers in tbCustomer between beginDate (exclusive) and
        /// endDate (inclusive). Four inserts collect line amounts into a new work table, tagged
        /// StatusID 0 for open Delivery and ShopTOut lines, 1 for posted and 2 for unposted Sorting
        /// and ShopApplyout lines. The final query returns, through the two out parameters, the sum
        /// over all rows and the sum without status-2 rows; both stay 0 if the query gives no row.
        /// </summary>
        private static void GetReadySortingAmount_820(Database db, DbConnection conn, StringBuilder sb, string tbCustomer,
            DateTime beginDate, bool IsFutures, DateTime endDate,
            out decimal deCurrentReadySortingAmount, out decimal deReadySortingAmount)
        {
            deCurrentReadySortingAmount = 0;
            deReadySortingAmount = 0;
            string tmpTableName = DatabaseService.NewTempTableName();

            sb.Clear();
            // The TOP 0 ... INTO creates an empty table with Quantity as Numeric(12,0) and Amount
            // as Numeric(18,4); every insert below must fit those types.
            sb.AppendLine(" SELECT TOP 0 CAST(0 AS INT) As StatusID,CAST(0 As Numeric(12,0)) As Quantity,CAST(0 As Numeric(18,4)) AS Amount");
            sb.AppendLine(" INTO [" + tmpTableName + "]");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            string typefilter = string.Empty;
            // With IsFutures, the same type condition is added to each query except the ShopTOut
            // one; Replace retargets "Type" to the mode column of Delivery and the LoadInMode
            // column of ShopApplyout.
            if (IsFutures)
            {
                typefilter = " AND A.Type = '期货'";
            }

            #region 已出库的货品数量与金额

            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + tmpTableName + "](StatusID,Quantity,Amount)");
            // Posted Sorting lines get StatusID 1 and unposted ones 2. Lines are skipped once a
            // type 1 or 2 Delivery for one of these customers refers to the Sorting, so the same
            // goods are not counted here and again in the Delivery insert.
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID,");
            sb.AppendLine("        Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount ");
            sb.AppendLine(" FROM Sorting A INNER JOIN SortingGoods B ON A.SortingID=B.SortingID");
            sb.AppendLine(" WHERE ISNULL(Flag,0)=0 " + typefilter);//常规批发出货单
            sb.AppendLine("    AND EXISTS( SELECT Customer_ID FROM [" + tbCustomer + "] WHERE Customer_ID = A.Customer_ID)");
            sb.AppendLine("    AND Sorting_Date>@SaveDate");
            sb.AppendLine("    AND Sorting_Date<=@EndDate");
            sb.AppendLine("    AND A.SortingID NOT IN ");//还未产生配货单的出库单
            sb.AppendLine("      ( SELECT A.SortingID ");
            sb.AppendLine("        FROM Delivery A INNER JOIN [" + tbCustomer + "] B ON A.Customer_ID = B.Customer_ID");
            sb.AppendLine("        WHERE A.Type IN (1,2) ");
            sb.AppendLine("          AND NOT A.SortingID IS NULL)");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            #endregion

            #region 未出库的货品的数量与金额

            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + tmpTableName + "](StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 As StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine(" WHERE 1 = 1 ");
            // The BusinessBillCalcMode option decides what marks a Delivery as still open: with 2
            // it is JiZhang not set, otherwise Posted not set.
            if (ConvertService.ConvertToInt(OptionsSetNet.GetOptionDataByName("BusinessBillCalcMode")) == 2)
            {
                sb.AppendLine(" AND ISNULL(JiZhang,0)=0");
            }
            else
            {
                sb.AppendLine(" AND ISNULL(Posted,0)=0");
            }
            sb.AppendLine("     " + typefilter.Replace("Type" ,"mode"));
            sb.AppendLine("   AND EXISTS( SELECT Customer_ID FROM [" + tbCustomer + "] WHERE Customer_ID = A.Customer_ID)");
            sb.AppendLine("   AND Delivery_Date>@SaveDate");
            sb.AppendLine("   AND Delivery_Date<=@EndDate");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            #endregion

            #region 已外出的数量与金额

            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + tmpTableName + "](StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID,");
            sb.AppendLine("        ISNULL(Quantity,0) AS Quantity, ISNULL(LoadInPrice,0) * ISNULL(Quantity,0) AS Amount ");
            sb.AppendLine(" FROM ShopApplyout A INNER JOIN ShopApplyoutGoods B ON A.ShopApplyoutID=B.ShopApplyoutID");
            sb.AppendLine(" WHERE ISNULL(Flag,0)=0 ");//常规外调单
            // Transfers are counted only when they arrive at one of these customers from a shop
            // outside the group; moves between the group's own shops are left out.
            sb.AppendLine("    AND NOT EXISTS( SELECT Customer_ID FROM [" + tbCustomer + "] WHERE Customer_ID = A.ToutShop)");
            sb.AppendLine("    AND EXISTS( SELECT Customer_ID FROM [" + tbCustomer + "] WHERE Customer_ID = A.TInShop)");
            sb.AppendLine("    AND A.Esti_Date>@SaveDate");
            sb.AppendLine("    AND A.Esti_Date<=@EndDate");
            sb.AppendLine("    AND A.ShopApplyoutID NOT IN ");//还未产生入库单的外调单
            sb.AppendLine("      ( SELECT A.ShopApplyoutID ");
            sb.AppendLine("        FROM ShopTOut A INNER JOIN [" + tbCustomer + "] B ON A.TInShop = B.Customer_ID");
            sb.AppendLine("        WHERE NOT A.ShopApplyoutID IS NULL)");
            sb.AppendLine("    "+typefilter.Replace("Type","LoadInMode"));

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }
            #endregion

            #region 未产生外调入库单的外调货品数量与金额
            sb.Clear();
            sb.AppendLine(" INSERT INTO [" + tmpTableName + "](StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 AS StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(InPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM ShopTOut A INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID");
            sb.AppendLine(" WHERE ISNULL(Posted,0)=0 ");
            // Unposted ShopTOut lines into the group from outside are priced at InPrice; no
            // futures filter is applied here.
            sb.AppendLine("   AND NOT EXISTS( SELECT Customer_ID FROM [" + tbCustomer + "] WHERE Customer_ID = A.ToutShop)");
            sb.AppendLine("   AND EXISTS( SELECT Customer_ID FROM [" + tbCustomer + "] WHERE Customer_ID = A.TInShop)");
            sb.AppendLine("   AND TOut_Date > @SaveDate");
            sb.AppendLine("   AND TOut_Date <= @EndDate");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate);
                cmd.Connection = conn;
                Tool.ExecuteNonQueryForLog(cmd);
            }

            #endregion

            #region 计算结果
            sb.Clear();
            // SUM over an empty table is NULL. Otherwise CurrentReadySortingAmount counts every
            // status and ReadySortingAmount leaves out status 2. Example: rows of 100 (status 1),
            // 40 (status 2) and 60 (status 0) give 200 and 160.
            sb.AppendLine(" SELECT SUM(Amount) as CurrentReadySortingAmount,SUM(CASE WHEN ISNULL(StatusID,0)=2 THEN 0 ELSE Amount END) ReadySortingAmount");
            sb.AppendLine(" FROM [" + tmpTableName + "]");
            
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                DataTable dtSorting = db.ExecuteDataSet(cmd).Tables[0];
                if (dtSorting != null && dtSorting.Rows.Count > 0)
                {
                    deCurrentReadySortingAmount = ConvertService.ConvertToDecimal(dtSorting.Rows[0]["CurrentReadySortingAmount"]);
                    deReadySortingAmount = ConvertService.ConvertToDecimal(dtSorting.Rows[0]["ReadySortingAmount"]);
                }
            }
            #endregion
        }

        /// <summary>
        /// 客户账套出库信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="customer_ID"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="isFutures"></param>
        /// <param name="accountCustomer_ID"></param>
        /// <returns></returns>
        public static CreditInfo GetReadySortingAmountEx_MR(
            Database db, DbConnection conn, StringBuilder sb, string customer_ID,
            DateTime beginDate, DateTime endDate, bool isFutures, string accountCustomer_ID)
        {
            // Uses the same four sources as GetReadySortingAmount_820, with three differences. The
            // customer group is built here from accountCustomer_ID, the inserts apply no date
            // range, and totals are summed in C# instead of SQL: ReadySortingAmount skips StatusID
            // 2 rows while CurrentReadySortingAmount takes them all.
            int bizMode = ConvertService.ConvertToInt(Fgs.DAL.OptionsSetNet.GetOptionDataByName("BusinessBillCalcMode"));
            string futuresFilter = string.Empty;
            // The lowercase type in this filter is what the Replace calls below look for when
            // retargeting it to mode and LoadInMode.
            if (isFutures) futuresFilter = " AND A.type = '期货'";

            //取出账号客户下的客户表
            string customerTableName = GetCustomerTableByAccount(db, conn, accountCustomer_ID);

            string amountTableName = DatabaseService.NewTempTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT TOP 0 CAST(0 AS INT) As StatusID,CAST(0 As Numeric(12,0)) As Quantity,");
            sb.AppendLine("        CAST(0 As Numeric(18,4)) AS Amount");
            sb.AppendLine(" INTO [" + amountTableName + "]");
            // Creates the empty work table with the same layout as in GetReadySortingAmount_820.
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //已出库未发货的出库单中的出库单价
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + amountTableName + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID, ");
            sb.AppendLine("        Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM Sorting A INNER JOIN SortingGoods B ON A.SortingID=B.SortingID");
            // The left joins to Customer and Warehouse serve the account comparison that may be
            // appended below.
            sb.AppendLine(" LEFT JOIN Customer ct ON A.Customer_ID = ct.Customer_ID");
            sb.AppendLine(" LEFT JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No");
            sb.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 ");//常规批发出货单
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + customerTableName + "] WHERE A.Customer_ID = Customer_ID )");
            // A Sorting is dropped as soon as any type 1 or 2 Delivery refers to it, whatever that
            // Delivery's customer.
            sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM Delivery d WHERE d.Type IN (1,2) AND a.SortingID=d.SortingID)");

            // GetAccountCustomer2 runs on its own connection. When the customer has an account,
            // only Sortings whose customer's account differs from the warehouse's account are
            // kept. A NULL on either side makes the <> comparison unknown in SQL, so such rows
            // drop out too.
            string customerAccount_ID = GetAccountCustomer2(customer_ID);
            if (!string.IsNullOrWhiteSpace(customerAccount_ID) && !string.IsNullOrEmpty(customerAccount_ID))
                sb.AppendLine("   AND (ct.AccountCustomer_ID <> w.AccountCustomer_ID)");

            sb.AppendLine(futuresFilter);

            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //未发货的配货单中的出库单价
            string jzFilter = bizMode == 2 ? " AND ISNULL(JiZhang,0)=0" : " AND ISNULL(Posted,0)=0";
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + amountTableName + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 As StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(UnitPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine(" WHERE 1=1 " + jzFilter);
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + customerTableName + "] WHERE A.Customer_ID = Customer_ID )");
            sb.AppendLine(futuresFilter.Replace("type", "mode"));

            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //已外调未发货的外调出库单中的价格
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + amountTableName + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT (CASE WHEN ISNULL(A.Posted,0)=1 THEN 1 ELSE 2 END) As StatusID,");
            sb.AppendLine("     ISNULL(Quantity,0) AS Quantity, ISNULL(LoadInPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM ShopApplyout A INNER JOIN ShopApplyoutGoods B ON A.ShopApplyoutID=B.ShopApplyoutID");
            sb.AppendLine(" WHERE ISNULL(a.Flag,0)=0 ");//常规外调单
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + customerTableName + "] WHERE A.TInShop = Customer_ID )");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM [" + customerTableName + "] WHERE A.ToutShop = Customer_ID )");
            // Here a ShopApplyout is excluded once any ShopTOut refers to it, not only one into
            // the group.
            sb.AppendLine("   AND NOT EXISTS(SELECT 1 FROM ShopTOut d WHERE a.ShopApplyoutID=d.ShopApplyoutID)");
            sb.AppendLine(futuresFilter.Replace("type", "LoadInMode"));

            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //未产生对应外调单的入库调入价格。
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + amountTableName + "] (StatusID,Quantity,Amount)");
            sb.AppendLine(" SELECT 0 AS StatusID, ISNULL(Quantity,0) AS Quantity, ISNULL(InPrice,0) * ISNULL(Quantity,0) AS Amount");
            sb.AppendLine(" FROM ShopTOut A INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID");
            sb.AppendLine(" WHERE ISNULL(a.Posted,0) = 0 ");
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + customerTableName + "] WHERE A.TInShop = Customer_ID )");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM [" + customerTableName + "] WHERE A.ToutShop = Customer_ID )");

            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate.Date);
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            //结果处理
            CreditInfo result = new CreditInfo();
            result.ReadySortingAmount = 0;
            result.CurrentReadySortingAmount = 0;

            string q = String.Format("SELECT StatusID,Amount FROM [{0}]", amountTableName);
            cmd = db.GetSqlStringCommand(q);
            cmd.Connection = conn;
            DataTable dt = db.ExecuteDataSet(cmd).Tables[0];

            // A row with StatusID 2 adds only to CurrentReadySortingAmount; every other row adds
            // to both. Example: 100 (status 1), 40 (status 2) and 60 (status 0) give
            // ReadySortingAmount 160 and CurrentReadySortingAmount 200.
            foreach (DataRow r in dt.Rows)
            {
                if (ConvertService.ConvertToInt(r["StatusID"]) != 2)
                {
                    result.ReadySortingAmount += ConvertService.ConvertToDecimal(r["Amount"]);
                }
                result.CurrentReadySortingAmount += ConvertService.ConvertToDecimal(r["Amount"]);
            }

            return result;
        }

        private static decimal GetPaymentAmount(Database db, DbConnection conn, StringBuilder sb, DateTime beginDate, DateTime deEndDate, bool isZaiTu, string tbCustomer)
        {
            sb.Clear();
            sb.AppendLine(" SELECT SUM(Amount) AS Amount");
            sb.AppendLine(" FROM Payment A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND Received_Date > @SaveDate");
            sb.AppendLine(" AND Received_Date<=@EndDate");
            sb.AppendLine(" AND ISNULL(Posted,0) = @IsZaiTu");
            sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] c WHERE c.Customer_ID=a.Customer_ID)");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "SaveDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "EndDate", DbType.Date, deEndDate);
                db.AddInParameter(cmd, "IsZaiTu", DbType.Int16, isZaiTu ? 0 : 1);

                return ConvertService.ConvertToDecimal(Tool.ExecuteScalarForLog(cmd));
            }
        }

        /// <summary>
        /// Has p_GetCustomerHappenAmount write the account's movements since beginDate into a new
        /// table, with HavePayment false and IsTotalAccount true, then returns the sum of its
        /// Amount column. Both statements run on the caller's connection, so the table is readable
        /// in the second step.
        /// </summary>
        private static decimal GetCustomerHappenAmount_820(Database db, DbConnection conn, StringBuilder sb, string paramStrCustomerID, DateTime beginDate) {

            string dataTable = DatabaseService.NewTempTableName();

            sb.Clear();
            // EXEC through a text command binds each procedure argument to the command parameter
            // of the same name added below.
            sb.AppendLine(" EXEC p_GetCustomerHappenAmount @Customer_ID=@Customer_ID,@BeginDate=@BeginDate,@HavePayment=@HavePayment,@DataTable=@DataTable,@IsTotalAccount=@IsTotalAccount");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Customer_ID", DbType.AnsiString, paramStrCustomerID);
                db.AddInParameter(cmd, "BeginDate", DbType.Date, beginDate);
                db.AddInParameter(cmd, "HavePayment", DbType.Boolean, false);
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);
                db.AddInParameter(cmd, "IsTotalAccount", DbType.Boolean, true);

                Tool.ExecuteNonQueryForLog(cmd);
            }

            sb.Clear();
            sb.AppendLine(" SELECT SUM(Amount) FROM [" + dataTable + "]");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                return ConvertService.ConvertToDecimal(Tool.ExecuteScalarForLog(cmd));
            }
        }

        /// <summary>
        /// 客户账户往来合并
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="sb"></param>
        /// <param name="customer_ID"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="havePayment"></param>
        /// <returns></returns>
        public static decimal GetHappenAmount_MR(Database db, DbConnection conn, StringBuilder sb, string customer_ID, DateTime beginDate, DateTime endDate, bool havePayment)
        {
            // Calls pn_GetCustomerHappenAmount for a range running from the day after beginDate
            // through endDate, so the snapshot day itself is not counted again. It then sums
            // Amount, weighted by each row's ReceiveType, from the table the procedure filled.
            string dataTable = DatabaseService.NewTempTableName();

            using (DbCommand cmd = db.GetStoredProcCommand("pn_GetCustomerHappenAmount"))
            {
                db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customer_ID);
                //+1天
                db.AddInParameter(cmd, "StartDate", DbType.Date, beginDate.Date.AddDays(1));
                db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
                db.AddInParameter(cmd, "DataTable", DbType.AnsiString, dataTable);
                db.AddInParameter(cmd, "HavePayment", DbType.Boolean, havePayment);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            string q = String.Format("SELECT SUM(ReceiveType*Amount) FROM [{0}]", dataTable);
            DbCommand cmd2 = db.GetSqlStringCommand(q);
            cmd2.Connection = conn;
            return ConvertService.ConvertToDecimal(cmd2.ExecuteScalar());
        }

        /// <summary>
        /// 得到客户账套中所有账号ID=账户ID的客户ID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="accountCustomer_ID"></param>
        /// <returns></returns>
        public static string GetCustomerTableByAccount(Database db, DbConnection conn, string accountCustomer_ID)
        {
            // Copies into a new table every Customer_ID whose AccountCustomer_ID equals the given
            // id, plus the row whose own Customer_ID is that id, so the account holder is included
            // even without an account of its own. The name is returned for EXISTS filters that
            // must run on the same connection.
            string customerTableName = DatabaseService.NewTempTableName();


            //得到客户账套中的数据
            string sql = String.Format("SELECT Customer_ID INTO [{0}] FROM Customer WHERE AccountCustomer_ID=@AccountCustomer_ID OR Customer_ID=@AccountCustomer_ID", customerTableName);
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "AccountCustomer_Id", DbType.AnsiString, accountCustomer_ID);

                cmd.ExecuteNonQuery();

                return customerTableName;
            }
        }
        #endregion

        #region 子账户判断所需客户

        /// <summary>
        /// Sums posted SubScription amounts up to endDate for the customers in tbCustomer, with no
        /// lower date bound; CheckCredit subtracts GetSubScriptionCFAmount from it.
        /// </summary>
        protected static decimal GetSubScriptionAmount(Database db, DbConnection conn, StringBuilder sb, string tbCustomer, DateTime beginDate, DateTime endDate)
        {
            #region 含子账户的客户判断是否预付款
            sb.Clear();
            sb.AppendLine(" SELECT SUM(a.Amount) ");
            sb.AppendLine(" FROM SubScription a   ");
            sb.AppendLine(" WHERE a.Posted=1 AND a.SubScription_Date<=@EndDate");
            sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] c WHERE c.Customer_ID = a.Customer_ID)");

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            cmd.Connection = conn;

            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            #endregion
        }

        /// <summary>
        /// Computes the same total over posted SubScriptionCf rows; the difference between the two
        /// totals is the subscription money still usable.
        /// </summary>
        protected static decimal GetSubScriptionCFAmount(Database db, DbConnection conn, StringBuilder sb, string tbCustomer, DateTime beginDate, DateTime endDate)
        {
            #region 含子账户的客户判断是否预付款
            sb.Clear();
            sb.AppendLine(" SELECT SUM(a.Amount) ");
            sb.AppendLine(" FROM SubScriptionCf a   ");
            sb.AppendLine(" WHERE a.Posted=1 AND a.SubScriptionCf_Date<=@EndDate");
            sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + tbCustomer + "] c WHERE c.Customer_ID = a.Customer_ID)");

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "EndDate", DbType.Date, endDate.Date);
            cmd.Connection = conn;

            return ConvertService.ConvertToDecimal(cmd.ExecuteScalar());
            #endregion
        }
        #endregion

        /// <summary>
        /// 获取账套客户ID
        /// </summary>
        public static string GetAccountCustomer2(string customerId)
        {
            // Returns the trimmed AccountCustomer_ID, with NULL mapped to an empty string in SQL;
            // an empty result means the customer has no account. The call opens its own connection
            // through db.ExecuteScalar rather than sharing one.
            string strSQL = "SELECT RTRIM(LTRIM(ISNULL(AccountCustomer_ID,''))) AS AccountCustomer_ID FROM Customer WHERE Customer_ID=@Customer_ID";
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(strSQL))
            {
                db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, customerId);
                return ConvertService.ConvertToString(db.ExecuteScalar(cmd)).Trim();
            }
        }


        /// <summary>
        /// 判断是否是V3.0账套
        /// </summary>
        /// <returns></returns>
        public static bool IsVersion30()
        {
            // A database counts as the 3.0 layout when the Accounting table lacks the AccountingID
            // column, as reported by Generic.ExistColumn.
            return !Torvoza.Fgs.DAL.Generic.ExistColumn("Accounting", "AccountingID");
        }

        /// <summary>
        /// 获取客户可用库存
        /// </summary>
        /// <param name="customer_id">客户ID</param>
        /// <param name="retailOrder">订单ID</param>
        /// <param name="customerTable">客户表格</param>
        /// <returns>The customer usable stock.</returns>
        public static DataSet GetCustomerUsableStock(string customer_id, DataSet retailOrder, DataSet customerTable)
        {
            // Works out usable stock for the goods on the given retail orders, on its own
            // connection. It copies retailOrder's first table, which must hold RetailOrderID, into
            // SQL and collects the order lines. Stock.GetCustomerUsableStock then computes stock
            // for customer_id, and the result passes through Generic.GetColDataFromSize. One row
            // per order line is returned, with the stock columns and the ordered quantity as
            // PuQuantity. There is no catch, so failures reach the caller without being logged
            // here.
            DataSet usableStock = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {

                conn.Open();

                DataTable orderTable = retailOrder.Tables[0];
                string orderTableName = DatabaseService.NewTempTableName();
                string retailOrderTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, orderTable);

                string customerTableName = null;
                if (customerTable != null && customerTable.Tables.Count > 0)
                {
                    // The customer table is optional; without one, customerTableName stays null
                    // and is passed on as null.
                    customerTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, customerTable.Tables[0]);
                }

                string strSql = "select A.Goods_No,A.ColorID,A.Size,A.Long,A.Quantity into " + orderTableName + " from KS2_RetailOrderGoods A INNER JOIN " + retailOrderTableName + " C ON A.RetailOrderID=C.RetailOrderID";
                strSql += " INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID ";
                strSql += " LEFT JOIN KS2_Options D ON B.KSCustomer_ID = D.KSCustomer_ID AND D.[KEY] = 'KS2_RefundGoodsCanSorting' ";
                // Order lines are kept unless refunded. RefundStatus SUCCESS drops a line, and
                // WAIT_SELLER_AGREE drops it unless the order's KSCustomer has
                // KS2_RefundGoodsCanSorting set to 1. A NULL status keeps the line, and orders of
                // platform 27 keep every line.
                strSql += " WHERE (ISNULL(A.RefundStatus,'') <> 'SUCCESS' AND (ISNULL(A.RefundStatus,'') <> 'WAIT_SELLER_AGREE' OR ISNULL(D.DATA, 0) = 1) ";
                strSql += " OR B.PlatformID=27) ";

                DbCommand dc = db.GetSqlStringCommand(strSql);
                dc.Connection = conn;
                dc.ExecuteNonQuery();


                string stockTableName = Torvoza.Fgs.DAL.Stock.GetCustomerUsableStock(db, conn, customer_id, customerTableName, string.Empty, orderTableName, string.Empty, string.Empty);

                System.Text.StringBuilder datasb = new System.Text.StringBuilder();
                string tabName = DatabaseService.NewTempTableName();
                datasb.Length = 0;
                // Because only A.* is selected with DISTINCT, the left join cannot add or remove
                // stock rows; the copy holds each distinct stock row once.
                datasb.AppendLine(" SELECT DISTINCT A.* into " + tabName);
                datasb.AppendLine(" FROM " + stockTableName + " A ");
                datasb.AppendLine("     LEFT JOIN " + orderTableName + " G ON A.Goods_No = G.Goods_No AND G.ColorID=A.ColorID AND A.Long=G.Long ");

                dc = db.GetSqlStringCommand(datasb.ToString());
                dc.Connection = conn;
                dc.ExecuteNonQuery();


                string colTabName = DatabaseService.NewTempTableName();
                Torvoza.Fgs.DAL.Generic.GetColDataFromSize(db, conn, tabName, colTabName);

                // The left join from the order lines keeps every ordered line; a line with no
                // stock match by goods, color, length and size gets nulls in the stock columns.
                dc = db.GetSqlStringCommand(" select B.*,A.Quantity PuQuantity from  " + orderTableName + " A LEFT JOIN  " + colTabName + " B ON (A.Goods_No=B.Goods_No AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size)");
                dc.Connection = conn;
                usableStock = db.ExecuteDataSet(dc);

            }
            return usableStock;
        }
        /// <summary>
        /// 执行查询sql
        /// </summary>
        /// <param name="sql">Sql.</param>
        public static DataSet GetTableBySql(string sql)
        {
            // Runs the given SQL text exactly as passed and returns every result set; the Database
            // object opens and closes the connection. On failure the SQL is logged and the error
            // rethrown.
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    return db.ExecuteDataSet(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetTableBySql)", ex, sql);
                throw ex;
            }
        }


        /// <summary>
        /// 查询批量渠道设置
        /// </summary>
        /// <returns>The batch channel options.</returns>
        /// <param name="id">Identifier.</param>
        /// <param name="fields">Fields.</param>
        public static DataTable SelectBatchChannelOptions(string id, List<string> fields, bool isWarehouse = true)
        {
            // Reads channel option rows for one ChannelID whose Name is in fields and whose Data
            // is neither NULL nor empty. A null or empty field list returns an empty DataTable
            // with no columns, without any database call. isWarehouse picks OptionType Warehouse,
            // tagged Type '1', or else Customer, tagged '2'.
            Database db = DatabaseService.NewDatabase();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            //空列直接返回
            if (fields == null || fields.Count == 0)
            {
                return new DataTable();
            }


            try
            {
                DataTable dt;
                List<string> fieldParams = new List<string>();
                // Each field gets its own placeholder, so names are bound as parameters rather
                // than spliced into the SQL: fields {"A","B"} give IN (@Name0,@Name1) with
                // @Name0='A' and @Name1='B'.
                for (int i = 0; i < fields.Count; i++)
                {
                    fieldParams.Add("@Name" + i);
                }
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    if (isWarehouse)
                    {
                        sb.AppendLine("SELECT A.ChannelID,A.Data,A.Name,'1' [Type] FROM ");
                        sb.AppendLine("ChannelOptions A  ");
                        sb.AppendLine("WHERE A.OptionType = 'Warehouse' AND A.ChannelID=@ChannelID AND A.Name in (" + string.Join(",", fieldParams) + ")");
                        sb.AppendLine("AND ISNULL(A.Data,'')<>''");
                    }
                    else
                    {
                        sb.AppendLine("SELECT A.ChannelID,A.Data,A.Name,'2' [Type] FROM ");
                        sb.AppendLine("ChannelOptions A  ");
                        sb.AppendLine("WHERE A.OptionType = 'Customer' AND A.ChannelID=@ChannelID AND A.Name in (" + string.Join(",", fieldParams) + ")");
                        sb.AppendLine("AND ISNULL(A.Data,'')<>''");
                    }

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "@ChannelID", DbType.AnsiString, id);
                        for (int i = 0; i < fields.Count; i++)
                        {
                            db.AddInParameter(cmd, fieldParams[i], DbType.AnsiString, fields[i]);
                        }
                        dt = db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
                return dt;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess.SelectAloneExpressConfigInfo", ex, sb.ToString());
                // The bare throw rethrows the caught exception with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// 系统相关变化表
        /// </summary>
        /// <returns>相关变化值.</returns>
        /// <param name="keyValue">Key值.</param>
        /// <param name="keyType">Key类型.</param>
        /// <param name="PlatformID">平台.</param>
        public static string GetKeyChangeSystemValue(string keyValue, string keyType, int PlatformID)
        {
            // Translates a platform keyword into its system counterpart. The inner query finds a
            // SystemKeyID from a row matching KeyType, PlatformID and KeyValue, and the outer
            // query returns the KeyValue of the row whose KeyID equals it. With no match,
            // ExecuteScalar gives null and keyValue comes back unchanged. A matched row with a
            // NULL KeyValue gives DBNull, whose ToString is empty.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                sb.AppendLine("SELECT KeyValue FROM KS2_KeywordChange WHERE KeyID=(select top 1 SystemKeyID from  KS2_KeywordChange WHERE KeyType=@KeyType AND PlatformID=@PlatformID AND KeyValue=@KeyValue)");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "@KeyValue", DbType.AnsiString, keyValue);
                    db.AddInParameter(cmd, "@KeyType", DbType.AnsiString, keyType);
                    db.AddInParameter(cmd, "@PlatformID", DbType.AnsiString, PlatformID);
                    return db.ExecuteScalar(cmd)?.ToString() ?? keyValue;
                }
            }
            catch (Exception ex)
            {
                // Follows the same error policy as GetKSCustomerOptions: log and rethrow for the
                // admin identity, otherwise wrap the error in SqlMsgException with the SQL text.
                if (GlobalStaticVariable.LogIdentity == LogIdentityEnums.AdminIdentity)
                {
                    Log.Instance.SaveLog("KS2_Commons(GetKeyChangeSystemValue)", ex, sb.ToString());
                }
                else {
                    throw new Kingshop.Commons.SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
        }
    }
}
