/*
 * Downloads a software package over HTTP into a local folder, reports each step through the
 * ProgressChanged event, and can then run the installer and check what it did. DownloadAsync skips
 * the transfer when a local file already matches the expected MD5 or is judged complete. Otherwise
 * it registers a cancellation source under the software name and streams the body through
 * DownloadSingleAsync. If the primary attempt fails without a user cancel, it retries once on the
 * backup URL. CancelDownload and DownloadAsync share two concurrent maps keyed by software name:
 * the active cancellation sources, and cancel requests that arrived before any source existed.
 * RunInstaller starts the downloaded file, waits for it and its child processes, and then detects
 * the installed version again to decide the final status.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SoftwareManager.Models;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 内置HTTP下载服务
    /// </summary>
    public class HttpClientDownloader : IDownloader, IDisposable
    {
        /// <summary>
        /// Besides being the display name, this value is passed to AppLogger.LogDownload as the
        /// engine name on every download.
        /// </summary>
        public string Name { get { return "内置下载"; } }

        /// <summary>
        /// Raised synchronously on whatever thread calls OnProgress, which includes download
        /// continuations and the pool thread that runs RunInstaller, so UI subscribers must marshal
        /// calls to their own thread.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> ProgressChanged;

        private string _downloadDir;
        public string DownloadDir
        {
            get { return _downloadDir; }
            // Each assignment, including the one in the constructor, creates the folder if it is
            // missing; a null value throws from CreateDirectory.
            set
            {
                _downloadDir = value;
                if (!Directory.Exists(_downloadDir))
                {
                    Directory.CreateDirectory(_downloadDir);
                }
            }
        }
        /// <summary>
        /// Forwards both get and set to DownloadDir, so assigning through this name also creates
        /// the folder.
        /// </summary>
        public string DownloadDirectory { get { return DownloadDir; } set { DownloadDir = value; } }

        public string OneClickInstallPath { get; set; }

        /// <summary>
        /// Holds the cancellation source of each in-flight download, keyed by software name; the
        /// presence of a key also serves as the "already downloading" guard in DownloadAsync, so
        /// two items with the same Name share one slot.
        /// </summary>
        private ConcurrentDictionary<string, CancellationTokenSource> _downloads =
            new ConcurrentDictionary<string, CancellationTokenSource>();

        // 下载前取消的软件名集合（取消时如果还没注册 CancellationTokenSource，记录到此集合）
        private ConcurrentDictionary<string, byte> _preCancelled = new ConcurrentDictionary<string, byte>();

        public HttpClientDownloader()
        {
            // Assigning through the setter makes sure the default folder exists before the first
            // download.
            DownloadDir = DownloadUtils.GetDownloadDir();
        }

        private string GetLocalPath(SoftwareInfo software)
        {
            // The path comes from DownloadDir and the item's current DownloadUrl/FileName, so it
            // must be computed again after DownloadUrl is switched to the backup.
            return DownloadUtils.GetLocalSavePath(DownloadDir, software);
        }

        public async Task DownloadAsync(SoftwareInfo software)
        {
            // Convenience overload that always asks for the installer to run after a successful
            // download.
            await DownloadAsync(software, true);
        }

        /// <summary>
        /// Errors from the transfer itself are reported through ProgressChanged and software.Status
        /// instead of being thrown to the caller; only the steps before the try block can throw out
        /// of this method.
        /// </summary>
        public async Task DownloadAsync(SoftwareInfo software, bool autoRunInstaller)
        {
            if (string.IsNullOrEmpty(software.DownloadUrl))
            {
                // An empty URL only raises a Failed event; software.Status keeps its previous
                // value.
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "下载地址为空"
                });
                return;
            }

            // 已取消（下载前就点了取消）
            if (_preCancelled.TryRemove(software.Name, out _))
            {
                // TryRemove consumes the pending cancel flag, so the next DownloadAsync call for
                // the same name proceeds normally.
                software.Status = SoftwareStatus.Failed;
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "已取消下载，可重新点击「重新安装」按钮进行安装",
                    IsCancelled = true
                });
                return;
            }

            // 主备下载：主路径失败时尝试备用路径（DownloadUrl/FileName 可能被替换，记录原值）
            string originalDownloadUrl = software.DownloadUrl;
            // Both values are captured before any switch, and the backup branch compares the
            // current URL against the saved one, so the switch happens at most once per call.
            string originalFileName = software.FileName;

            AppLogger.LogDownload(software.Name, Name, software.DownloadUrl,
                string.IsNullOrEmpty(software.FileName) ? Path.GetFileName(new Uri(software.DownloadUrl).LocalPath) : software.FileName);

            // 检查本地是否已有下载好的文件
            string filePath = GetLocalPath(software);

            // 有MD5的用MD5比对（最准确）
            if (!string.IsNullOrEmpty(software.Md5))
            {
                // A null hash is treated as a mismatch, just like a different hash, so the code
                // goes on to download a fresh copy.
                string localMd5 = DownloadUtils.ComputeFileMd5(filePath);
                if (localMd5 != null && string.Equals(localMd5, software.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    // The file is reported as downloaded at 100%, but this path does not assign
                    // software.Status.
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Progress = 100,
                        Status = SoftwareStatus.Downloaded,
                        Message = "文件已存在(MD5匹配)，直接安装"
                    });

                    if (autoRunInstaller)
                    {
                        // The installer runs on a pool thread and is not awaited, so DownloadAsync
                        // returns before installation ends; RunInstaller reports its own outcome
                        // through events.
                        Task.Run(() => RunInstaller(software, filePath));
                    }
                    return;
                }
                // MD5 不匹配 → 文件不完整或被替换 → 继续下载
            }
            else if (DownloadUtils.IsLocalFileComplete(filePath, software.DownloadUrl))
            {
                // 本地文件完整 → 跳过重下，直接安装
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Progress = 100,
                    Status = SoftwareStatus.Downloaded,
                    Message = "文件已存在，直接安装"
                });

                if (autoRunInstaller)
                {
                    Task.Run(() => RunInstaller(software, filePath));
                }
                return;
            }

            // A repeated request for a name that already has an active source returns with no
            // event; this check comes after the local-file checks, so a complete file is still
            // reported and installed again.
            if (_downloads.ContainsKey(software.Name))
            {
                return; // 已在下载中
            }

            var cts = new CancellationTokenSource();
            // The source is registered before the second flag check. If CancelDownload runs in the
            // gap, either that check sees the flag or CancelDownload finds the source here, so the
            // cancel is never lost.
            _downloads[software.Name] = cts;

            // 如果有"下载前取消"记录，立即同步取消（避免竞态）
            if (_preCancelled.TryRemove(software.Name, out _))
            {
                // With the token already cancelled, the first GetAsync in DownloadSingleAsync
                // throws OperationCanceledException, which the outer handler reports as a user
                // cancel.
                cts.Cancel();
            }

            // This is the only place that sets Downloading on the item; the success path sets
            // Downloaded and the catch blocks set Failed.
            software.Status = SoftwareStatus.Downloading;

            try
            {
                try
                {
                    await DownloadSingleAsync(software, filePath, autoRunInstaller, cts.Token);
                }
                // A timeout of the HTTP client is also an OperationCanceledException; only the
                // user's cancel (the token) skips the backup URL.
                catch (Exception primaryEx) when (!cts.Token.IsCancellationRequested)
                {
                    // 主路径失败，如果有备用下载链接就切换
                    if (software.DownloadUrl == originalDownloadUrl &&
                        !string.IsNullOrEmpty(software.BackupDownloadUrl))
                    {
                        // The backup is tried only when the URL is still the original and a backup
                        // URL exists; otherwise the primary exception is rethrown to the outer
                        // handlers.
                        AppLogger.Log("[主备切换] " + software.Name +
                            " 主路径下载失败，准备切备用路径。主URL=" +
                            AppLogger.EncodeUrl(originalDownloadUrl) +
                            ", 备URL=" + AppLogger.EncodeUrl(software.BackupDownloadUrl) +
                            ", 错误=" + primaryEx.Message);
                        // This changes the shared SoftwareInfo, and DownloadUrl stays on the
                        // backup after this call returns, whether the backup succeeds or fails.
                        software.DownloadUrl = software.BackupDownloadUrl;
                        software.FileName = originalFileName;
                        // The save path is derived from DownloadUrl, so it is computed again for
                        // the backup URL.
                        string backupFilePath = GetLocalPath(software);
                        // An exception thrown inside this catch block escapes the inner try and is
                        // handled by the outer catches, so a failed backup is reported with the
                        // backup's error message.
                        await DownloadSingleAsync(software, backupFilePath, autoRunInstaller, cts.Token);
                        return;
                    }
                    throw;
                }
            }
            catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
            {
                // An OperationCanceledException that arrives while the token is unset skips this
                // block and is reported by the generic handler below as an ordinary failure.
                software.Status = SoftwareStatus.Failed;
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "已取消下载，可重新点击「重新安装」按钮进行安装",
                    IsCancelled = true
                });
            }
            catch (Exception ex)
            {
                // This handler receives HTTP status errors from EnsureSuccessStatusCode, the MD5
                // mismatch from DownloadSingleAsync, and rethrown primary errors that had no
                // backup URL.
                software.Status = SoftwareStatus.Failed;
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "下载失败: " + ex.Message
                });
            }
            finally
            {
                // 确保即使异常也清理
                _downloads.TryRemove(software.Name, out _);
                // Clearing the flag here discards a CancelDownload that arrived during this run,
                // so it cannot cancel the next attempt.
                _preCancelled.TryRemove(software.Name, out _);
                // The source is disposed only after it has been removed from the map, so new
                // lookups no longer find it.
                cts.Dispose();
            }
        }

        /// <summary>清除下载前取消标记（下次重装时调用）</summary>
        public void ClearPreCancel(string softwareName)
        {
            // Only clears a pending flag; a download that is already running is not affected.
            _preCancelled.TryRemove(softwareName, out _);
        }

        private async Task DownloadSingleAsync(SoftwareInfo software, string filePath,
            bool autoRunInstaller, CancellationToken token)
        {
            OnProgress(new DownloadProgressEventArgs
            {
                SoftwareName = software.Name,
                Status = SoftwareStatus.Downloading,
                Progress = 0,
                Message = "正在连接服务器..."
            });
            // ResponseHeadersRead lets GetAsync return once the headers arrive, so the body is
            // streamed chunk by chunk instead of being buffered in memory; the same token covers
            // the request and each read and write below.
            using (var response = await DownloadUtils.SharedHttpClient.GetAsync(software.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead, token))
            {
                // A non-success status throws HttpRequestException before the file is opened, so
                // an existing file at the path is left untouched, and the backup path in
                // DownloadAsync can run.
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length; progress then stays at 0 until the completion event.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                long receivedBytes = 0;
                var buffer = new byte[81920];
                var sw = Stopwatch.StartNew();
                long lastReceived = 0;

                // FileMode.Create truncates any earlier partial file at this path, so each attempt
                // starts from byte 0 rather than resuming. FileShare.None blocks other writers,
                // and the final true requests asynchronous I/O with the same 80 KB buffer size.
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write,
                    FileShare.None, buffer.Length, true))
                {
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                        receivedBytes += bytesRead;

                        // The multiplication is done in long before the division. For example,
                        // 500,000 of 2,000,000 bytes gives 50,000,000 / 2,000,000 = 25.
                        int progress = totalBytes > 0 ? (int)(receivedBytes * 100 / totalBytes) : 0;
                        string speedText = "";
                        double elapsed = sw.Elapsed.TotalSeconds;
                        // Speed is measured over a window of at least 0.5 s. For example,
                        // 1,048,576 bytes in 0.8 s gives 1,310,720 bytes/s for FormatSpeed. Events
                        // inside a window carry an empty SpeedText.
                        if (elapsed > 0.5)
                        {
                            speedText = DownloadUtils.FormatSpeed((receivedBytes - lastReceived) / elapsed);
                            lastReceived = receivedBytes;
                            sw.Restart();
                        }

                        // One event is raised per read, so a large file produces thousands of
                        // events.
                        OnProgress(new DownloadProgressEventArgs
                        {
                            SoftwareName = software.Name,
                            Progress = progress,
                            ReceivedBytes = receivedBytes,
                            TotalBytes = totalBytes,
                            SpeedText = speedText,
                            Status = SoftwareStatus.Downloading
                        });
                    }

                    sw.Stop();
                }

                // 有MD5的下载完成后比对，不匹配则不安装
                if (!string.IsNullOrEmpty(software.Md5))
                {
                    // The hash is computed after the using block has closed the file stream, so
                    // every written byte is on disk.
                    string downloadedMd5 = DownloadUtils.ComputeFileMd5(filePath);
                    if (downloadedMd5 == null ||
                        !string.Equals(downloadedMd5, software.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        // The rejected file is deleted so that the next DownloadAsync does not
                        // treat it as present; a failed delete is ignored, and the exception still
                        // starts the backup attempt when the primary download was the one that
                        // failed.
                        try { File.Delete(filePath); } catch { }
                        throw new InvalidDataException("文件校验失败(MD5不匹配)");
                    }
                }

                software.Status = SoftwareStatus.Downloaded;
                software.Progress = 100;

                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Progress = 100,
                    Status = SoftwareStatus.Downloaded,
                    Message = "下载完成"
                });

                if (autoRunInstaller)
                {
                    // filePath is the path actually written, which after a switch is the backup
                    // path.
                    Task.Run(() => RunInstaller(software, filePath));
                }
            }
        }

        /// <summary>
        /// 取消下载。如果下载还没开始（DownloadAsync 还没注册 CTS），
        /// 也会记录到预取消集合中，下次 DownloadAsync 会检查并直接取消。
        /// </summary>
        public void CancelDownload(string softwareName)
        {
            // 先记录下载前取消意图（处理竞态条件）
            _preCancelled[softwareName] = 1;

            // 如果下载已在进行中，直接取消
            if (_downloads.TryGetValue(softwareName, out var cts))
            {
                // Cancel only signals the token; the running download stops at its next awaited
                // request, read or write and ends through the cancel handler in DownloadAsync,
                // whose finally also clears the flag set above.
                cts.Cancel();
            }
        }

        public void OpenDownloadDir()
        {
            // A folder that does not exist is skipped without any message.
            if (Directory.Exists(DownloadDir))
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = DownloadDir, UseShellExecute = true });
        }

        public void RunInstaller(SoftwareInfo software, string filePath)
        {
            // Every run appends to one shared log file in the temp folder, so entries from
            // successive installs accumulate.
            string logFile = Path.Combine(Path.GetTempPath(), "SoftwareManager_install.log");
            FileHelper.AppendAllText(logFile, string.Format("[{0:HH:mm:ss}] RunInstaller START: {1} filePath={2}\n",
                DateTime.Now, software.Name, filePath));
            try
            {
                // 安装前保存旧版本号（用于升级模式判断）
                string oldVersion = software.InstalledVersion;
                // Both values are captured before anything is changed, so every failure branch
                // below can restore the state from before the install.
                bool wasUpgrade = software.IsUpgrade;

                if (software.IsPortable)
                {
                    // 绿色软件：直接启动，不等退出
                    FileHelper.AppendAllText(logFile, "  [绿色软件] 直接启动，不等退出\n");
                    var startPsi = new ProcessStartInfo { FileName = filePath, UseShellExecute = true };
                    try { Process.Start(startPsi); } catch (Exception ex)
                    {
                        FileHelper.AppendAllText(logFile, "  [绿色软件] 启动失败: " + ex.Message + "\n");
                    }
                    // A launch error above is only logged; the item is still marked installed and
                    // recorded with this version, or with the fallback text when Version is null.
                    var portableVer = software.Version ?? "已下载";
                    software.InstalledVersion = portableVer;
                    software.Status = SoftwareStatus.Installed;
                    // 记录绿色软件安装状态到本地文件（不依赖 Shell 检测）
                    try { PortableStateService.RecordInstalled(software.Name, software.FileName, portableVer); } catch { }
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Installed,
                        Message = "已下载并启动"
                    });
                    return;
                }

                software.Status = SoftwareStatus.Installing;
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Installing,
                    Message = "正在安装..."
                });

                // The working directory is set to the installer's own folder, so the installer
                // resolves relative paths against that folder.
                var psi = new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(filePath)
                };

                using Process proc = Process.Start(psi);
                int exitCode = 0;
                // Process.Start can return null when no new process is started; the whole result
                // check is then skipped and no further event is raised.
                if (proc != null)
                {
                    proc.WaitForExit();
                    // The root installer may exit while child processes it started are still
                    // running, so the wait continues for up to 5 minutes until those children end.
                    WaitForProcessTreeExit(proc.Id, TimeSpan.FromMinutes(5));
                    exitCode = proc.ExitCode;
                    FileHelper.AppendAllText(logFile,
                        string.Format("[{0:HH:mm:ss}] {1} exitCode={2} oldVer={3} isUpgrade={4}\n",
                            DateTime.Now, software.Name, exitCode, oldVersion, wasUpgrade));

                    // A non-zero exit code restores the state from before the install: the old
                    // version for an upgrade, or not installed for a fresh install.
                    if (exitCode != 0)
                    {
                        // 安装程序非正常退出 → 恢复状态
                        if (wasUpgrade)
                        {
                            software.InstalledVersion = oldVersion;
                            software.Status = SoftwareStatus.Installed;
                        }
                        else
                        {
                            software.InstalledVersion = null;
                            software.Status = SoftwareStatus.NotInstalled;
                        }
                        OnProgress(new DownloadProgressEventArgs
                        {
                            SoftwareName = software.Name,
                            Status = software.Status,
                            Message = wasUpgrade ? "升级已取消" : "安装已取消，可重新安装"
                        });
                        return;
                    }

                    // 升级或安装：都重新检测实际版本
                    Thread.Sleep(1500);
                    // forceRefresh asks Detect for a fresh result, so a version cached before the
                    // installer ran is not reported back.
                    string detectedVer = InstalledDetectionService.Detect(software.Name, forceRefresh: true);
                    string sameVerStr = IsSameVersion(detectedVer, oldVersion) ? "true" : "false";
                    string detLogMsg = "  detectedVer=" + (detectedVer ?? "null") + " IsSameVersion=" + sameVerStr + Environment.NewLine;
                    FileHelper.AppendAllText(logFile, detLogMsg);

                    // For example, with oldVersion "1.0", a detected "1.0.0" counts as the same
                    // version, so the install is treated as not done; a detected "1.1" counts as
                    // success and becomes InstalledVersion.
                    if (!string.IsNullOrEmpty(detectedVer))
                    {
                        // 检测到版本
                        if (IsSameVersion(detectedVer, oldVersion))
                        {
                            // 版本未变 → 安装/升级未完成 → 恢复状态
                            software.InstalledVersion = oldVersion;
                            software.Status = SoftwareStatus.Installed;
                            OnProgress(new DownloadProgressEventArgs
                            {
                                SoftwareName = software.Name,
                                Status = SoftwareStatus.Installed,
                                Message = wasUpgrade ? "升级已取消，可重新升级" : "安装已取消，可重新安装"
                            });
                        }
                        else
                        {
                            // 版本已变 → 安装/升级完成
                            software.InstalledVersion = detectedVer;
                            software.Status = SoftwareStatus.Installed;
                            OnProgress(new DownloadProgressEventArgs
                            {
                                SoftwareName = software.Name,
                                Status = SoftwareStatus.Installed,
                                Message = "安装完成"
                            });
                        }
                    }
                    else if (wasUpgrade)
                    {
                        // 升级模式：安装程序退出了但未检测到新版本 → 安装/升级未完成 → 恢复状态
                        software.InstalledVersion = oldVersion;
                        software.Status = SoftwareStatus.Installed;
                        OnProgress(new DownloadProgressEventArgs
                        {
                            SoftwareName = software.Name,
                            Status = SoftwareStatus.Installed,
                            Message = "升级未完成，可重新升级"
                        });
                    }
                    else
                    {
                        // 安装模式：安装程序退出了但未检测到 → 安装/升级未完成 → 恢复状态
                        software.InstalledVersion = null;
                        software.Status = SoftwareStatus.NotInstalled;
                        OnProgress(new DownloadProgressEventArgs
                        {
                            SoftwareName = software.Name,
                            Status = SoftwareStatus.NotInstalled,
                            Message = "未检测到安装，可重新安装"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // software.Status is not updated here, so it keeps the value it had when the
                // exception was thrown, while the event reports Failed.
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "安装失败: " + ex.Message
                });
            }
        }

        private static bool IsSameVersion(string a, string b)
        {
            // The aria2 engine's rule: only whole trailing "0" parts are dropped, so 1.0 equals 1
            // but 1.10 does not equal 1.1.
            return Aria2Downloader.IsSameVersion(a, b);
        }

        /// <summary>安装进程退出后，继续轮询直到进程树内所有进程（孙子进程）退出</summary>
        private static void WaitForProcessTreeExit(int rootPid, TimeSpan timeout)
        {
            // Polls every 400 ms, so a 5-minute timeout allows about 750 checks before the method
            // gives up and returns silently.
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (!HasActiveDescendant(rootPid)) break;
                Thread.Sleep(400);
            }
        }

        /// <summary>
        /// Walks the process tree recursively with a WMI query at each level; children still list
        /// the exited root as their parent, so the tree is found after the root exits. Any WMI
        /// error reports no descendants, which ends the wait.
        /// </summary>
        private static bool HasActiveDescendant(int parentPid)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    string.Format("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {0}", parentPid)))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        int childPid = Convert.ToInt32(obj["ProcessId"]);
                        bool alive;
                        try
                        {
                            using (Process p = Process.GetProcessById(childPid))
                                alive = !p.HasExited;
                        }
                        catch (ArgumentException) { alive = false; }
                        if (alive) return true;
                        // The children of a dead process are still searched, because a grandchild
                        // can outlive its parent.
                        if (HasActiveDescendant(childPid)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private void OnProgress(DownloadProgressEventArgs e)
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot cause a NullReferenceException.
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Cancels and disposes every registered source and empties the map; pending pre-cancel
        /// flags are kept.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in _downloads)
            {
                kvp.Value.Cancel();
                kvp.Value.Dispose();
            }
            _downloads.Clear();
        }
    }
}
