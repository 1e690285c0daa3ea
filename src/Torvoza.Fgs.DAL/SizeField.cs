/*
 * Builds a SQL sum of the size columns with NULL counted as 0. For example, sizeCount 3 and prefix
 * "A." give ISNULL(A.S1,0)+ISNULL(A.S2,0)+ISNULL(A.S3,0), and sizeCount 0 gives an empty string.
 */
using System.Text;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 尺码字段
    /// </summary>
    public class SizeField
    {
        /// <summary>
        /// 尺码列之和: ISNULL(prefixS1,0)+...+ISNULL(prefixSn,0)
        /// </summary>
        public static string GetSizeAddField(int sizeCount, string prefix)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= sizeCount; i++)
            {
                if (i > 1)
                {
                    sb.Append("+");
                }
                sb.Append("ISNULL(" + prefix + "S" + i + ",0)");
            }
            return sb.ToString();
        }
    }
}
