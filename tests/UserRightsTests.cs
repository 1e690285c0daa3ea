/*
 * Checks the tables that KS2_Commons builds from a user's rights. RIGHTCUST grants shops and
 * RightWare grants warehouses. The warehouse list comes from RightWareEdit. The admin rows hold
 * one grant value that, as the expected results show, opens every shop or warehouse. Each method
 * returns a table name that is read back over the caller's open connection.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class UserRightsTests : DatabaseTest
    {
        public UserRightsTests()
        {
            Execute("INSERT INTO Customer (Customer_ID,Customer_Na,Abbrev) VALUES ('C1','Shop One','S1'),('C2','Shop Two','S2'),('C3','Shop Three','S3')"
                + " INSERT INTO Warehouse (Warehouse_No,Warehouse_Na) VALUES ('W1','Main'),('W2','North')"
                + " INSERT INTO RIGHTCUST VALUES ('admin','全部'),('clerk','C2')"
                + " INSERT INTO RightWare VALUES ('admin','全部'),('clerk','W2')"
                + " INSERT INTO RightWareEdit VALUES ('admin','全部'),('clerk','W1')");
        }

        /// <summary>
        /// Brackets the table name, joins every column of a row, and sorts the rows.
        /// </summary>
        private static string[] Read(DbConnection conn, string table)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT * FROM [" + table + "]"))
            {
                cmd.Connection = conn;
                return db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>()
                    .Select(r => string.Join("|", r.ItemArray)).OrderBy(s => s).ToArray();
            }
        }

        [Fact]
        public void RightsListAllForTheAllGrantAndOnlyTheGrantedOtherwise()
        {
            using (DbConnection conn = DatabaseService.NewDatabase().CreateConnection())
            {
                conn.Open();
                // Shops and warehouses are listed together, each with a type label.
                Assert.Equal(new[] { "C1|Shop One|店铺", "C2|Shop Two|店铺", "C3|Shop Three|店铺", "W1|Main|仓库", "W2|North|仓库" },
                    Read(conn, KS2_Commons.GetRightCustomerAndWarehouse("admin", conn)));
                Assert.Equal(new[] { "C2|Shop Two|店铺", "W2|North|仓库" }, Read(conn, KS2_Commons.GetRightCustomerAndWarehouse("clerk", conn)));

                // This list uses Abbrev in place of the full name.
                Assert.Equal(new[] { "C1|S1|店铺", "C2|S2|店铺", "C3|S3|店铺" }, Read(conn, KS2_Commons.GetRightCustomer("admin", conn)));
                Assert.Equal(new[] { "C2|S2|店铺" }, Read(conn, KS2_Commons.GetRightCustomer("clerk", conn)));

                KS2_Commons commons = new KS2_Commons();
                Assert.Equal(new[] { "W1", "W2" }, Read(conn, commons.GetRightWarehouse("admin", conn)));
                // The clerk gets W1 from RightWareEdit, even though RightWare grants W2.
                Assert.Equal(new[] { "W1" }, Read(conn, commons.GetRightWarehouse("clerk", conn)));
            }
        }

        [Fact]
        public void AUserWithNoRightsGetsAnEmptyTable()
        {
            using (DbConnection conn = DatabaseService.NewDatabase().CreateConnection())
            {
                conn.Open();
                // A user with no rows still gets a table, and it is empty.
                Assert.Empty(Read(conn, KS2_Commons.GetRightCustomerAndWarehouse("guest", conn)));
                Assert.Empty(Read(conn, new KS2_Commons().GetRightWarehouse("guest", conn)));
            }
        }
    }
}
