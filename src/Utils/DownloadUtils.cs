using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using SoftwareManager.Models;

namespace SoftwareManager.Utils
{
    /// <summary>
    /// The shared client's timeout is 30 * 60 = 1800 seconds. Creating it also changes process-wide
    /// ServicePointManager settings.
    /// </summary>
    public static class DownloadUtils
    {
        /// <summary>下载用的共享 HttpClient（大文件，超时放宽）</summary>
        public static readonly HttpClient SharedHttpClient = HttpClientDefaults.CreateWithServicePoint(30 * 60);

        /// <summary>当前用户的下载目录（%LocalAppData%\SoftwareManager\Downloads），不存在则创建</summary>
        public static string GetDownloadDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoftwareManager", "Downloads");
            // CreateDirectory does nothing when the folder exists, so calling this on every use is
            // fine.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>本地保存路径：FileName，否则 URL 路径的最后一段，否则 Name + ".exe"</summary>
        public static string GetLocalSavePath(string dir, SoftwareInfo software)
        {
            string fileName = software.FileName;
            if (string.IsNullOrEmpty(fileName))
            {
                try { fileName = Path.GetFileName(new Uri(software.DownloadUrl).LocalPath); }
                catch { fileName = null; }
            }
            // A URL ending in "/" yields an empty name and also lands here.
            if (string.IsNullOrEmpty(fileName)) fileName = software.Name + ".exe";
            return Path.Combine(dir, fileName);
        }

        /// <summary>文件的 MD5（小写十六进制）；文件不存在返回 null</summary>
        public static string ComputeFileMd5(string path)
        {
            if (!File.Exists(path)) return null;
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // Dashes are removed and the result is lowercased, giving 32 hex characters.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>本地文件存在且长度等于服务器的 Content-Length；有任何疑问都返回 false</summary>
        public static bool IsLocalFileComplete(string path, string url)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // HEAD fetches headers only, with a 5000 ms limit. A non-success status throws
                // from GetResponse and gives false.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the server sends none, so an unknown size counts as
                    // incomplete, as does a zero-length file.
                    return response.ContentLength > 0 && response.ContentLength == new FileInfo(path).Length;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>速度文本："1.5 MB/s"、"320 KB/s"、"12 B/s"</summary>
        public static string FormatSpeed(double bytesPerSecond)
        {
            // F0 rounds, so 1023.6 bytes/s is shown as "1024 B/s" rather than "1 KB/s".
            if (bytesPerSecond >= 1024 * 1024) return (bytesPerSecond / 1024 / 1024).ToString("F1") + " MB/s";
            if (bytesPerSecond >= 1024) return (bytesPerSecond / 1024).ToString("F0") + " KB/s";
            return bytesPerSecond.ToString("F0") + " B/s";
        }
    }
}
