/*
 * Wraps a failed database call: it keeps the call's message and its inner exception and adds the
 * SQL text.
 */
using System;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 带出错SQL的异常
    /// </summary>
    public class SqlMsgException : Exception
    {
        public readonly string Sql;

        public SqlMsgException(Exception ex, string sql)
            : base(ex.Message, ex)
        {
            Sql = sql;
        }
    }
}
