/*
 * Handles the form's self-update, local settings, downloader choice and startup chores. An update
 * check compares the server's version with the assembly version and shows or hides an upgrade
 * button in the status bar. An upgrade streams the new executable into the temp folder and writes
 * a batch script that waits for this process to end, copies the file over the running executable
 * and restarts it, after which the app exits. Config loading runs the rest in order: downloader
 * setup, category buttons, installed-software detection, display and desktop shortcuts, with an
 * empty offline config as the fallback on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;

namespace SoftwareManager
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Downloads the update while reporting progress both to the controls passed in and to the
        /// form's status label. When called from the UI thread, each await resumes on that thread,
        /// so controls are set directly here, unlike DownloadAndInstallUpdate, which marshals
        /// through Invoke. The two buttons stay disabled for the whole download and are enabled
        /// again only on a failure path; on success the application exits.
        /// </summary>
        private async void DownloadUpdateWithProgress(UpdateInfo info, Label statusLbl, ProgressBar progress, Button upgradeBtn, Button checkBtn, Form popup)
        {
            // An empty download URL stops the method before any button is disabled, so the
            // caller's UI stays usable.
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl))
            {
                statusLbl.Text = "下载地址无效";
                statusLbl.ForeColor = ColorDanger;
                return;
            }
            upgradeBtn.Enabled = false;
            checkBtn.Enabled = false;
            progress.Value = 0;
            progress.Visible = true;
            statusLbl.Text = "准备下载...";
            statusLbl.ForeColor = ColorWarning;
            _statusLabel.Text = statusLbl.Text;
            _statusLabel.ForeColor = ColorWarning;
            // The version is filtered to safe path characters, so each version gets its own file
            // name and a rerun of the same version overwrites the earlier file, because
            // FileMode.Create truncates it.
            string updatePath = Path.Combine(Path.GetTempPath(), "SoftwareManager_Update_" + SanitizeVersionForPath(info.Version) + ".exe");
            try
            {
                using (System.Net.Http.HttpClient client = CreateUpdateHttpClient())
                {
                    // ResponseHeadersRead returns once headers arrive, so the body is streamed in
                    // chunks instead of buffered in memory, which the progress loop relies on.
                    using (System.Net.Http.HttpResponseMessage response = await client.GetAsync(info.DownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status throws into the outer catch, which shows the
                        // failure and enables the buttons again.
                        response.EnsureSuccessStatusCode();
                        // Content-Length can be absent; then no percentage is shown during the
                        // loop and the bar jumps straight to 100 at the end.
                        long? totalBytes = response.Content.Headers.ContentLength;
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            using (FileStream fs = new FileStream(updatePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buffer = new byte[81920];
                                long downloaded = 0;
                                // Starting at MinValue makes the very first chunk report at once;
                                // after that reports are throttled to at most one every 100 ms to
                                // keep the UI responsive.
                                DateTime lastReport = DateTime.MinValue;
                                int read;
                                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fs.WriteAsync(buffer, 0, read);
                                    downloaded += read;
                                    if (totalBytes.HasValue)
                                    {
                                        // Percentage uses integer arithmetic on long values and is
                                        // clamped to 0..100 so a server that sends more bytes than
                                        // it declared cannot overflow the bar. Example: 5,242,880
                                        // of 10,485,760 bytes gives 50, shown as "50% (5.0MB /
                                        // 10.0MB)".
                                        int pct = Math.Min(100, Math.Max(0, (int)(downloaded * 100 / totalBytes.Value)));
                                        if ((DateTime.Now - lastReport).TotalMilliseconds > 100.0)
                                        {
                                            progress.Value = pct;
                                            string progressText = pct.ToString() + "% (" + (downloaded / 1024.0 / 1024.0).ToString("F1") + "MB / " + (totalBytes.Value / 1024.0 / 1024.0).ToString("F1") + "MB)";
                                            statusLbl.Text = "正在下载更新... " + progressText;
                                            _statusLabel.Text = "正在下载更新... " + progressText;
                                            _statusLabel.ForeColor = ColorWarning;
                                            lastReport = DateTime.Now;
                                        }
                                    }
                                }
                                progress.Value = 100;
                                statusLbl.Text = "下载完成,准备安装...";
                                statusLbl.ForeColor = ColorSuccess;
                                _statusLabel.Text = "";
                                _statusLabel.ForeColor = ColorTextSecondary;
                                // The installer launch has its own catch so that a launch failure
                                // leaves the downloaded file in place and tells the user its path,
                                // instead of reporting the download as failed.
                                try
                                {
                                    // The script sits in a fixed subfolder of temp, so each run
                                    // replaces the previous update.bat.
                                    string batchDir = Path.Combine(Path.GetTempPath(), "SoftwareManager_Update");
                                    Directory.CreateDirectory(batchDir);
                                    string currentExe = Application.ExecutablePath;
                                    string currentExeName = Path.GetFileName(currentExe);
                                    string batchPath = Path.Combine(batchDir, "update.bat");
                                    // Placeholders: {0} and {3} are the downloaded file, {1} and
                                    // {2} the running executable, {4} its bare file name. The
                                    // script polls once a second; find sets errorlevel 0 while the
                                    // image name is still listed, so it keeps looping until this
                                    // process has exited and the file can be overwritten. It then
                                    // copies, stops with a message if the copy fails, starts the
                                    // new executable, and deletes the download and itself (%~f0).
                                    string batchContent = string.Format(
                                        "@echo off\r\n" +
                                        "chcp 65001 > nul\r\n" +
                                        ":waitloop\r\n" +
                                        "timeout /t 1 /nobreak > nul\r\n" +
                                        "tasklist /FI \"IMAGENAME eq {4}\" 2>nul | find /I \"{4}\" > nul\r\n" +
                                        "if not errorlevel 1 goto waitloop\r\n" +
                                        "copy /Y \"{0}\" \"{1}\"\r\n" +
                                        "if errorlevel 1 (echo 更新失败,请检查权限 & exit /b 1)\r\n" +
                                        "start \"\" \"{2}\"\r\n" +
                                        "del \"{3}\"\r\n" +
                                        "del \"%~f0\"\r\n",
                                        updatePath, currentExe, currentExe, updatePath, currentExeName
                                    );
                                    // The script is written as UTF-8 with a byte order mark, and
                                    // chcp 65001 switches the console to UTF-8 so the non-ASCII
                                    // failure message prints correctly.
                                    File.WriteAllText(batchPath, batchContent, new System.Text.UTF8Encoding(true));
                                    var psi = new ProcessStartInfo
                                    {
                                        FileName = batchPath,
                                        CreateNoWindow = true,
                                        UseShellExecute = true,
                                        WindowStyle = ProcessWindowStyle.Hidden
                                    };
                                    // With UseShellExecute the runas verb asks for elevation,
                                    // which copying into a protected install folder may need. If
                                    // the prompt is refused or fails, Process.Start throws and the
                                    // script is started again without elevation; the copy may then
                                    // fail and the script exits with its error message.
                                    try
                                    {
                                        psi.Verb = "runas";
                                        Process.Start(psi);
                                    }
                                    catch
                                    {
                                        psi.Verb = "";
                                        Process.Start(psi);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("更新已下载到:\n" + updatePath + "\n\n启动安装器失败: " + ex.Message + "\n请手动运行安装程序。", "下载完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    upgradeBtn.Enabled = true;
                                    checkBtn.Enabled = true;
                                    return;
                                }
                                // The short pause lets the started script begin before the app
                                // exits; the script then sees the process gone and proceeds.
                                await Task.Delay(500);
                                Application.Exit();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                progress.Visible = false;
                statusLbl.Text = "下载失败: " + ex.Message;
                statusLbl.ForeColor = ColorDanger;
                _statusLabel.Text = statusLbl.Text;
                _statusLabel.ForeColor = ColorDanger;
                upgradeBtn.Enabled = true;
                checkBtn.Enabled = true;
            }
        }

        /// <summary>
        /// Runs from a fire-and-forget async void, so every exception is caught here and turned
        /// into status text rather than escaping to the caller.
        /// </summary>
        private async void CheckForUpdates()
        {
            _statusLabel.Text = "正在检查更新...";
            _statusLabel.ForeColor = ColorWarning;
            try
            {
                UpdateInfo info = await _configService.CheckUpdateAsync();
                // A missing version is treated as a failed check and also shown in a message box,
                // while a thrown exception only updates the status label.
                if (info == null || string.IsNullOrEmpty(info.Version))
                {
                    _statusLabel.Text = "检查更新失败:未获取到版本信息";
                    _statusLabel.ForeColor = ColorDanger;
                    MessageBox.Show("检查更新失败,请检查网络后重试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                string currentVersion = GetCurrentVersion();
                // Equal, older or unparsable server versions all take the up-to-date branch and
                // clear any upgrade button shown before.
                if (IsNewerVersion(info.Version, currentVersion))
                {
                    ShowNewVersionStatus(info);
                }
                else
                {
                    _statusLabel.Text = "当前已是最新版本(v" + currentVersion + ")";
                    _statusLabel.ForeColor = ColorSuccess;
                    HideNewVersionStatus();
                }
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "检查更新失败: " + ex.Message;
                _statusLabel.ForeColor = ColorDanger;
            }
        }

        private void ShowAboutDialog()
        {
            MessageBox.Show("软件管家 v" + GetCurrentVersion() + "\n\n一款简洁高效的软件管理工具\n\n© 2024 Software Manager", "关于", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private string GetCurrentVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        }

        private bool IsNewerVersion(string newVersion, string currentVersion)
        {
            try
            {
                Version vNew = new Version(newVersion);
                Version vCur = new Version(currentVersion);
                return vNew > vCur;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each download gets its own client with a 30-minute timeout instead of the 100-second
        /// default, so large installers on slow links are not cut off; the caller disposes it.
        /// </summary>
        private static System.Net.Http.HttpClient CreateUpdateHttpClient()
        {
            var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromMinutes(30.0);
            return client;
        }

        /// <summary>
        /// Keeps only letters, digits, '.', '-' and '_'. Example: "1.2.3 beta/x" becomes
        /// "1.2.3betax"; null becomes "", giving a file name with nothing after the underscore.
        /// </summary>
        private static string SanitizeVersionForPath(string version)
        {
            return new string((version ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_').ToArray());
        }

        /// <summary>
        /// Same download and handoff as DownloadUpdateWithProgress, but for the status-bar upgrade
        /// button. It runs on a thread-pool task, so every control change after the start goes
        /// through Invoke. The method returns at once; the upgrade button is hidden for the
        /// duration and shown again only when the download fails.
        /// </summary>
        private void DownloadAndInstallUpdate(UpdateInfo info)
        {
            _statusLabel.Text = "正在下载更新...";
            _statusLabel.ForeColor = ColorWarning;
            if (_statusUpgradeIcon != null)
            {
                _statusUpgradeIcon.Visible = false;
            }
            _statusUpgradeBtn.Visible = false;
            _statusProgressBar.Visible = true;
            _statusProgressBar.Value = 0;
            Task.Run(async () =>
            {
                // Same per-version temp path as the popup download, so both paths write to the
                // same file for a given version.
                string updatePath = Path.Combine(Path.GetTempPath(), "SoftwareManager_Update_" + SanitizeVersionForPath(info.Version) + ".exe");
                System.Net.Http.HttpClient updateHttpClient = CreateUpdateHttpClient();
                try
                {
                    using (System.Net.Http.HttpResponseMessage response = await updateHttpClient.GetAsync(info.DownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        long? totalBytes = response.Content.Headers.ContentLength;
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            using (FileStream fs = new FileStream(updatePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buffer = new byte[81920];
                                long downloaded = 0;
                                // Starting from Now means the first progress report waits 200 ms;
                                // reports are throttled to one per 200 ms to limit cross-thread
                                // Invoke calls.
                                DateTime lastProgressTime = DateTime.Now;
                                int read;
                                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fs.WriteAsync(buffer, 0, read);
                                    downloaded += read;
                                    if (totalBytes.HasValue && (DateTime.Now - lastProgressTime).TotalMilliseconds > 200.0)
                                    {
                                        // Percentage is clamped to 0..100 as in the popup
                                        // download; the text values are computed here on the
                                        // worker thread and only the assignments run inside
                                        // Invoke.
                                        int progress = Math.Min(100, Math.Max(0, (int)(downloaded * 100 / totalBytes.Value)));
                                        string current = (downloaded / 1024.0 / 1024.0).ToString("F1");
                                        string total = (totalBytes.Value / 1024.0 / 1024.0).ToString("F1");
                                        _statusLabel.Invoke((MethodInvoker)delegate
                                        {
                                            _statusLabel.Text = "正在下载更新... " + progress.ToString() + "% (" + current + "MB / " + total + "MB)";
                                            _statusLabel.ForeColor = ColorWarning;
                                        });
                                        if (_statusProgressBar != null)
                                        {
                                            _statusProgressBar.Invoke((MethodInvoker)delegate
                                            {
                                                _statusProgressBar.Value = progress;
                                            });
                                        }
                                        lastProgressTime = DateTime.Now;
                                    }
                                }
                            }
                        }
                    }
                    // Clears the status bar once the file is fully written and closed, before the
                    // install script is created.
                    _statusLabel.Invoke((MethodInvoker)delegate
                    {
                        _statusLabel.Text = "";
                        _statusLabel.ForeColor = ColorTextSecondary;
                        if (_statusUpgradeIcon != null)
                        {
                            _statusUpgradeIcon.Visible = false;
                        }
                        if (_statusUpgradeBtn != null)
                        {
                            _statusUpgradeBtn.Visible = false;
                        }
                        if (_statusProgressBar != null)
                        {
                            _statusProgressBar.Visible = false;
                        }
                    });
                    // Launch failures are handled separately so the downloaded file stays on disk
                    // and its path is shown for a manual run.
                    try
                    {
                        string batchDir = Path.Combine(Path.GetTempPath(), "SoftwareManager_Update");
                        Directory.CreateDirectory(batchDir);
                        string currentExe = Application.ExecutablePath;
                        string currentExeName = Path.GetFileName(currentExe);
                        string batchPath = Path.Combine(batchDir, "update.bat");
                        // Same script as the popup path: wait until this executable is no longer
                        // listed, copy {0} over {1}, start {2}, then delete {3} and the script
                        // itself.
                        string batchContent = string.Format(
                            "@echo off\r\n" +
                            "chcp 65001 > nul\r\n" +
                            ":waitloop\r\n" +
                            "timeout /t 1 /nobreak > nul\r\n" +
                            "tasklist /FI \"IMAGENAME eq {4}\" 2>nul | find /I \"{4}\" > nul\r\n" +
                            "if not errorlevel 1 goto waitloop\r\n" +
                            "copy /Y \"{0}\" \"{1}\"\r\n" +
                            "if errorlevel 1 (echo 更新失败,请检查权限 & exit /b 1)\r\n" +
                            "start \"\" \"{2}\"\r\n" +
                            "del \"{3}\"\r\n" +
                            "del \"%~f0\"\r\n",
                            updatePath, currentExe, currentExe, updatePath, currentExeName
                        );
                        File.WriteAllText(batchPath, batchContent, new System.Text.UTF8Encoding(true));
                        var psi = new ProcessStartInfo
                        {
                            FileName = batchPath,
                            CreateNoWindow = true,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        // Elevation is attempted first and dropped if Process.Start throws, for
                        // example when the user declines the prompt.
                        try
                        {
                            psi.Verb = "runas";
                            Process.Start(psi);
                        }
                        catch
                        {
                            psi.Verb = "";
                            Process.Start(psi);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("更新已下载到:\n" + updatePath + "\n\n启动安装器失败: " + ex.Message + "\n请手动运行安装程序。", "下载完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    // Exits after a short pause so the script is running when the process ends and
                    // its wait loop can proceed.
                    await Task.Delay(500);
                    Application.Exit();
                }
                catch (Exception ex)
                {
                    // On any download failure the progress bar is hidden and the upgrade icon and
                    // button return, so the user can retry.
                    _statusLabel.Invoke((MethodInvoker)delegate
                    {
                        _statusLabel.Text = "下载失败: " + ex.Message;
                        _statusLabel.ForeColor = ColorDanger;
                        if (_statusProgressBar != null)
                        {
                            _statusProgressBar.Visible = false;
                        }
                        if (_statusUpgradeIcon != null)
                        {
                            _statusUpgradeIcon.Visible = true;
                        }
                        _statusUpgradeBtn.Visible = true;
                    });
                }
                finally
                {
                    // The client is created outside a using block because it must outlive the try,
                    // so it is disposed here on every path.
                    updateHttpClient?.Dispose();
                }
            });
        }

        /// <summary>
        /// Stores the update info in _latestUpdateInfo for later use by the upgrade action and
        /// shows the version on the status-bar button. A null argument is handled like "no update"
        /// and clears that state.
        /// </summary>
        private void ShowNewVersionStatus(UpdateInfo info)
        {
            if (info == null)
            {
                HideNewVersionStatus();
                return;
            }
            _latestUpdateInfo = info;
            _statusLabel.Text = "发现新版本 v" + info.Version + ",可点击右侧按钮升级";
            _statusLabel.ForeColor = ColorPrimary;
            if (_statusUpgradeIcon != null)
            {
                _statusUpgradeIcon.Visible = true;
            }
            _statusUpgradeBtn.Text = "升级 v" + info.Version;
            _statusUpgradeBtn.Visible = true;
        }

        /// <summary>
        /// Clears the remembered update so nothing stale is acted on while the button is hidden.
        /// </summary>
        private void HideNewVersionStatus()
        {
            _latestUpdateInfo = null;
            if (_statusUpgradeIcon != null)
            {
                _statusUpgradeIcon.Visible = false;
            }
            _statusUpgradeBtn.Visible = false;
        }

        /// <summary>
        /// Same as HideNewVersionStatus but also puts back the normal status text, the current
        /// category and its software count, in place of the new-version notice.
        /// </summary>
        private void DismissNewVersionStatusForSession()
        {
            _latestUpdateInfo = null;
            if (_statusUpgradeIcon != null)
            {
                _statusUpgradeIcon.Visible = false;
            }
            _statusUpgradeBtn.Visible = false;
            if (_statusLabel != null)
            {
                int count = GetCategoryCount(_currentCategory);
                _statusLabel.Text = _currentCategory + " 已加载 " + count + " 个软件";
                _statusLabel.ForeColor = ColorSuccess;
            }
        }

        /// <summary>
        /// Shortcut name comes from the config title; a blank title or the default title is
        /// replaced by a fixed display name. The per-user desktop is always attempted; the shared
        /// public desktop only if that folder exists. Any exception is only logged, so startup
        /// continues.
        /// </summary>
        private void CreateShortcutOnAllDesktops()
        {
            try
            {
                string shortcutName = _config?.Title;
                if (string.IsNullOrWhiteSpace(shortcutName) || shortcutName == "软件管家")
                {
                    shortcutName = "小兵软件管家";
                }
                string exePath = Application.ExecutablePath;
                string iconPath = exePath;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                CreateShortcut(desktop, shortcutName, exePath, iconPath);
                string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (Directory.Exists(publicDesktop))
                {
                    CreateShortcut(publicDesktop, shortcutName, exePath, iconPath);
                }
                Logger.Info("[快捷方式] 已在桌面创建快捷方式: " + shortcutName);
            }
            catch (Exception ex)
            {
                Logger.Info("[快捷方式] 创建失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the WScript.Shell COM object through late binding, so no interop assembly is
        /// referenced. ",0" selects the first icon inside the executable, and the working directory
        /// is set to the executable's folder. Errors are logged with the target folder and
        /// swallowed.
        /// </summary>
        private void CreateShortcut(string directory, string name, string targetPath, string iconPath)
        {
            try
            {
                string lnkPath = Path.Combine(directory, name + ".lnk");
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(lnkPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                shortcut.IconLocation = iconPath + ",0";
                shortcut.Description = name;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                Logger.Info("[快捷方式] 创建失败 [" + directory + "]: " + ex.Message);
            }
        }

        /// <summary>
        /// Settings are a flat string-to-string JSON file in a temp subfolder. Each call reads the
        /// whole file, sets or replaces one key and writes it back, so two keys saved in turn both
        /// persist. Every error is swallowed, so a failed save has no visible effect.
        /// </summary>
        private void SaveLocalSetting(string key, string value)
        {
            try
            {
                string appDir = Path.Combine(Path.GetTempPath(), "BriviLinSoftware");
                if (!Directory.Exists(appDir))
                {
                    Directory.CreateDirectory(appDir);
                }
                string configPath = Path.Combine(appDir, "settings.json");
                Dictionary<string, string> settings = File.Exists(configPath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(configPath))
                    : new Dictionary<string, string>();
                settings[key] = value;
                File.WriteAllText(configPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns defaultValue when the file is missing, unreadable, not valid JSON, deserializes
        /// to null, or lacks the key.
        /// </summary>
        private string GetLocalSetting(string key, string defaultValue = "")
        {
            try
            {
                string appDir = Path.Combine(Path.GetTempPath(), "BriviLinSoftware");
                string configPath = Path.Combine(appDir, "settings.json");
                if (File.Exists(configPath))
                {
                    Dictionary<string, string> settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(configPath));
                    if (settings != null && settings.TryGetValue(key, out string value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Replaces the current downloader. The old one is unsubscribed before disposal so progress
        /// events are never handled twice, and the new one is subscribed last.
        /// </summary>
        private void InitializeDownloader(string component)
        {
            if (_downloadManager != null)
            {
                _downloadManager.ProgressChanged -= OnDownloadProgressChanged;
                _downloadManager.Dispose();
            }
            // Matching is case-insensitive; null, empty or unknown names fall through to the
            // HttpClient downloader.
            string mode = (component ?? "").ToLower();
            if (mode == "aria2")
            {
                Aria2Downloader aria2 = new Aria2Downloader();
                // Recommended connections win when positive, then the configured count, then 32.
                // Example: recommended 0 and configured 16 give 16; both 0 give 32.
                aria2.MaxConnections = (_config != null && _config.Aria2ConnectionsRecommended > 0)
                    ? _config.Aria2ConnectionsRecommended
                    : ((_config != null && _config.Aria2Connections > 0) ? _config.Aria2Connections : 32);
                _downloadManager = aria2;
            }
            else if (mode == "thunder")
            {
                _downloadManager = new ThunderDownloader();
            }
            else
            {
                _downloadManager = new HttpClientDownloader();
            }
            // Only a downloader that is an HttpClientDownloader gets the one-click install folder,
            // read from local settings and defaulting to Program Files (x86).
            HttpClientDownloader httpDl = _downloadManager as HttpClientDownloader;
            if (httpDl != null)
            {
                string defaultInstallPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                httpDl.OneClickInstallPath = GetLocalSetting("OneClickInstallPath", defaultInstallPath);
            }
            _downloadManager.ProgressChanged += OnDownloadProgressChanged;
        }

        /// <summary>
        /// Prefers the embedded logo and only reads icoPath if no resource is found. The icon is
        /// scaled into a new transparent square bitmap of targetSize, which the caller owns and
        /// must dispose. Returns null when no bytes are found or they are not a valid icon.
        /// </summary>
        private static Image LoadAppIcon(string icoPath, int targetSize)
        {
            byte[] iconBytes = TryLoadEmbeddedLogoBytes();
            if (iconBytes == null && icoPath != null && File.Exists(icoPath))
            {
                try
                {
                    iconBytes = File.ReadAllBytes(icoPath);
                }
                catch
                {
                }
            }
            if (iconBytes != null)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(iconBytes))
                    {
                        using (Icon originalIcon = new Icon(ms))
                        {
                            Bitmap bitmap = new Bitmap(targetSize, targetSize);
                            using (Graphics g = Graphics.FromImage(bitmap))
                            {
                                g.Clear(Color.Transparent);
                                g.DrawIcon(originalIcon, new Rectangle(0, 0, targetSize, targetSize));
                            }
                            return bitmap;
                        }
                    }
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Resource names are tried in order and the first that exists wins, so the 24-pixel icon
        /// is preferred, with and without the namespace prefix. Any error gives null.
        /// </summary>
        private static byte[] TryLoadEmbeddedLogoBytes()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                string[] resourceNames = new string[]
                {
                    "SoftwareManager.software_manager_logo_24.ico",
                    "software_manager_logo_24.ico",
                    "SoftwareManager.software_manager_logo.ico",
                    "software_manager_logo.ico"
                };
                foreach (string name in resourceNames)
                {
                    using (Stream stream = asm.GetManifestResourceStream(name))
                    {
                        if (stream != null)
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Checks the startup folder and up to four parent folders, five levels in all. At each
        /// level the 24-pixel file is preferred; null if none is found.
        /// </summary>
        private static string ResolveLogoPath()
        {
            DirectoryInfo dir = new DirectoryInfo(Application.StartupPath);
            for (int i = 0; i < 5 && dir != null; i++)
            {
                string[] names = new string[]
                {
                    "software_manager_logo_24.ico",
                    "software_manager_logo.ico"
                };
                foreach (string name in names)
                {
                    string full = Path.Combine(dir.FullName, name);
                    if (File.Exists(full))
                    {
                        return full;
                    }
                }
                dir = dir.Parent;
            }
            return null;
        }

        /// <summary>
        /// Builds one of three title-bar glyph buttons drawn by hand in Paint. NoFocusButton and
        /// TabStop false keep the button out of keyboard focus, and the captured isHot flag,
        /// toggled on enter and leave, switches the glyph to the primary text color.
        /// </summary>
        private Button CreateWindowControlButton(string iconType, int size, int y, int rightMargin, int indexFromRight, Color iconColor, Color hoverColor, Color activeColor, bool isCloseStyle)
        {
            NoFocusButton btn = new NoFocusButton();
            btn.Size = new Size(size, size);
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = Color.Transparent;
            btn.Cursor = Cursors.Hand;
            btn.TabStop = false;
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = hoverColor;
            btn.FlatAppearance.MouseDownBackColor = activeColor;
            btn.UseVisualStyleBackColor = false;
            // indexFromRight 0 is the leftmost of three buttons and 2 the rightmost, with 3 px
            // gaps. Example: Width 800, rightMargin 10, size 30 gives x = 694, 727 and 760; the
            // last ends at 790, which is Width minus rightMargin.
            btn.Location = new Point(Width - rightMargin - size * (3 - indexFromRight) - 3 * (2 - indexFromRight), y);
            // An unrecognized iconType leaves an empty glyph, so the button paints only its hover
            // background.
            string iconChar = "";
            if (iconType == "menu")
            {
                iconChar = "☰";
            }
            else if (iconType == "min")
            {
                iconChar = "—";
            }
            else if (iconType == "close")
            {
                iconChar = "✕";
            }
            float fontSize = (iconType == "min") ? 11f : 12f;
            bool isHot = false;
            btn.MouseEnter += delegate (object s, EventArgs e)
            {
                isHot = true;
                btn.Invalidate();
            };
            btn.MouseLeave += delegate (object s, EventArgs e)
            {
                isHot = false;
                btn.Invalidate();
            };
            // Font, brush and format are created and disposed on each paint; the glyph is centered
            // in the button's square.
            btn.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Font font = new Font("Segoe UI Symbol", fontSize, FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    using (SolidBrush brush = new SolidBrush(isHot ? ColorTextPrimary : iconColor))
                    {
                        using (StringFormat sf = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        })
                        {
                            g.DrawString(iconChar, font, brush, new RectangleF(0f, 0f, size, size), sf);
                        }
                    }
                }
            };
            return btn;
        }

        /// <summary>
        /// Applies a freshly loaded config in a fixed order: semaphores and the software list
        /// first, then portable states, titles and the downloader, before categories, detection and
        /// display use them. On any failure it switches to an offline config with an empty list, so
        /// the display code still runs with valid objects. isManualRetry is passed through to the
        /// config service.
        /// </summary>
        private async Task LoadConfigAsync(bool isManualRetry = false)
        {
            try
            {
                _config = await _configService.LoadConfigAsync(null, isManualRetry);
                ReinitializeSemaphores();
                _allSoftware = _config.Software ?? new List<SoftwareInfo>();
                RestorePortableStates(_allSoftware);
                Text = _config?.Title ?? "软件管家";
                if (_sidebarTitle != null)
                {
                    _sidebarTitle.Text = _config?.Title ?? "软件管家";
                }
                InitializeDownloader(_config?.DownloadComponent);
                List<Category> categories = _config?.Categories ?? new List<Category>();
                // Category buttons are rebuilt only when the category names changed, and the names
                // are stored afterwards for the next comparison; null categories are skipped.
                if (!CategoriesEqual(_lastBuiltCategories, categories))
                {
                    BuildCategoryButtons();
                    _lastBuiltCategories = (from c in categories
                                            where c != null
                                            select c.Name).ToList();
                }
                DetectInstalledSoftwareAsync();
                UpdateTitleLabel();
                HideLoadingPanel();
                FilterAndDisplay();
                // Shortcuts are created on every successful load, after the list is displayed.
                CreateShortcutOnAllDesktops();
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                _statusLabel.Text = "网络异常，请检查网络连接";
                _statusLabel.ForeColor = ColorDanger;
                _config = new AppConfig
                {
                    IsOfflineMode = true
                };
                _allSoftware = new List<SoftwareInfo>();
                Logger.Error($"[LoadConfig] HttpRequestException: {ex}");
                HideLoadingPanel();
                FilterAndDisplay();
            }
            catch (TaskCanceledException ex)
            {
                _statusLabel.Text = "网络请求超时，请检查网络连接";
                _statusLabel.ForeColor = ColorDanger;
                _config = new AppConfig
                {
                    IsOfflineMode = true
                };
                _allSoftware = new List<SoftwareInfo>();
                Logger.Error($"[LoadConfig] TaskCanceledException: {ex}");
                HideLoadingPanel();
                FilterAndDisplay();
            }
            catch (Exception ex)
            {
                Logger.Error($"[LoadConfig] 未知异常: {ex}");
                // Covers an HttpRequestException wrapped as the inner exception of another
                // exception, which still gets the network message instead of the raw text.
                if (ex is System.Net.Http.HttpRequestException ||
                    ex is TaskCanceledException ||
                    ex.InnerException is System.Net.Http.HttpRequestException)
                {
                    _statusLabel.Text = "网络异常，请检查网络连接";
                }
                else
                {
                    _statusLabel.Text = "加载失败: " + ex.Message;
                }
                _statusLabel.ForeColor = ColorDanger;
                _config = new AppConfig
                {
                    IsOfflineMode = true
                };
                _allSoftware = new List<SoftwareInfo>();
                HideLoadingPanel();
                FilterAndDisplay();
            }
        }

        /// <summary>
        /// Fills InstalledVersion and marks items Installed one at a time, synchronously. Items
        /// that are downloading, installing or portable are skipped. Each detection gets up to 3
        /// seconds, so the worst case is about 3 seconds per checked item.
        /// </summary>
        private void DetectInstalledSoftware()
        {
            if (_allSoftware == null || _allSoftware.Count == 0)
            {
                return;
            }
            int idx = 0;
            foreach (SoftwareInfo sw in _allSoftware)
            {
                idx++;
                if (sw.Status != SoftwareStatus.Downloading && sw.Status != SoftwareStatus.Installing && !sw.IsPortable)
                {
                    string installedVersion = null;
                    try
                    {
                        // A detection that outlasts the wait is left running; its result is
                        // ignored and the item keeps its current status.
                        Task<string> detectTask = Task.Run(() => InstalledDetectionService.Detect(sw.Name));
                        if (detectTask.Wait(3000))
                        {
                            installedVersion = detectTask.Result;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by Detect reaches here from Wait wrapped in an
                        // AggregateException; it is logged with the item's 1-based position and
                        // the loop goes on.
                        Logger.Error($"[DetectInstalledSoftware] [{idx}/{_allSoftware.Count}] 检测异常 {sw.Name}: {ex.Message}");
                    }
                    // Only a found version changes the item; an empty result never clears an
                    // earlier Installed status.
                    if (!string.IsNullOrEmpty(installedVersion))
                    {
                        sw.InstalledVersion = installedVersion;
                        sw.Status = SoftwareStatus.Installed;
                    }
                }
            }
        }
    }
}
