/*
 * Appends one entry per failure to a log file in the application's base directory: a timestamp,
 * the source and the exception message on one line, then the SQL text on the next.
 */
using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 日志: 追加到程序旁的日志文件
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        /// <summary>
        /// 日志文件
        /// </summary>
        public readonly string FileName = Path.Combine(AppContext.BaseDirectory, "Kingshop.log");

        public void SaveLog(string source, Exception ex, string sql)
        {
            // Locking on the shared instance stops concurrent callers from interleaving their
            // appends.
            lock (this)
            {
                File.AppendAllText(FileName, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}{3}{4}{3}", DateTime.Now, source, ex.Message, Environment.NewLine, sql));
            }
        }
    }
}
