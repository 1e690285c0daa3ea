/*
 * Checks how KS2_Commons reads usable stock from the Stock table, where S1..S3 hold the quantities
 * per size. Goods G1 and G2 share the size group SG, whose rows name those slots S, M and L. W1 is
 * read as a warehouse, and C1 and C2 are the shops. Retail order R1 belongs to K1, and that
 * customer's options decide which awaited refund lines count.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class UsableStockTests : DatabaseTest
    {
        public UsableStockTests()
        {
            Execute("INSERT INTO Goods (Goods_No,SizeGroup) VALUES ('G1','SG'),('G2','SG')"
                + " INSERT INTO SizeGroupDetail VALUES ('SG',1,'S'),('SG',2,'M'),('SG',3,'L')"
                + " INSERT INTO Stock (StockID,Goods_No,ColorID,Long,S1,S2,S3) VALUES ('W1','G1','RED','',1,2,3),('W1','G1','BLUE','',4,5,6),"
                + "('W1','G2','RED','',7,8,9),('C1','G1','RED','',10,20,30),('C1','G1','BLUE','',40,50,60),('C2','G1','RED','',100,200,300)"
                + " INSERT INTO KS2_RetailOrder VALUES ('R1','K1',1)");
        }

        /// <summary>
        /// Sorts the joined rows, so the expected arrays do not depend on the query's order.
        /// </summary>
        private static string[] Rows(DataTable table, params string[] columns)
        {
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", columns.Select(c => r[c]))).OrderBy(s => s).ToArray();
        }

        /// <summary>
        /// Builds the one-column list of IDs that GetCustomerUsableStock takes.
        /// </summary>
        private static DataSet Table(string column, params string[] values)
        {
            DataTable table = new DataTable();
            table.Columns.Add(column);
            foreach (string value in values) table.Rows.Add(value);
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        [Fact]
        public void AWarehousesStockOfOneGoodsIsListedByColour()
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // Returns a table name, which is read back over the same open connection.
                string table = KS2_Commons.GetUsableStockByGoodsNo(db, conn, "W1", "G1");
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT * FROM " + table))
                {
                    cmd.Connection = conn;
                    Assert.Equal(new[] { "BLUE|4|5|6", "RED|1|2|3" }, Rows(db.ExecuteDataSet(cmd).Tables[0], "ColorID", "S1", "S2", "S3"));
                }
            }
        }

        [Fact]
        public void EachOrderedLineGetsTheShopsUsableQuantityOfItsSizeOnce()
        {
            // A NULL or empty refund status both leave the line in.
            Execute("INSERT INTO KS2_RetailOrderGoods VALUES ('R1','G1','RED','M','',1,NULL),('R1','G1','RED','L','',2,'')");

            DataSet stock = KS2_Commons.GetCustomerUsableStock("C1", Table("RetailOrderID", "R1"), null);

            // Quantity is C1's stock in the line's size slot (M = S2 = 20, L = S3 = 30), and
            // PuQuantity is the ordered quantity.
            Assert.Equal(new[] { "G1|RED|L|30|2", "G1|RED|M|20|1" }, Rows(stock.Tables[0], "Goods_No", "ColorID", "Size", "Quantity", "PuQuantity"));
        }

        [Fact]
        public void RefundedLinesAreLeftOutAndAwaitedOnesOnlyWhenTheShopSortsThem()
        {
            // The refunded S line is always left out. The M line awaiting the seller is left out
            // until K1 turns on KS2_RefundGoodsCanSorting.
            Execute("INSERT INTO KS2_RetailOrderGoods VALUES ('R1','G1','RED','S','',1,'SUCCESS'),('R1','G1','RED','M','',2,'WAIT_SELLER_AGREE'),('R1','G1','RED','L','',3,NULL)");

            Assert.Equal(new[] { "L|30|3" }, Rows(KS2_Commons.GetCustomerUsableStock("C1", Table("RetailOrderID", "R1"), null).Tables[0], "Size", "Quantity", "PuQuantity"));

            Execute("INSERT INTO KS2_Options VALUES ('K1','KS2_RefundGoodsCanSorting','1')");
            Assert.Equal(new[] { "L|30|3", "M|20|2" }, Rows(KS2_Commons.GetCustomerUsableStock("C1", Table("RetailOrderID", "R1"), null).Tables[0], "Size", "Quantity", "PuQuantity"));

            DataSet customers = Table("Customer_ID", "C1", "C2");
            // With a customer list, stock is summed over C1 and C2: L is 30 + 300 = 330 and M is
            // 20 + 200 = 220.
            Assert.Equal(new[] { "L|330|3", "M|220|2" }, Rows(KS2_Commons.GetCustomerUsableStock("C1", Table("RetailOrderID", "R1"), customers).Tables[0], "Size", "Quantity", "PuQuantity"));
        }
    }
}
