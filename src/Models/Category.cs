using Newtonsoft.Json;

namespace SoftwareManager.Models
{
    /// <summary>
    /// 软件分类（config.json 的 categories）
    /// </summary>
    public class Category
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }
    }
}
