using System.Net.Http;
using System.Threading.Tasks;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 服务器文件接口（分类图标等）
    /// </summary>
    public class ApiService
    {
        private readonly HttpClient _httpClient = HttpClientDefaults.Create(15);

        /// <summary>下载文件内容；任何失败都返回 null</summary>
        public async Task<byte[]> DownloadFileAsync(string url)
        {
            try
            {
                return await _httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                Logger.Warn($"[下载文件] 失败: {AppLogger.EncodeUrl(url)}, {ex.GetType().Name}");
                return null;
            }
        }
    }
}
