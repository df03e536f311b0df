using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 已安装软件检测：读取注册表卸载项（HKLM / HKCU，含 WOW6432Node）的 DisplayName 与 DisplayVersion。
    /// 扫描结果缓存，直到 forceRefresh。
    /// </summary>
    public static class InstalledDetectionService
    {
        private static readonly string[] UninstallPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        private static readonly object _lock = new object();
        private static List<KeyValuePair<string, string>> _entries;

        /// <summary>按软件名检测：DisplayName 相同或以软件名开头的卸载项的版本；没有返回 null</summary>
        public static string Detect(string name, bool forceRefresh = false)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            var entries = GetEntries(forceRefresh);
            var match = entries.FirstOrDefault(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
            if (match.Key == null)
                match = entries.FirstOrDefault(e => e.Key.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            return match.Value;
        }

        /// <summary>按关键字检测：DisplayName 包含关键字的卸载项的版本；没有返回 null</summary>
        public static string DetectByNameKeyword(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword)) return null;
            keyword = keyword.Trim();
            return GetEntries(false).FirstOrDefault(e => e.Key.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0).Value;
        }

        /// <summary>
        /// 从安装包文件名推断软件名关键字：去掉扩展名和 setup 一类的词，取版本号、平台之前的部分。
        /// 例如 "FastZip_2.1.0_setup.exe" → "FastZip"
        /// </summary>
        public static string ExtractInstallerNameKeyword(string installerPath)
        {
            if (string.IsNullOrEmpty(installerPath)) return null;
            string baseName = Regex.Replace(Path.GetFileNameWithoutExtension(installerPath),
                "setup|installer|install|安装程序|安装包", " ", RegexOptions.IgnoreCase);
            var words = new List<string>();
            foreach (string token in Regex.Split(baseName, @"[\s_\-\.\(\)\[\]]+"))
            {
                if (token.Length == 0) continue;
                if (char.IsDigit(token[0]) || Regex.IsMatch(token, @"^(v\d|x64$|x86$|win32$|win64$)", RegexOptions.IgnoreCase))
                    break;
                words.Add(token);
            }
            return words.Count == 0 ? null : string.Join(" ", words);
        }

        private static List<KeyValuePair<string, string>> GetEntries(bool forceRefresh)
        {
            lock (_lock)
            {
                if (forceRefresh || _entries == null)
                    _entries = Scan();
                return _entries;
            }
        }

        private static List<KeyValuePair<string, string>> Scan()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string path in UninstallPaths)
                {
                    try
                    {
                        using (RegistryKey key = root.OpenSubKey(path))
                        {
                            if (key == null) continue;
                            foreach (string subName in key.GetSubKeyNames())
                            {
                                using (RegistryKey entry = key.OpenSubKey(subName))
                                {
                                    string displayName = entry?.GetValue("DisplayName") as string;
                                    if (!string.IsNullOrWhiteSpace(displayName))
                                        list.Add(new KeyValuePair<string, string>(displayName.Trim(), entry.GetValue("DisplayVersion") as string));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"[安装检测] 读取注册表失败: {root.Name}\\{path}, {ex.GetType().Name}");
                    }
                }
            }
            return list;
        }
    }
}
