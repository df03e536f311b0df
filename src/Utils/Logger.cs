using System;
using System.IO;
using System.Text;

namespace SoftwareManager.Utils
{
    /// <summary>
    /// 程序日志：每条一行，带时间戳，写入 %TEMP%\SoftwareManager.log；写日志本身从不抛异常
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The path is recomputed on every write. All running copies of the program append to this
        /// same file.
        /// </summary>
        public static string LogFilePath => Path.Combine(Path.GetTempPath(), "SoftwareManager.log");

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                // Local time with milliseconds; for errors, the exception's full ToString text
                // follows " | ".
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
                if (ex != null) line += " | " + ex;
                // The lock keeps lines from different threads whole; it does not cover other
                // processes.
                lock (_lock)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // 日志失败不影响主流程
            }
        }
    }
}
