using Torvoza.Kingshop.NewDal;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 系统选项
    /// </summary>
    public class OptionsSetNet
    {
        /// <summary>
        /// 系统选项 (Options 表); 没有时为 ""
        /// </summary>
        public static string GetOptionDataByName(string name)
        {
            return new KS2_Commons().GetOptionsData(name);
        }
    }
}
