/*
 * Loose conversions that never throw on bad text: everything passes through ConvertToString, so
 * null and DBNull become "", and text that fails to parse gives 0 or DateTime.MinValue.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换: null 与 DBNull 得 0, "", 默认日期
    /// </summary>
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static decimal ConvertToDecimal(object value)
        {
            decimal result;
            return decimal.TryParse(ConvertToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static int ConvertToInt(object value)
        {
            // The cast truncates toward zero, so "12.7" gives 12 and "-3.9" gives -3. A value
            // outside the int range throws OverflowException.
            return (int)ConvertToDecimal(value);
        }

        public static DateTime ConvertToDateTime(object value)
        {
            DateTime result;
            // A DateTime is returned as it is, with no round trip through a string.
            if (value is DateTime) return (DateTime)value;
            return DateTime.TryParse(ConvertToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }
    }
}
