using Newtonsoft.Json;

namespace SoftwareManager.Models
{
    /// <summary>
    /// 装机必备条目（config.json 的 recommended）
    /// </summary>
    public class RecommendedItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("defaultChecked")]
        public bool DefaultChecked { get; set; }
    }
}
