using Microsoft.Practices.EnterpriseLibrary.Data; 
using Torvoza.Kingshop.Commons; 
 
namespace Torvoza.Kingshop.NewDal 
{
    ///<summary>
    ///信用資訊
    ///</summary>
    public class CreditInfo
    {
        //客戶代號
        public string Customer_ID;
        //代購商代號
        public string AccountCustomer_ID;
        //尚未完成分類單 金額
        public decimal CurrentReadySortingAmount;
        //未轉單金額
        public decimal ReadySortingAmount;
        //客戶 信用額度(內銷款,只有在[kctype] = 10 才存在)
        public decimal Credit;
        //尚欠 內銷款(只有在[kctype] = 10 才存在)
        public decimal CreditShort;
        //總使用額度
        public decimal CreditTotal;
        //剩餘額度
        public decimal CreditBalance;

        /// <summary>
        /// Fields keep their language defaults here: both IDs start null and every amount starts at
        /// zero until the caller assigns them.
        /// </summary>
        public CreditInfo()
        {
        }
    }
} 
