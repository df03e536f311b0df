using System.Net.Http;
using System.Threading.Tasks;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    public static class NetworkService
    {
        /// <summary>
        /// One client serves every call in this class, so connections are reused; all requests
        /// share the 10-second timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = HttpClientDefaults.Create(10);

        /// <summary>请求 URL 返回正文；失败或超时返回 null</summary>
        public static async Task<string> GetStringAsync(string url)
        {
            try
            {
                // Timeouts, connection errors and non-success status codes all land in the catch
                // below and give null.
                return await _httpClient.GetStringAsync(url).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                Logger.Warn($"[网络] 请求失败: {AppLogger.EncodeUrl(url)}, {ex.GetType().Name}");
                return null;
            }
        }
    }
}
