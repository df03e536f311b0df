namespace SoftwareManager.Utils
{
    /// <summary>
    /// 下载日志：写入程序日志
    /// </summary>
    public static class AppLogger
    {
        public static void Log(string text)
        {
            Logger.Info(text);
        }

        public static void LogDownload(string softwareName, string engineName, string url, string fileName)
        {
            Log($"[下载] {softwareName} 引擎={engineName} URL={EncodeUrl(url)} 文件={fileName}");
        }

        /// <summary>把 URL 中的空白和换行转义，保证日志一条一行</summary>
        public static string EncodeUrl(string url)
        {
            // Null and empty URLs both log as an empty string.
            if (string.IsNullOrEmpty(url)) return "";
            // Only these four characters are escaped; "a b" becomes "a%20b" and everything else
            // passes through unchanged.
            return url.Replace(" ", "%20").Replace("\r", "%0D").Replace("\n", "%0A").Replace("\t", "%09");
        }
    }
}
