using System;
using Newtonsoft.Json;

namespace SoftwareManager.Models
{
    /// <summary>
    /// 一款软件（config.json 的 software），以及它在本机的运行时状态
    /// </summary>
    public class SoftwareInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("publishDate")]
        public string PublishDate { get; set; }

        [JsonProperty("downloadCount")]
        public string DownloadCount { get; set; }

        /// <summary>排序键，越小越靠前；没有的排在后面</summary>
        [JsonProperty("order")]
        public int? Order { get; set; }

        [JsonProperty("iconUrl")]
        public string IconUrl { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("backupDownloadUrl")]
        public string BackupDownloadUrl { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("md5")]
        public string Md5 { get; set; }

        /// <summary>绿色软件：下载后直接运行，不安装</summary>
        [JsonProperty("isPortable")]
        public bool IsPortable { get; set; }

        [JsonProperty("installArgs")]
        public string InstallArgs { get; set; }

        [JsonProperty("silentParams")]
        public string SilentParams { get; set; }

        [JsonIgnore]
        public SoftwareStatus Status { get; set; }

        [JsonIgnore]
        public int Progress { get; set; }

        [JsonIgnore]
        public string InstalledVersion { get; set; }

        /// <summary>已检测到安装的版本，且比服务器上的版本旧</summary>
        [JsonIgnore]
        public bool IsUpgrade
        {
            get
            {
                if (string.IsNullOrEmpty(InstalledVersion) || string.IsNullOrEmpty(Version)) return false;
                return CompareVersions(InstalledVersion, Version) < 0;
            }
        }

        /// <summary>逐段比较版本号（忽略前缀 v，每段取开头的数字，缺的段按 0）</summary>
        private static int CompareVersions(string a, string b)
        {
            string[] pa = a.Trim().TrimStart('v', 'V').Split('.');
            string[] pb = b.Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int c = LeadingNumber(pa, i).CompareTo(LeadingNumber(pb, i));
                if (c != 0) return c;
            }
            return 0;
        }

        private static long LeadingNumber(string[] parts, int index)
        {
            if (index >= parts.Length) return 0;
            long n = 0;
            foreach (char ch in parts[index].Trim())
            {
                if (ch < '0' || ch > '9') break;
                n = n * 10 + (ch - '0');
            }
            return n;
        }
    }
}
