using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoftwareManager.Models
{
    /// <summary>
    /// 服务器下发的 config.json
    /// </summary>
    public class AppConfig
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>下载组件："http"、"aria2" 或 "thunder"</summary>
        [JsonProperty("downloadComponent")]
        public string DownloadComponent { get; set; }

        [JsonProperty("categories")]
        public List<Category> Categories { get; set; }

        [JsonProperty("recommended")]
        public List<RecommendedItem> Recommended { get; set; }

        [JsonProperty("software")]
        public List<SoftwareInfo> Software { get; set; }

        [JsonProperty("baseUrls")]
        public string[] BaseUrls { get; set; }

        /// <summary>分类图标目录</summary>
        [JsonProperty("iconBaseUrl")]
        public string IconBaseUrl { get; set; }

        /// <summary>分类图标缓存，键为图标 URL</summary>
        [JsonProperty("categoryIconCache")]
        public Dictionary<string, string> CategoryIconCache { get; set; }

        [JsonProperty("aria2Connections")]
        public int Aria2Connections { get; set; }

        [JsonProperty("aria2ConnectionsConcurrent")]
        public int Aria2ConnectionsConcurrent { get; set; }

        [JsonProperty("maxConcurrentDownloads")]
        public int MaxConcurrentDownloads { get; set; }

        [JsonProperty("maxConcurrentInstalls")]
        public int MaxConcurrentInstalls { get; set; }

        // 装机必备页的限流
        [JsonProperty("aria2ConnectionsRecommended")]
        public int Aria2ConnectionsRecommended { get; set; }

        [JsonProperty("aria2ConnectionsConcurrentRecommended")]
        public int Aria2ConnectionsConcurrentRecommended { get; set; }

        [JsonProperty("maxConcurrentDownloadsRecommended")]
        public int MaxConcurrentDownloadsRecommended { get; set; }

        [JsonProperty("maxConcurrentInstallsRecommended")]
        public int MaxConcurrentInstallsRecommended { get; set; }

        // 分类列表页的限流
        [JsonProperty("aria2ConnectionsCategory")]
        public int Aria2ConnectionsCategory { get; set; }

        [JsonProperty("aria2ConnectionsConcurrentCategory")]
        public int Aria2ConnectionsConcurrentCategory { get; set; }

        [JsonProperty("maxConcurrentDownloadsCategory")]
        public int MaxConcurrentDownloadsCategory { get; set; }

        [JsonProperty("maxConcurrentInstallsCategory")]
        public int MaxConcurrentInstallsCategory { get; set; }

        /// <summary>运行时：所有服务器都连不上，使用的是默认配置</summary>
        [JsonIgnore]
        public bool IsOfflineMode { get; set; }
    }
}
