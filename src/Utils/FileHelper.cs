using System;
using System.IO;
using System.Text;

namespace SoftwareManager.Utils
{
    public static class FileHelper
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// 以 UTF-8 追加文本，可从任意线程调用；IO 错误被忽略（安装日志不能影响安装）
        /// </summary>
        public static void AppendAllText(string path, string text)
        {
            try
            {
                // The lock serialises appends only within this process; other processes writing
                // the same file are not covered.
                lock (_lock)
                {
                    // Only IO and access errors are swallowed; argument errors such as an invalid
                    // path still propagate.
                    File.AppendAllText(path, text, Encoding.UTF8);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
