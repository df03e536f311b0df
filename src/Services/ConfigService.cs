/*
 * Loads the application configuration JSON from a fixed, ordered list of mirror servers, falls
 * back to an embedded default, and checks for updates on the same servers. Automatic loading first
 * races all servers concurrently with a short timeout, then tries them one by one with a longer
 * one. A manual retry skips the race and allows longer timeouts and two attempts per server. All
 * requests share one static HttpClient, with per-call timeouts linked to an optional external
 * token. A successful fetch records the server root in CurrentServer and BaseUrl, which are then
 * used to rebase relative icon and download paths in the loaded config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SoftwareManager.Models;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    public class ConfigService
    {
        /// <summary>
        /// One client serves every instance and call; timeouts are applied per request through
        /// cancellation tokens in TryGetStringAsync.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Budgets in milliseconds: fast is per server in the concurrent race, slow is for the
        /// sequential fallback and update checks, and manual is for user-triggered retries, which
        /// also get ManualAttempts tries per server.
        /// </summary>
        private const int FastTimeoutMs = 1500;
        private const int SlowTimeoutMs = 5000;
        private const int ManualTimeoutMs = 6000;
        private const int ManualAttempts = 2;

        /// <summary>
        /// Order matters: index 0 is the primary server, used for DefaultConfigUrl and the initial
        /// BaseUrl, and later entries are labelled in logs as backups numbered by their index.
        /// </summary>
        private static readonly string[] _serverList;

        private const string UPDATE_FILE_NAME = "update.json";

        static ConfigService()
        {
            _httpClient = HttpClientDefaults.CreateWithServicePoint(10);
            _serverList = new[]
            {
                "https://www.mirror-a.example/rjgj",
                "https://soft.mirror-a.example/rjgj",
                "http://soft.mirror-b.example/rjgj/"
            };
            
            // Swallowing failures here lets the client stay usable without these headers instead
            // of making the type initializer throw.
            try
            {
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "SoftwareManager/1.0 (Windows NT; compatible)");
                _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            }
            catch { }
        }

        /// <summary>
        /// Returns the response body, or null on a non-success status, timeout, cancellation or any
        /// other exception, so callers only need to test for null or empty. The linked source
        /// cancels when either the caller's token fires or timeoutMs elapses, and GetAsync buffers
        /// the body under that token by default.
        /// </summary>
        private static async Task<string> TryGetStringAsync(string url, string serverName, int timeoutMs, CancellationToken externalToken = default)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken))
            {
                cts.CancelAfter(timeoutMs);
                try
                {
                    var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        Logger.Warn($"[加载配置] [{serverName}] 连接失败: HTTP {(int)response.StatusCode}");
                        return null;
                    }
                }
                catch (OperationCanceledException)
                {
                    // When the caller's token caused the cancellation, as when
                    // ProbeConcurrentAsync stops the losing probes, it returns null without
                    // logging; only the timer firing is reported as a timeout.
                    if (externalToken.IsCancellationRequested)
                    {
                        return null;
                    }
                    Logger.Warn($"[加载配置] [{serverName}] 连接超时({timeoutMs}ms)");
                    return null;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[加载配置] [{serverName}] 连接失败: {ex.GetType().Name}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Only validates: it returns false both for malformed JSON and for text that deserializes
        /// to null, such as "null". Callers discard the object and deserialize the JSON again
        /// later.
        /// </summary>
        private static bool TryParseConfigJson(string json, out AppConfig config)
        {
            try
            {
                config = JsonConvert.DeserializeObject<AppConfig>(json);
                return config != null;
            }
            catch
            {
                config = null;
                return false;
            }
        }

        /// <summary>
        /// Outcome of one probe or of a whole probing pass; Json is set only when Valid is true,
        /// and the overall-failure result carries no server fields.
        /// </summary>
        private class ConfigProbeResult
        {
            public bool Valid { get; set; }
            public string Json { get; set; }
            public string ServerName { get; set; }
            public string ServerConfigUrl { get; set; }
        }

        /// <summary>
        /// Requests config from every server at once and returns the first response that parses as
        /// config. The continuation turns any faulted, cancelled or unparseable outcome into an
        /// invalid result, so awaiting a completed task never throws here.
        /// </summary>
        private static async Task<ConfigProbeResult> ProbeConcurrentAsync(string[] servers, int timeoutMs)
        {
            Logger.Info($"[加载配置] 第一层：并发快速探测所有服务器（单服务器 {timeoutMs}ms）...");

            using (var raceCts = new CancellationTokenSource())
            {
                var probeTasks = servers.Select((server, idx) =>
                {
                    string serverName = idx == 0 ? "主服务器" : $"备用服务器{idx}";
                    Logger.Info($"[加载配置] 并发尝试 [{serverName}] (硬超时 {timeoutMs}ms)");
                    string serverConfigUrl = server + "/config.json";

                    return TryGetStringAsync(serverConfigUrl, serverName, timeoutMs, raceCts.Token)
                        .ContinueWith(t =>
                        {
                            if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                            {
                                if (TryParseConfigJson(t.Result, out _))
                                {
                                    return new ConfigProbeResult
                                    {
                                        Valid = true,
                                        Json = t.Result,
                                        ServerName = serverName,
                                        ServerConfigUrl = serverConfigUrl
                                    };
                                }
                                else
                                {
                                    Logger.Warn($"[加载配置] [{serverName}] 返回内容不是有效配置 JSON，忽略");
                                }
                            }
                            return new ConfigProbeResult
                            {
                                Valid = false,
                                ServerName = serverName,
                                ServerConfigUrl = serverConfigUrl
                            };
                        }, TaskScheduler.Default);
                }).ToArray();

                // Each pass awaits the next finished probe and removes it from the pending set.
                // Invalid results only shrink the set, so three servers need at most three passes.
                // For example, if server 2 answers invalid JSON first and server 0 answers valid
                // JSON next, the second pass returns server 0.
                while (probeTasks.Length > 0)
                {
                    var completed = await Task.WhenAny(probeTasks).ConfigureAwait(false);

                    probeTasks = probeTasks.Where(t => t != completed).ToArray();

                    var result = await completed.ConfigureAwait(false);

                    if (result.Valid)
                    {
                        Logger.Info($"[加载配置] [{result.ServerName}] 最先返回有效配置");
                        // Cancelling the race token aborts the requests still running; their
                        // TryGetStringAsync calls see the caller's token and return null without
                        // logging a timeout.
                        raceCts.Cancel();
                        return result;
                    }
                }
                Logger.Warn("[加载配置] 第一层并发快速探测全部失败");
                return new ConfigProbeResult { Valid = false };
            }
        }

        /// <summary>
        /// Tries the servers in list order, each up to attempts times, and returns the first valid
        /// config. With no external token, each request is bounded only by timeoutMs. For example,
        /// three servers at 6000 ms with 2 attempts can take about 36 s before failing. An attempts
        /// value below 1 skips every request.
        /// </summary>
        private static async Task<ConfigProbeResult> ProbeSequentialAsync(string[] servers, int timeoutMs, int attempts)
        {
            string attemptText = attempts > 1 ? $"，每服务器最多 {attempts} 轮" : "";
            Logger.Info($"[加载配置] 第一层全部失败，进入第二层顺序慢速重试（单服务器 {timeoutMs}ms{attemptText}）...");

            for (int idx = 0; idx < servers.Length; idx++)
            {
                string server = servers[idx];
                string serverName = idx == 0 ? "主服务器" : $"备用服务器{idx}";
                string serverConfigUrl = server + "/config.json";

                for (int attempt = 1; attempt <= attempts; attempt++)
                {
                    var json = await TryGetStringAsync(serverConfigUrl, serverName, timeoutMs).ConfigureAwait(false);

                    if (!string.IsNullOrEmpty(json))
                    {
                        if (TryParseConfigJson(json, out _))
                        {
                            return new ConfigProbeResult
                            {
                                Valid = true,
                                Json = json,
                                ServerName = serverName,
                                ServerConfigUrl = serverConfigUrl
                            };
                        }
                        else
                        {
                            Logger.Warn($"[加载配置] [{serverName}] 返回内容不是有效配置 JSON，忽略");
                        }
                    }
                }
            }
            Logger.Warn("[加载配置] 第二层顺序慢速重试全部失败");
            return new ConfigProbeResult { Valid = false };
        }

        /// <summary>
        /// Root of the server that last supplied data. It is null after falling back to the default
        /// config, which makes CategoryIconBaseUrl use BaseUrl instead.
        /// </summary>
        public string CurrentServer { get; private set; }

        public void SetServerUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                CurrentServer = url.TrimEnd('/') + "/";
                BaseUrl = CurrentServer;
            }
        }

        public string IconBaseUrl => BaseUrl.TrimEnd('/') + "/ico/";

        public string CategoryIconBaseUrl => (CurrentServer ?? BaseUrl).TrimEnd('/') + "/ico/png/";

        public static string DefaultConfigUrl => _serverList[0] + "/config.json";

        /// <summary>
        /// Replaced by each LoadConfigAsync call, after that call has finished adjusting it.
        /// </summary>
        public AppConfig Config { get; private set; }

        /// <summary>
        /// An explicit URL starting with "http" is fetched once; any other value triggers probing
        /// of the server list. Any failure yields the embedded default, with IsOfflineMode set and
        /// the brand title. The result then gets base URLs, absolute icon and download links, and a
        /// deduplicated category list that contains the catch-all entry.
        /// </summary>
        public async Task<AppConfig> LoadConfigAsync(string url = null, bool isManualRetry = false)
        {
            Logger.Info($"[LoadConfig] 开始加载配置, isManualRetry={isManualRetry}");

            string json = null;
            bool isNetworkError = false;

            if (!string.IsNullOrEmpty(url) && url.StartsWith("http"))
            {
                var timeout = isManualRetry ? ManualTimeoutMs : SlowTimeoutMs;
                json = await TryGetStringAsync(url, "指定URL", timeout).ConfigureAwait(false);
                if (json != null)
                {
                    if (TryParseConfigJson(json, out _))
                    {
                        CurrentServer = url.Substring(0, url.LastIndexOf('/'));
                        BaseUrl = CurrentServer;
                    }
                    else
                    {
                        Logger.Warn("[加载配置] 指定URL返回的内容不是有效配置 JSON");
                        json = null;
                        // Unparseable content is handled like a network failure, so the default
                        // config is used and offline mode is set.
                        isNetworkError = true;
                    }
                }
                else
                {
                    Logger.Warn("[加载配置] 配置加载失败: 超时或异常");
                    isNetworkError = true;
                }
            }
            else
            {
                Logger.Info("[加载配置] 跳过网络预检，直接尝试 HTTP 请求");

                ConfigProbeResult result = null;

                if (isManualRetry)
                {
                    // A manual retry goes straight to sequential probing: 6000 ms per request, 2
                    // attempts per server.
                    result = await ProbeSequentialAsync(_serverList, ManualTimeoutMs, ManualAttempts).ConfigureAwait(false);
                }
                else
                {
                    var raceResult = await ProbeConcurrentAsync(_serverList, FastTimeoutMs).ConfigureAwait(false);
                    if (raceResult != null && raceResult.Valid)
                    {
                        result = raceResult;
                    }
                    else
                    {
                        // If the race fails, one sequential pass at 5000 ms follows, so a total
                        // failure over three servers costs up to about 1.5 s plus 15 s.
                        result = await ProbeSequentialAsync(_serverList, SlowTimeoutMs, 1).ConfigureAwait(false);
                    }
                }

                if (result != null && result.Valid)
                {
                    json = result.Json;
                    CurrentServer = result.ServerConfigUrl.Substring(0, result.ServerConfigUrl.LastIndexOf('/'));
                    BaseUrl = CurrentServer;
                    Logger.Info($"[加载配置] [{result.ServerName}] 返回有效配置");
                    Logger.Info($"[加载配置] 服务器连接成功, json长度={json.Length}");
                    Logger.Info("[加载配置] 使用服务器配置（非默认）");
                }

                if (string.IsNullOrEmpty(json))
                {
                    Logger.Error("[加载配置] 所有服务器均无法连接或返回无效配置，使用默认配置");
                    isNetworkError = true;
                }
            }

            if (isNetworkError || string.IsNullOrEmpty(json))
            {
                json = GetDefaultConfig();
                // Clearing the server lets the BaseUrls step below keep the default config's own
                // list. If that list is empty, it falls back to BaseUrl, which still holds the
                // previous root or the primary server.
                CurrentServer = null;
            }

            // Only JSON that already passed TryParseConfigJson, or the embedded default, reaches
            // this line.
            Config = JsonConvert.DeserializeObject<AppConfig>(json);
            Config.IsOfflineMode = isNetworkError;
            
            if (isNetworkError)
            {
                Config.Title = GetBrandTitle();
            }

            Logger.Info($"[加载配置] 最终结果: IsOfflineMode={isNetworkError}, 分类数={Config.Categories?.Count ?? 0}, 软件数={Config.Software?.Count ?? 0}");

            // A fetched server replaces any BaseUrls list carried in the config; offline, the
            // config's own list is kept when it is non-empty.
            if (!string.IsNullOrEmpty(CurrentServer))
            {
                Config.BaseUrls = new[] { CurrentServer };
            }
            else if (Config.BaseUrls == null || Config.BaseUrls.Length == 0)
            {
                Config.BaseUrls = new[] { BaseUrl };
            }

            if (string.IsNullOrEmpty(Config.IconBaseUrl))
            {
                Config.IconBaseUrl = CategoryIconBaseUrl;
            }

            if (Config.Software != null)
            {
                foreach (var sw in Config.Software)
                {
                    if (!string.IsNullOrEmpty(sw.IconUrl) && !sw.IconUrl.StartsWith("http"))
                    {
                        sw.IconUrl = IconBaseUrl + sw.IconUrl.TrimStart('/');
                    }

                    if (!string.IsNullOrEmpty(sw.DownloadUrl) && !sw.DownloadUrl.StartsWith("http"))
                    {
                        sw.DownloadUrl = BaseUrl.TrimEnd('/') + "/" + sw.DownloadUrl.TrimStart('/');
                    }
                }
            }

            // With no categories supplied, they are built from the distinct non-empty Category
            // values of the software entries; with no software, an empty list is built.
            if (Config.Categories == null || Config.Categories.Count == 0)
            {
                var categories = Config.Software?.Select(s => s.Category)
                    .Where(c => !string.IsNullOrEmpty(c))
                    .Distinct()
                    .ToList();

                Config.Categories = new List<Category>();
                foreach (var catName in (categories ?? new List<string>()))
                {
                    Config.Categories.Add(new Category { Name = catName });
                }
            }

            // The catch-all entry is inserted at index 0 only when no category already has that
            // exact name, so an existing entry keeps its position.
            if (Config.Categories?.FirstOrDefault(c => c.Name == "全部") == null)
            {
                Config.Categories.Insert(0, new Category { Name = "全部" });
            }

            Logger.Info($"[LoadConfig] 配置加载完成, 分类={Config.Categories?.Count ?? 0}, 软件={Config.Software?.Count ?? 0}");

            // Removes null entries, unnamed entries and repeated names, keeping the first
            // occurrence by ordinal comparison. For example, [A, null, A, B] becomes [A, B]. The
            // list is replaced only when something was actually removed.
            if (Config.Categories != null && Config.Categories.Count > 0)
            {
                var seenCat = new HashSet<string>(StringComparer.Ordinal);
                var uniqueCats = new List<Category>();
                foreach (var cat in Config.Categories)
                {
                    if (cat != null && !string.IsNullOrEmpty(cat.Name) && seenCat.Add(cat.Name))
                    {
                        uniqueCats.Add(cat);
                    }
                }
                if (uniqueCats.Count != Config.Categories.Count)
                {
                    Config.Categories = uniqueCats;
                }
            }

            return Config;
        }

        /// <summary>
        /// Tries the servers in order, at 5000 ms each; the first one that returns an UpdateInfo
        /// with a non-empty Version wins. That server, with one trailing slash, becomes both
        /// BaseUrl and CurrentServer, which also affects later URL rebasing. Returns null if no
        /// server succeeds.
        /// </summary>
        public async Task<UpdateInfo> CheckUpdateAsync()
        {
            if (_serverList == null || _serverList.Length == 0)
            {
                return null;
            }

            for (int serverIndex = 0; serverIndex < _serverList.Length; serverIndex++)
            {
                var server = _serverList[serverIndex];
                if (string.IsNullOrEmpty(server)) continue;

                // Joins with exactly one slash whether or not the entry already ends in one.
                var updateUrl = server.EndsWith("/") ? server + UPDATE_FILE_NAME : server + "/" + UPDATE_FILE_NAME;

                // The handler catches deserialization exceptions from malformed update JSON so the
                // next server is still tried.
                try
                {
                    var json = await TryGetStringAsync(updateUrl, serverIndex == 0 ? "主服务器" : $"备用服务器{serverIndex}", SlowTimeoutMs).ConfigureAwait(false);
                    if (json != null)
                    {
                        var info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                        if (info != null && !string.IsNullOrEmpty(info.Version))
                        {
                            var effectiveServer = server.EndsWith("/") ? server : server + "/";
                            BaseUrl = effectiveServer;
                            CurrentServer = effectiveServer;
                            var serverName = serverIndex == 0 ? "主服务器" : $"备用服务器{serverIndex}";
                            Logger.Info("[检查更新] 使用 [" + serverName + "] 获取版本成功 v" + info.Version);
                            return info;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var serverName = serverIndex == 0 ? "主服务器" : $"备用服务器{serverIndex}";
                    Logger.Warn("[检查更新] 尝试 " + serverName + " 失败: " + ex.GetType().Name);
                }
            }
            Logger.Error("[检查更新] 所有服务器均未获取到版本信息");
            return null;
        }

        /// <summary>
        /// Reads update info from a caller-given URL without touching BaseUrl or CurrentServer.
        /// Returns null for an empty body, malformed JSON or a missing Version.
        /// </summary>
        public async Task<UpdateInfo> CheckUpdateFromJsonAsync(string url)
        {
            try
            {
                var json = await TryGetStringAsync(url, "指定update.json", SlowTimeoutMs).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                var info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                if (info == null || string.IsNullOrEmpty(info.Version))
                {
                    return null;
                }

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the embedded default without the URL rewriting or category fixes of
        /// LoadConfigAsync and marks it online; returns an empty AppConfig if parsing throws.
        /// </summary>
        public AppConfig GetDefaultConfigObject()
        {
            try
            {
                var app = JsonConvert.DeserializeObject<AppConfig>(GetDefaultConfig());
                app.IsOfflineMode = false;
                return app;
            }
            catch
            {
                return new AppConfig();
            }
        }

        private static string GetBrandTitle()
        {
            return "示例软件管家";
        }

        /// <summary>
        /// Embedded fallback with category definitions only; the software and recommended lists are
        /// empty, so offline mode shows no software.
        /// </summary>
        private string GetDefaultConfig()
        {
            return @"{
  ""title"": ""软件管家"",
  ""downloadComponent"": ""http"",
  ""aria2Connections"": 32,
  ""aria2ConnectionsConcurrent"": 10,
  ""categories"": [
    { ""name"": ""全部"", ""icon"": ""grid"", ""inRecommended"": false },
    { ""name"": ""常用软件"", ""icon"": ""star"", ""inRecommended"": false },
    { ""name"": ""全部软件"", ""icon"": ""grid"", ""inRecommended"": false },
    { ""name"": ""系统工具"", ""icon"": ""gear"", ""inRecommended"": false },
    { ""name"": ""影音播放"", ""icon"": ""play"", ""inRecommended"": false },
    { ""name"": ""办公学习"", ""icon"": ""document"", ""inRecommended"": false },
    { ""name"": ""网络应用"", ""icon"": ""globe"", ""inRecommended"": false },
    { ""name"": ""图像处理"", ""icon"": ""branch"", ""inRecommended"": false },
    { ""name"": ""安全防护"", ""icon"": ""shield"", ""inRecommended"": false },
    { ""name"": ""AI应用类"", ""icon"": ""ai"", ""inRecommended"": false }
  ],
  ""recommended"": [],
  ""software"": []
}";
        }

        /// <summary>
        /// Starts at the primary server without a trailing slash. The static constructor has set
        /// _serverList before any instance initializer runs.
        /// </summary>
        public string BaseUrl { get; private set; } = _serverList[0];
    }
}
