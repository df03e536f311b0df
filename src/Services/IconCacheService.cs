/*
 * Loads icons from URLs by checking, in order, an in-memory dictionary keyed by URL, a disk cache
 * in the temp folder named by the URL's MD5 hash, and a network download, with an embedded
 * resource as the last fallback. A disk copy is reused only when its ".meta" timestamp falls on
 * the current calendar day; an older copy is used only when the download fails. Each decoded image
 * is copied into a new Bitmap, so it does not depend on its source stream. CleanOldCache deletes
 * entries using the same meta timestamps, and PreloadIcons fills the caches in the background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 图标缓存服务 — 磁盘缓存 + 内存缓存 + 异步加载
    /// 图标缓存目录：%TEMP%\brivilinsoftware\IconCache\
    /// </summary>
    public class IconCacheService
    {
        private readonly string _cacheDir;
        /// <summary>
        /// Entries are never evicted, and every hit for a URL returns the same Image instance, so a
        /// caller that disposes it breaks later hits.
        /// </summary>
        private readonly ConcurrentDictionary<string, Image> _memoryCache = new ConcurrentDictionary<string, Image>();
        /// <summary>
        /// This client is static, so all instances share it.
        /// </summary>
        private static readonly HttpClient _httpClient = HttpClientDefaults.Create(30);

        public IconCacheService()
        {
            _cacheDir = Path.Combine(Path.GetTempPath(), "brivilinsoftware", "IconCache");
            // Errors are ignored, so if the folder cannot be created, later cache writes fail
            // silently while network loads still work.
            try
            {
                if (!Directory.Exists(_cacheDir))
                    Directory.CreateDirectory(_cacheDir);
            }
            catch { }
        }

        /// <summary>
        /// 获取图标：内存缓存 → 磁盘缓存 → 网络下载
        /// 下载失败时，自动尝试程序内嵌图标（EmbeddedResource）作为兜底。
        /// </summary>
        public async Task<Image> GetIconAsync(string url, string category = null)
        {
            if (string.IsNullOrEmpty(url)) return null;

            // 1. 内存缓存
            Image cached;
            if (_memoryCache.TryGetValue(url, out cached))
                return cached;

            // 2. 磁盘缓存
            string cacheFileName = GetCacheFileName(url);
            string cachePath = Path.Combine(_cacheDir, cacheFileName);
            string metaPath = cachePath + ".meta";

            byte[] downloadedBytes = null;
            bool isFromCache = false;
            // The data file and its meta file must both exist for the disk cache to be used.
            if (File.Exists(cachePath) && File.Exists(metaPath))
            {
                try
                {
                    DateTime cacheTime;
                    if (DateTime.TryParse(File.ReadAllText(metaPath), out cacheTime))
                    {
                        // Only calendar dates are compared, so an icon cached at 23:59 expires one
                        // minute later, while one cached at 00:01 stays valid for almost a day.
                        if (cacheTime.Date == DateTime.Now.Date)
                        {
                            downloadedBytes = File.ReadAllBytes(cachePath);
                            isFromCache = true;
                        }
                    }
                }
                catch { }
            }

            // 3. 网络下载
            if (downloadedBytes == null)
            {
                try
                {
                    downloadedBytes = await _httpClient.GetByteArrayAsync(url);
                    // Write errors are ignored, so the icon is still returned even when it cannot
                    // be cached on disk.
                    try { File.WriteAllBytes(cachePath, downloadedBytes); File.WriteAllText(metaPath, DateTime.Now.ToString("O")); }
                    catch { }
                }
                catch
                {
                    // 下载失败 → 尝试用缓存文件（即使过期）
                    if (File.Exists(cachePath))
                    {
                        // This fallback ignores the meta file entirely, so a stale copy or one
                        // without metadata is still used.
                        try { downloadedBytes = File.ReadAllBytes(cachePath); }
                        catch { downloadedBytes = null; }
                    }
                }
            }

            // 4. 返回图标
            if (downloadedBytes != null && downloadedBytes.Length > 0)
            {
                try
                {
                    Image icon = CreateIndependentBitmap(downloadedBytes);
                    if (icon != null)
                    {
                        // Only successful results are stored in memory, so a URL that fails is
                        // fetched again from the network on every call.
                        _memoryCache[url] = icon;
                        string source = isFromCache ? "本地缓存（秒开）" : "网络下载";
                        Logger.Info("[图标缓存] " + source + ": " + Path.GetFileNameWithoutExtension(cacheFileName));
                        return icon;
                    }
                }
                catch { }
            }

            // 5. 下载失败 → 使用程序内嵌图标
            Image embedded = TryLoadEmbeddedDefaultIcon(url);
            if (embedded != null)
            {
                _memoryCache[url] = embedded;
                Logger.Info("[图标缓存] 内嵌默认图标: " + Path.GetFileNameWithoutExtension(cacheFileName));
                return embedded;
            }

            return null;
        }

        /// <summary>
        /// 尝试从程序内嵌资源中加载默认图标（cat_{imageName}.png）
        /// 使用 GetManifestResourceStream 兼容 .NET 4.8
        /// </summary>
        private Image TryLoadEmbeddedDefaultIcon(string url)
        {
            try
            {
                // 从 URL 提取文件名（不含扩展名）
                string fileName = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath);
                if (string.IsNullOrEmpty(fileName)) return null;

                Assembly asm = Assembly.GetExecutingAssembly();

                // 尝试不同的资源名称格式
                string[] resourceNames = new[]
                {
                    "SoftwareManager.cat_" + fileName + ".png",
                    "cat_" + fileName + ".png",                   // 资源根目录
                };

                foreach (string resName in resourceNames)
                {
                    using (Stream stream = asm.GetManifestResourceStream(resName))
                    {
                        if (stream != null)
                        {
                            using (Image src = Image.FromStream(stream))
                            {
                                // Image.FromStream needs its stream to stay open, so the image is
                                // copied into a new Bitmap before the stream is disposed.
                                return new Bitmap(src);
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 复制一份图片到新的Bitmap，确保内存中有完整的原始图像数据
        /// 避免源Image在读取后变成占位符的时序问题
        /// </summary>
        private Image CreateIndependentBitmap(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Image src = Image.FromStream(ms))
            {
                // Bytes that cannot be decoded throw here; GetIconAsync catches the error and
                // moves on to the embedded icon.
                return new Bitmap(src);
            }
        }

        /// <summary>
        /// 批量预加载图标（后台线程，不阻塞UI）
        /// </summary>
        public void PreloadIcons(IEnumerable<string> urls)
        {
            // URLs are loaded one at a time on a pool thread; a URL that Uri cannot parse throws
            // from GetCacheFileName and stops the rest of the preload.
            Task.Run(async () =>
            {
                foreach (string url in urls)
                {
                    if (!string.IsNullOrEmpty(url))
                        await GetIconAsync(url);
                }
            });
        }

        /// <summary>
        /// 清理过期图标缓存（保留7天内的）
        /// </summary>
        public void CleanOldCache(int keepDays = 7)
        {
            try
            {
                // With keepDays 7, an entry is removed when its meta time is more than seven days
                // before now; meta files that fail to parse are left in place.
                DateTime cutoff = DateTime.Now.AddDays(-keepDays);
                foreach (string metaFile in Directory.GetFiles(_cacheDir, "*.meta"))
                {
                    try
                    {
                        DateTime cacheTime;
                        if (DateTime.TryParse(File.ReadAllText(metaFile), out cacheTime) && cacheTime < cutoff)
                        {
                            // 删除缓存文件和meta文件
                            string cacheFile = metaFile.Substring(0, metaFile.Length - 5); // 去掉 .meta
                            // Removing the five characters of ".meta" gives the path of the
                            // matching data file.
                            if (File.Exists(cacheFile)) File.Delete(cacheFile);
                            File.Delete(metaFile);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private string GetCacheFileName(string url)
        {
            // 用URL的MD5哈希作为文件名
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url));
                // 保留原始扩展名
                string ext = Path.GetExtension(new Uri(url).LocalPath);
                if (string.IsNullOrEmpty(ext)) ext = ".png";
                // The name is 32 lowercase hex characters plus the extension of the URL path, e.g.
                // ".../logo.ico?v=2" gives the hash plus ".ico". The hash covers the full URL
                // including the query, so URLs that differ only in their query get separate files.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + ext;
            }
        }
    }
}
