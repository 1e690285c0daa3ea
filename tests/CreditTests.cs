/*
 * Checks KS2_Commons.CheckCredit, which returns true only when an amount fits within the credit an
 * account has left, against hand-worked figures. C1 is an account, and C2 is a customer booked to
 * it. The theories run under both values of the KS2_SystemVersion option, and each gives the same
 * boundaries. The last tests check the helper sums that the credit figure is built from.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class CreditTests : DatabaseTest
    {
        /// <summary>
        /// Read once for the class, and every fixture date is counted back from it.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        public CreditTests()
        {
            // Credit 1000; balance 300 ten days ago; since then a posted delivery of 200, a posted payment of 100 and an
            // unposted delivery of 50 (a posted delivery before the balance does not count): 550 is left.
            Execute("INSERT INTO Customer (Customer_ID,Customer_Na,AccountCustomer_ID,AccountCustomerFlag,Credit) VALUES ('C1','Parent',NULL,0,1000),('C2','Child','C1',0,0)"
                + " INSERT INTO HReceivable VALUES ('C1',@P0,300),('C1',@P5,999)"
                + " INSERT INTO Delivery VALUES ('D0',NULL,'C1',1,'',1,1,@P1),('D1',NULL,'C1',1,'',1,1,@P2),('D2',NULL,'C1',1,'',0,0,@P3)"
                + " INSERT INTO DeliveryGoods VALUES ('D0',1,1000),('D1',2,100),('D2',1,50)"
                + " INSERT INTO Payment VALUES ('C1',100,@P4,1)",
                Today.AddDays(-10), Today.AddDays(-12), Today.AddDays(-5), Today.AddDays(-3), Today.AddDays(-4), Today.AddDays(-30));
        }

        /// <summary>
        /// True at the boundary and false one above it, so the check is amount &lt;= credit left.
        /// </summary>
        private static void AssertBoundary(string customer, decimal boundary)
        {
            string msg;
            Assert.True(KS2_Commons.CheckCredit(customer, boundary, out msg));
            Assert.False(KS2_Commons.CheckCredit(customer, boundary + 1, out msg));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public void CreditIsCheckedAgainstTheAccountsBalanceAndBusiness(string version)
        {
            new KS2_Commons().SavaOptions("KS2_SystemVersion", version);
            AssertBoundary("C1", 550);

            // CreditShortExec raises C1's limit by 10, from 550 to 560.
            Execute("INSERT INTO CreditShortExec VALUES ('C1',10)");
            AssertBoundary("C1", 560);

            // The child's business is the parent account's.
            Execute("INSERT INTO Delivery VALUES ('D3',NULL,'C2',1,'',1,1,@P0) INSERT INTO DeliveryGoods VALUES ('D3',1,60)", Today.AddDays(-2));
            // C2's 60 comes off the account's credit, so C1 and C2 both end at 560 - 60 = 500.
            AssertBoundary("C2", 500);
            AssertBoundary("C1", 500);
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public void PendingFuturesCountAtTheOrderDiscountUpToTheSubscriptions(string version)
        {
            KS2_Commons commons = new KS2_Commons();
            commons.SavaOptions("KS2_SystemVersion", version);
            // OutAmountJZB 50 makes futures count at 50%.
            commons.SavaOptions("OutAmountJZB", "50");
            // The unposted futures delivery of 100 counts in full as pending, giving 550 - 100 =
            // 450. The smaller of the futures at 50% (50) and the subscriptions left (100 - 70 =
            // 30) is then given back.
            Execute("INSERT INTO Delivery VALUES ('D4',NULL,'C1',1,'期货',0,0,@P0) INSERT INTO DeliveryGoods VALUES ('D4',1,100)"
                + " INSERT INTO SubScription VALUES ('C1',100,1,@P0) INSERT INTO SubScriptionCf VALUES ('C1',70,1,@P0)", Today.AddDays(-2));

            // Futures of 100 at 50% exceed the 30 of subscriptions left: the subscriptions are taken off.
            AssertBoundary("C1", 450 + 30);

            // Within the 100 of subscriptions: the futures at 50% are taken off.
            Execute("DELETE SubScriptionCf");
            AssertBoundary("C1", 450 + 50);
        }

        [Fact]
        public void UndeliveredPreReceivedBoxesUseCreditInVersion2()
        {
            new KS2_Commons().SavaOptions("KS2_SystemVersion", "2");
            // Box B1: 5 of G1 at the order's price 10; box B2: 1 of G2 at the goods' price 20, accepted by the agent.
            Execute("INSERT INTO Goods (Goods_No,UnitPrice) VALUES ('G1',99),('G2',20) INSERT INTO OrderGoods VALUES ('O1','G1',10)"
                + " INSERT INTO PreReceiveBoxToCust VALUES ('P1','C1','O1') INSERT INTO PreReceiveBoxToCustGoods VALUES ('P1','B1'),('P1','B2')"
                + " INSERT INTO BoxDetail (BoxNo,Goods_No,S1,S2) VALUES ('B1','G1',2,3),('B2','G2',1,NULL)");
            // B1 is 2 + 3 = 5 pieces at the order's price 10, not the goods' price 99, which makes
            // 50. B2 has no order line, so it is priced at the goods' 20, and its NULL S2 counts
            // as nothing. That is 70 in all.
            AssertBoundary("C1", 550 - 70);

            Execute("INSERT INTO AgentCheckAcceptBox VALUES ('A1','P1') INSERT INTO AgentCheckAcceptBoxGoods VALUES ('AG1','A1')"
                + " INSERT INTO AgentCheckAcceptBoxDetail (AgentCheckAcceptBoxGoodsID,Goods_No,S1) VALUES ('AG1','G2',1)");
            // Once B2 is accepted, only B1's 50 is still taken off.
            AssertBoundary("C1", 550 - 50);
        }

        [Fact]
        public void PendingAmountsHappenAmountsAndAccountsAreReported()
        {
            // S1 (3 × 10) and S2 (1 × 7) differ only in the last flag. The shop transfer is booked
            // to C2, the child.
            Execute("INSERT INTO Sorting VALUES ('S1','C1','W1','',0,0,@P0),('S2','C1','W1','',0,1,@P0) INSERT INTO SortingGoods VALUES ('S1',3,10),('S2',1,7)"
                + " INSERT INTO ShopTOut VALUES ('T1',NULL,'X','C2',1,@P0) INSERT INTO ShopTOutGoods VALUES ('T1',1,40)", Today.AddDays(-1));
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                CreditInfo pending = KS2_Commons.GetReadySortingAmountEx_MR(db, conn, new StringBuilder(), "C1", new DateTime(1900, 1, 1), Today, false, "C1");
                // The current figure is D2's 50 plus S2's 7 plus S1's 30, and the other figure
                // leaves S1 out.
                Assert.Equal(50 + 7 + 30, pending.CurrentReadySortingAmount);
                Assert.Equal(50 + 7, pending.ReadySortingAmount);

                // From ten days back, this is D1's 200 plus the child's 40. D0 is too old and D2
                // is unposted. With true, the payment of 100 is taken off.
                Assert.Equal(200 + 40, KS2_Commons.GetHappenAmount_MR(db, conn, new StringBuilder(), "C1", Today.AddDays(-10), Today, false));
                Assert.Equal(200 + 40 - 100, KS2_Commons.GetHappenAmount_MR(db, conn, new StringBuilder(), "C1", Today.AddDays(-10), Today, true));

                // Returns the name of a table holding the account and its child customers, read
                // back over the same connection. Rows are sorted because no order is set.
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT Customer_ID FROM " + KS2_Commons.GetCustomerTableByAccount(db, conn, "C1")))
                {
                    cmd.Connection = conn;
                    Assert.Equal(new[] { "C1", "C2" }, db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).OrderBy(s => s));
                }
            }
            Assert.Equal("C1", KS2_Commons.GetAccountCustomer2("C2"));
            // An account has no account above it, so the result is an empty string.
            Assert.Equal("", KS2_Commons.GetAccountCustomer2("C1"));
        }

        [Fact]
        public void AnAccountSetIsVersion30UnlessAccountingHasAccountingID()
        {
            // The schema has no Accounting table until the next line creates it with an
            // AccountingID column.
            Assert.True(KS2_Commons.IsVersion30());
            Execute("CREATE TABLE Accounting (AccountingID INT)");
            Assert.False(KS2_Commons.IsVersion30());
        }
    }
}
