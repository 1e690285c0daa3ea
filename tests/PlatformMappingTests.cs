/*
 * Checks how KS2_Commons maps platform codes, keywords and per-customer or per-channel options
 * onto the system's own values. It also checks how a failed query is reported, which depends on
 * the shared GlobalStaticVariable.LogIdentity. Under the client identity a failure is thrown as a
 * SqlMsgException that carries the SQL. Under the admin identity the original exception is thrown
 * and the SQL goes to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class PlatformMappingTests : DatabaseTest
    {
        [Fact]
        public void PlatformCodesKeywordsAndOptionsMapToTheSystemsValues()
        {
            // The second keyword row has ParentID 1, so it maps that platform text to the first
            // row's system value SF. The retail order R1 belongs to K1, and only K1 has AutoAudit.
            Execute("INSERT INTO KS2_OrderGoodsRefundStatus VALUES ('SUCCESS'),('WAIT_SELLER_AGREE')"
                + " INSERT INTO KS2_OrderGoodsRefundStatusAdd VALUES ('SUCCESS',1,'refund_ok'),('WAIT_SELLER_AGREE',2,'refund_ok')"
                + " INSERT INTO KS2_KeywordChange VALUES (1,NULL,'Express',0,'SF'),(2,1,'Express',1,'顺丰速运')"
                + " INSERT INTO KS2_RetailOrder VALUES ('R1','K1',1)"
                + " INSERT INTO KS2_Options VALUES ('K1','AutoAudit','1'),('K2','AutoSplit','1')"
                + " INSERT INTO ChannelOptions VALUES ('CH1','Warehouse','A','x'),('CH1','Warehouse','B',''),('CH1','Warehouse','C','z'),('CH1','Customer','A','y'),('CH2','Warehouse','A','w')");

            // A platform number and a result code give the status name, and an unknown code gives
            // null.
            Assert.Equal("SUCCESS", KS2_Commons.ConvertResultID(1, "refund_ok"));
            Assert.Equal("WAIT_SELLER_AGREE", KS2_Commons.ConvertResultID(2, "refund_ok"));
            Assert.Null(KS2_Commons.ConvertResultID(1, "unknown"));

            // For platform 1 the text maps to its parent's value. Platform 2 has no mapping, so
            // the text comes back unchanged.
            Assert.Equal("SF", KS2_Commons.GetKeyChangeSystemValue("顺丰速运", "Express", 1));
            Assert.Equal("顺丰速运", KS2_Commons.GetKeyChangeSystemValue("顺丰速运", "Express", 2));

            // R1 resolves to K1. AutoSplit belongs to K2 only, so the answer is an empty string.
            Assert.Equal("1", KS2_Commons.GetKSCustomerOptions("R1", "AutoAudit"));
            Assert.Equal("", KS2_Commons.GetKSCustomerOptions("R1", "AutoSplit"));

            // Only CH1's warehouse rows for the listed keys with a non-empty value are returned,
            // so B's empty value drops out. Each row carries the channel, value, key and a type of
            // 1. Passing false selects customer rows, marked 2.
            DataTable warehouse = KS2_Commons.SelectBatchChannelOptions("CH1", new List<string> { "A", "B" });
            Assert.Equal(new[] { "CH1|x|A|1" }, warehouse.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            DataTable customer = KS2_Commons.SelectBatchChannelOptions("CH1", new List<string> { "A", "C" }, false);
            Assert.Equal(new[] { "CH1|y|A|2" }, customer.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            Assert.Equal(0, KS2_Commons.SelectBatchChannelOptions("CH1", new List<string>()).Rows.Count);
        }

        [Fact]
        public void AFailingCallThrowsTheSqlToClientsAndLogsForTheAdmin()
        {
            // Dropping both tables makes every lookup below fail.
            Execute("DROP TABLE KS2_Options DROP TABLE KS2_KeywordChange");
            try
            {
                // Both failing methods must carry their SQL and the original error.
                GlobalStaticVariable.LogIdentity = LogIdentityEnums.ClientIdentity;
                SqlMsgException error = Assert.Throws<SqlMsgException>(() => KS2_Commons.GetKSCustomerOptions("R1", "AutoAudit"));
                Assert.Contains("FROM KS2_Options", error.Sql);
                Assert.NotNull(error.InnerException);
                Assert.Contains("KS2_KeywordChange", Assert.Throws<SqlMsgException>(() => KS2_Commons.GetKeyChangeSystemValue("x", "Express", 1)).Sql);

                GlobalStaticVariable.LogIdentity = LogIdentityEnums.AdminIdentity;
                Exception logged = Assert.ThrowsAny<Exception>(() => KS2_Commons.GetKSCustomerOptions("R1", "AutoAudit"));
                Assert.IsNotType<SqlMsgException>(logged);
                // The SQL is the last entry written to the log.
                Assert.EndsWith(Environment.NewLine + error.Sql + Environment.NewLine, File.ReadAllText(Log.Instance.FileName));
                Assert.IsNotType<SqlMsgException>(Assert.ThrowsAny<Exception>(() => KS2_Commons.GetKeyChangeSystemValue("x", "Express", 1)));
            }
            finally
            {
                // The identity is static and shared by all tests, so it is put back even when an
                // assertion fails.
                GlobalStaticVariable.LogIdentity = LogIdentityEnums.AdminIdentity;
            }
        }
    }
}
