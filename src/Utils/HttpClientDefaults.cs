using System;
using System.Net;
using System.Net.Http;

namespace SoftwareManager.Utils
{
    /// <summary>
    /// HttpClient 的统一创建方式（默认处理器，系统代理生效）
    /// </summary>
    public static class HttpClientDefaults
    {
        public static HttpClient Create(int timeoutSeconds)
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        /// <summary>同时放宽每个主机的连接数并启用 TLS 1.2</summary>
        public static HttpClient CreateWithServicePoint(int timeoutSeconds)
        {
            // Both settings are process-wide and affect every later connection. Math.Max never
            // lowers a limit that is already higher.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
            // |= adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            return Create(timeoutSeconds);
        }
    }
}
