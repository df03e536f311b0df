using Newtonsoft.Json;

namespace SoftwareManager.Models
{
    /// <summary>
    /// 程序自身的版本信息（服务器上的 update.json）
    /// </summary>
    public class UpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }
    }
}
