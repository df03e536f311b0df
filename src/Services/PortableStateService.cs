/*
 * Keeps a list of portable-app records in a JSON file under the user's local app data folder. Load
 * reads the file once and then hands back the same cached list. RecordInstalled and RemoveRecord
 * change that list in place and then write the whole list back through Save. IsRecorded and
 * GetRecordedVersion only read the cached list. Names are compared ignoring case in every lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 轻量级状态记录：为便携化的应用记录其名称、文件名、版本号与时间，
    /// 以便识别这类应用。
    /// 存于 %LocalAppData%\SoftwareManager\portable_state.json。
    /// </summary>
    public static class PortableStateService
    {
        /// <summary>
        /// One record as it is stored in the JSON array, with lower-case property names.
        /// InstalledAt uses local time.
        /// </summary>
        public class PortableEntry
        {
            [JsonProperty("name")]
            public string Name { get; set; } = "";

            [JsonProperty("fileName")]
            public string FileName { get; set; } = "";

            [JsonProperty("version")]
            public string Version { get; set; } = "";

            [JsonProperty("installedAt")]
            public DateTime InstalledAt { get; set; } = DateTime.Now;
        }

        /// <summary>
        /// Null means the file has not been loaded yet. Once it is set, every caller shares this
        /// one list and the file is not read again.
        /// </summary>
        private static List<PortableEntry> _cache = null;

        public static string StateFilePath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(localAppData, "SoftwareManager");
                // The folder is created here so that Save's WriteAllText has a folder to write
                // into.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return Path.Combine(dir, "portable_state.json");
            }
        }

        public static List<PortableEntry> Load()
        {
            // The cached list itself is returned, not a copy, so any change a caller makes to it
            // changes the stored state.
            if (_cache != null) return _cache;
            try
            {
                string path = StateFilePath;
                if (!File.Exists(path))
                {
                    _cache = new List<PortableEntry>();
                    return _cache;
                }
                string json = File.ReadAllText(path, Encoding.UTF8);
                // A file that holds only "null" deserializes to null, which becomes an empty list.
                _cache = JsonConvert.DeserializeObject<List<PortableEntry>>(json) ?? new List<PortableEntry>();
            }
            catch (JsonException)
            {
                // Malformed JSON is cached as empty, so the next Save replaces the file with only
                // the new entries.
                _cache = new List<PortableEntry>();
            }
            catch (Exception)
            {
                // A file that cannot be read now (e.g. briefly locked) is not cached, so the next
                // Load reads it again, and Save does not write over it.
                return new List<PortableEntry>();
            }
            return _cache;
        }

        private static void Save()
        {
            // Nothing has been loaded, so there is nothing to write.
            if (_cache == null) return;
            try
            {
                string json = JsonConvert.SerializeObject(_cache, Formatting.Indented);
                File.WriteAllText(StateFilePath, json, Encoding.UTF8);
            }
            catch (Exception)
            {
                // 写盘失败不影响主流程
            }
        }

        public static bool IsRecorded(string name)
        {
            var list = Load();
            return list.Exists(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void RecordInstalled(string name, string fileName, string version)
        {
            if (string.IsNullOrEmpty(name)) return;
            var list = Load();
            // Removing any entry with the same name before adding keeps one entry per name. For
            // example, recording "Foo" after "foo" leaves only the newer entry, and it moves to
            // the end of the list.
            list.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            list.Add(new PortableEntry
            {
                Name = name,
                FileName = fileName ?? "",
                Version = version ?? "",
                InstalledAt = DateTime.Now
            });
            Save();
        }

        public static void RemoveRecord(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Save runs only if something was removed.
            var removed = Load().RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) Save();
        }

        public static string GetRecordedVersion(string name)
        {
            var entry = Load().Find(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            // Returns "" both when no entry matches and when the stored version is null.
            return entry?.Version ?? "";
        }
    }
}
