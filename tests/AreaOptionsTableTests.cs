/*
 * Checks the area lookups and the option and table helpers of KS2_Commons against the SQLite
 * database that DatabaseTest rebuilds for each test. Areas form a tree through ParentID, and Type
 * gives the level. Options are name/data rows, and saving a name again replaces its row. The last
 * test checks that a failing query is written to the log and that its exception still reaches the
 * caller.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class AreaOptionsTableTests : DatabaseTest
    {
        /// <summary>
        /// Keeps the query's row order, so the assertions on the result check the order as well as
        /// the values.
        /// </summary>
        private static string[] Names(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
        }

        [Fact]
        public void AreasAreLookedUpByLevelChildAndParent()
        {
            // The tree is 广东 (ID 1, root with ParentID 0) over the cities 广州 and 深圳, and 广州 over
            // the districts 越秀 and 天河. Rows are inserted in falling ID order, so the expected
            // lists, which are in rising ID order, do not come from insertion order.
            Execute("INSERT INTO KS2_Area (ID,Name,ParentID,Type) VALUES (5,'天河',2,3),(4,'越秀',2,3),(3,'深圳',1,2),(2,'广州',1,2),(1,'广东',0,1)");
            KS2_Area area = new KS2_Area();

            DataSet cities = area.SelectByType(2);
            Assert.Equal("KS2_Area", cities.Tables[0].TableName);
            // The returned table is named KS2_Area and keyed on ID, so a caller can look rows up
            // with Rows.Find.
            Assert.Equal(new[] { "ID" }, cities.Tables[0].PrimaryKey.Select(c => c.ColumnName));
            Assert.Equal(new[] { "广州", "深圳" }, Names(cities.Tables[0], "Name"));
            // SelectByName returns the children of the named area, not the area itself.
            Assert.Equal(new[] { "广州", "深圳" }, Names(area.SelectByName("广东").Tables[0], "Name"));
            Assert.Equal(new[] { "越秀", "天河" }, Names(area.SelectByName("广州").Tables[0], "Name"));
            Assert.Equal("广东", area.GetUpperLevelByName("深圳"));
            // The root has no parent, and the method gives an empty string rather than null.
            Assert.Equal("", area.GetUpperLevelByName("广东"));
        }

        [Fact]
        public void OptionsAreSavedReplacedAndReadBack()
        {
            KS2_Commons commons = new KS2_Commons();
            commons.SavaOptions("KS2_SystemVersion", "1");
            // The second save overwrites the first one, and the row count below shows that no
            // second row was added.
            commons.SavaOptions("KS2_SystemVersion", "2");

            Assert.Equal("2", commons.GetOptionsData("KS2_SystemVersion"));
            Assert.Equal(1, KS2_Commons.GetCustomTableColumns("Options", "Name", "KS2_SystemVersion", "Data").Result.Tables[0].Rows.Count);
            // An unknown option reads as an empty string.
            Assert.Equal("", commons.GetOptionsData("NoSuchOption"));
        }

        [Fact]
        public void TableHelpersFindUpdateAndSelectRows()
        {
            Execute("INSERT INTO Options (Name,Data) VALUES ('A','1'),('B','2')");
            KS2_Commons commons = new KS2_Commons();

            // The columns and values are paired in order by comma, and the space in "A, 1" still
            // matches the value 1.
            Assert.True(commons.ExistTableColumnValue("Options", "Name,Data", "A, 1"));
            Assert.False(commons.ExistTableColumnValue("Options", "Name,Data", "A,2"));
            Assert.True(commons.UpdateTableColumnValue("Options", "Name", "A", "Data", "3"));
            // No row has Name C, so the update reports false.
            Assert.False(commons.UpdateTableColumnValue("Options", "Name", "C", "Data", "3"));
            Assert.Equal(new[] { "3" }, Names(KS2_Commons.GetCustomTableColumns("Options", "Name", "A", "Data").Result.Tables[0], "Data"));
            // An empty filter column and value select every row.
            Assert.Equal(new[] { "A", "B" }, Names(KS2_Commons.GetCustomTableColumns("Options", "", "", "Name").Result.Tables[0], "Name"));
            Assert.Equal(new[] { "2" }, Names(KS2_Commons.GetTableBySql("SELECT Data FROM Options WHERE Name='B'").Tables[0], "Data"));

            // CheckTableData works on a connection the caller has opened, with a StringBuilder it
            // is given.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                Assert.True(KS2_Commons.CheckTableData(db, conn, new StringBuilder(), "Options", "Name", "B"));
                Assert.False(KS2_Commons.CheckTableData(db, conn, new StringBuilder(), "Options", "Name", "C"));
            }
        }

        [Fact]
        public void AFailingCallIsLoggedAndRethrown()
        {
            string sql = "SELECT Data FROM NoSuchTable";
            Assert.ThrowsAny<Exception>(() => KS2_Commons.GetTableBySql(sql));
            // The log entry names the class and the method that failed.
            Assert.Contains("KS2_Commons(GetTableBySql)", File.ReadAllText(Log.Instance.FileName));
        }
    }
}
