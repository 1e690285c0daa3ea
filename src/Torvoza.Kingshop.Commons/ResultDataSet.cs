/*
 * Holds a query's DataSet in a public field that starts out null.
 */
using System.Data;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 查询结果
    /// </summary>
    public class ResultDataSet
    {
        public DataSet Result;
    }
}
