/*
 * Downloads software packages by running an aria2c executable as a hidden child process, turns its
 * console output into ProgressChanged events and, when asked, launches the downloaded installer
 * and checks through InstalledDetectionService which version ended up installed. DownloadAsync is
 * the entry point: on a pool thread it may skip the transfer when a local file's MD5 matches, then
 * calls DownloadSync for the primary URL and, if that fails and a backup URL exists, again for the
 * backup. The running aria2c processes in _tasks and the cancel marks in _cancelled are both keyed
 * by software name and shared with CancelDownload, so a cancel works whether it arrives before or
 * during the transfer. DownloadSync turns such a cancel into an OperationCanceledException, and
 * every other outcome, including install results, reaches callers through ProgressChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SoftwareManager.Models;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// Implements IDownloader with one aria2c process per active download; several downloads can
    /// run at once, but two with the same software name share the same _tasks and _cancelled
    /// entries.
    /// </summary>
    public class Aria2Downloader : IDownloader, IDisposable
    {
        /// <summary>
        /// Name of the embedded resource and the file name it is extracted under; both go to
        /// EmbeddedResourceHelper.Extract only when EnginePreloader has not already supplied a
        /// path.
        /// </summary>
        private const string ARIA2_RESOURCE = "SoftwareManager.aria2cx86.exe";
        private const string ARIA2_EXE = "aria2cx86.exe";

        /// <summary>
        /// Cached path of the aria2c executable; once non-null it is returned without further
        /// checks, while a null value makes GetAria2Path try again on the next call.
        /// </summary>
        private string _aria2Path;
        private string _downloadDir;
        /// <summary>
        /// Label passed to AppLogger.LogDownload to identify which downloader handled a request.
        /// </summary>
        public string Name => "Aria2 下载";
        public string DownloadDirectory
        {
            get => _downloadDir;
            set => _downloadDir = value;
        }
        public event EventHandler<DownloadProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Passed to aria2c as -x; zero or a negative value is replaced by 32 when the arguments
        /// are built.
        /// </summary>
        public int MaxConnections { get; set; } = 32;

        /// <summary>
        /// Maps software name to the running aria2c process. DownloadSync adds the entry after the
        /// process starts, and whichever of CancelDownload or DownloadSync removes it first decides
        /// how the run ends, because DownloadSync treats a missing entry as proof that
        /// CancelDownload killed the process.
        /// </summary>
        private readonly ConcurrentDictionary<string, Process> _tasks
            = new ConcurrentDictionary<string, Process>();

        /// <summary>
        /// Cancel marks keyed by software name, used as a set (the byte value carries nothing).
        /// CancelDownload sets a mark even when no process is tracked yet, DownloadSync consumes it
        /// after the process ends, and ProcessAria2Line checks it to stop sending progress once a
        /// cancel is requested.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _cancelled
            = new ConcurrentDictionary<string, byte>();

        /// <summary>已记录首次进度的软件集合</summary>
        private readonly ConcurrentDictionary<string, byte> _firstProgressLogged = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Serializes only the extraction in GetAria2Path, so two downloads starting together do
        /// not extract the executable twice.
        /// </summary>
        private readonly object _lock = new object();

        public Aria2Downloader()
        {
            // The directory is only read here; DownloadSync creates it right before aria2c needs
            // it.
            _downloadDir = DownloadUtils.GetDownloadDir();
        }

        /// <summary>
        /// 确保 aria2c 可用（自动提取嵌入资源）
        /// </summary>
        private string GetAria2Path()
        {
            // Fast path without the lock: a path already resolved is reused. A thread that misses
            // a concurrent write falls through to the locked check below, where the second check
            // returns the stored path.
            if (_aria2Path != null)
                return _aria2Path;

            // 优先使用预热阶段已提取好的路径
            if (!string.IsNullOrEmpty(EnginePreloader.Aria2Path))
            {
                // A path already prepared by EnginePreloader is cached, and no extraction happens.
                _aria2Path = EnginePreloader.Aria2Path;
                return _aria2Path;
            }

            // Second check inside the lock: a thread that waited here while another extracted the
            // file returns that result instead of extracting again.
            lock (_lock)
            {
                if (_aria2Path != null)
                    return _aria2Path;

                try
                {
                    var sw = Stopwatch.StartNew();
                    _aria2Path = EmbeddedResourceHelper.Extract(ARIA2_RESOURCE, ARIA2_EXE);
                    AppLogger.Log($"[Aria2Download] GetAria2Path 获取耗时 {sw.ElapsedMilliseconds}ms，路径={_aria2Path}");
                }
                catch (Exception ex)
                {
                    // This failure event has no SoftwareName because extraction is not tied to one
                    // download; the caller still gets a null path and sends its own named failure.
                    OnProgress(new DownloadProgressEventArgs
                    {
                        Status = SoftwareStatus.Failed,
                        Message = $"释放下载组件失败: {ex.Message}"
                    });
                }

                // Null after a failed extraction, which DownloadSync reports as the component not
                // being ready; the next call retries because the cache stays null.
                return _aria2Path;
            }
        }

        private string GetLocalPath(SoftwareInfo software)
        {
            return DownloadUtils.GetLocalSavePath(_downloadDir, software);
        }

        public Task DownloadAsync(SoftwareInfo software)
        {
            return DownloadAsync(software, true);
        }

        /// <summary>
        /// Runs the whole download-then-install sequence on a pool thread and returns that task.
        /// Ordinary download failures are reported as events, but a cancel thrown by DownloadSync
        /// as OperationCanceledException leaves through the returned task, and in that case no
        /// backup attempt is made.
        /// </summary>
        public Task DownloadAsync(SoftwareInfo software, bool autoRunInstaller)
        {
            return Task.Run(() =>
            {
                // A cancel mark left from an earlier run does not apply to this one.
                _cancelled.TryRemove(software.Name, out _);
                // A missing URL ends the task with one Failed event, before anything is written to
                // the download log.
                if (string.IsNullOrEmpty(software.DownloadUrl))
                {
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Failed,
                        Message = "下载地址为空"
                    });
                    return;
                }

                // Kept so the fields can be restored after the backup attempt temporarily
                // overwrites them on the shared SoftwareInfo object.
                string originalDownloadUrl = software.DownloadUrl;
                string originalFileName = software.FileName;

                // With no FileName, the logged name is the last segment of the URL's path, the
                // same fallback used for the backup URL below.
                AppLogger.LogDownload(software.Name, this.Name, software.DownloadUrl,
                    string.IsNullOrEmpty(software.FileName) ? Path.GetFileName(new Uri(software.DownloadUrl).LocalPath) : software.FileName);

                string filePath = GetLocalPath(software);

                // MD5 校验：如果本地文件已存在且 MD5 匹配，跳过下载
                if (!string.IsNullOrEmpty(software.Md5))
                {
                    // A null result is treated as no usable local file, so the download goes
                    // ahead; without a configured hash this whole check is skipped.
                    string existingMd5 = DownloadUtils.ComputeFileMd5(filePath);
                    // The hex strings compare case-insensitively, so an uppercase configured hash
                    // still matches a lowercase computed one.
                    if (existingMd5 != null && string.Equals(existingMd5, software.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        OnProgress(new DownloadProgressEventArgs
                        {
                            SoftwareName = software.Name,
                            Progress = 100,
                            Status = SoftwareStatus.Downloaded,
                            Message = "文件已存在(MD5匹配)，直接安装"
                        });

                        if (autoRunInstaller)
                        {
                            RunInstaller(software, filePath);
                        }
                        return;
                    }

                    // A local file whose hash differs is removed before aria2c starts; otherwise
                    // aria2c's -c option would continue from that file instead of starting over.
                    // Delete errors are ignored, and the download proceeds against whatever is
                    // left.
                    if (existingMd5 != null && File.Exists(filePath))
                    {
                        try { File.Delete(filePath); } catch { }
                    }
                }

                // 主路径下载（有备用时不发送失败事件）
                bool hasBackup = !string.IsNullOrEmpty(software.BackupDownloadUrl);
                // With a backup URL configured, a primary failure stays silent, so the user sees a
                // failure event only when the backup fails too.
                bool success = DownloadSync(software, filePath, autoRunInstaller, suppressFailureEvent: hasBackup);

                if (!success && hasBackup)
                {
                    // 主路径失败 → 记录并切换到备用路径
                    AppLogger.Log($"[主备切换] {software.Name} 主路径下载失败，准备切备用路径。主URL={AppLogger.EncodeUrl(originalDownloadUrl)}, 备URL={AppLogger.EncodeUrl(software.BackupDownloadUrl)}");
                    // DownloadSync and GetLocalPath read the URL and file name from the
                    // SoftwareInfo object, so the backup is selected by overwriting those fields;
                    // other code reading the same object during the attempt sees the backup
                    // values.
                    software.DownloadUrl = software.BackupDownloadUrl;
                    // A configured FileName is kept so both attempts save under the same name;
                    // otherwise the name comes from the backup URL's last path segment, which can
                    // differ from the primary's.
                    software.FileName = string.IsNullOrEmpty(originalFileName) ? Path.GetFileName(new Uri(software.BackupDownloadUrl).LocalPath) : originalFileName;
                    filePath = GetLocalPath(software);

                    // Resets the displayed progress to 0 before the second transfer reports its
                    // own percentages.
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Downloading,
                        Progress = 0,
                        Message = "主路径失败，尝试备用路径..."
                    });

                    bool backupSuccess;
                    try
                    {
                        // The backup attempt does report its failure, since no further fallback
                        // exists.
                        backupSuccess = DownloadSync(software, filePath, autoRunInstaller, suppressFailureEvent: false);
                    }
                    finally
                    {
                        // 恢复原始 URL（不影响列表显示；取消时同样恢复）
                        software.DownloadUrl = originalDownloadUrl;
                        software.FileName = originalFileName;
                    }

                    if (backupSuccess)
                    {
                        AppLogger.Log($"[主备切换] {software.Name} 备用路径下载成功");
                    }
                    else
                    {
                        AppLogger.Log($"[主备切换] {software.Name} 备用路径下载也失败，主备URL都不可用");
                    }
                }
                else if (!success)
                {
                    // 主路径失败且没有备用路径 → 事件已发送，只需记录日志
                    AppLogger.Log($"[下载失败] {software.Name} 主路径下载失败，URL={AppLogger.EncodeUrl(originalDownloadUrl)}（未配置备用路径）");
                }
            });
        }

        /// <summary>
        /// Runs one aria2c transfer to completion on the calling thread and returns true only when
        /// aria2c exits with code 0, the file exists and no cancel happened. Setup failures always
        /// send a Failed event; failures of the transfer itself send one only when
        /// suppressFailureEvent is false. A user cancel throws OperationCanceledException. On
        /// success the installer also runs here when autoRunInstaller is set, so the return comes
        /// only after installation is handled.
        /// </summary>
        private bool DownloadSync(SoftwareInfo software, string filePath, bool autoRunInstaller = true, bool suppressFailureEvent = false)
        {
            var totalSw = Stopwatch.StartNew();
            AppLogger.Log($"[Aria2Download] {software.Name} DownloadSync START");

            // 预热还没完成时等它
            var waitSw = Stopwatch.StartNew();
            // Waits up to 60 seconds for the preloader's signal; the result is only logged, and
            // the download continues either way, with GetAria2Path extracting the executable
            // itself if needed.
            bool ready = EnginePreloader.Ready.Wait(60000);
            AppLogger.Log($"[Aria2Download] {software.Name} 等待引擎预热完成={ready}，耗时 {waitSw.ElapsedMilliseconds}ms");

            string exePath = GetAria2Path();
            if (string.IsNullOrEmpty(exePath))
            {
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "下载组件未就绪"
                });
                return false;
            }
            AppLogger.Log($"[Aria2Download] {software.Name} exePath={exePath}，获取路径耗时 {totalSw.ElapsedMilliseconds}ms");

            // 确保下载目录存在
            if (!Directory.Exists(_downloadDir))
            {
                // A failure to create the directory ends the attempt with a Failed event even when
                // suppressFailureEvent is set.
                try { Directory.CreateDirectory(_downloadDir); }
                catch (Exception ex)
                {
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Failed,
                        Message = "创建下载目录失败: " + ex.Message
                    });
                    return false;
                }
            }

            string fileName = Path.GetFileName(filePath);

            // 加速参数
            int x = MaxConnections > 0 ? MaxConnections : 32;
            // -x sets connections per server, -c resumes a partial file, and --summary-interval=1
            // makes aria2c print a progress summary every second, which the stdout loop below
            // turns into events. --human-readable gives sizes with unit suffixes such as MiB,
            // which the regexes capture along with the number.
            string args = $"--file-allocation=falloc -x{x} -c --summary-interval=1 --human-readable=true";

            // aria2c 原生校验：带上 MD5 校验
            if (!string.IsNullOrEmpty(software.Md5))
            {
                // With --checksum aria2c verifies the finished file itself, so a hash mismatch
                // makes aria2c fail the download.
                args += $" --checksum=md5={software.Md5}";
            }

            // 输出目录与文件名
            string safeUrl = software.DownloadUrl?.Replace("\"", "%22");
            // Double quotes in the URL become %22 so the URL cannot close its quoted argument
            // early. Directory and file name are passed separately, so aria2c saves exactly at
            // filePath, the path that the MD5 check and the success check use.
            args += $" -d \"{_downloadDir}\" -o \"{fileName}\" \"{safeUrl}\"";
            AppLogger.Log($"[Aria2Download] {software.Name} args={args}");

            // Sent before the process starts, so the UI shows a connecting state while waiting for
            // the first summary line.
            OnProgress(new DownloadProgressEventArgs
            {
                SoftwareName = software.Name,
                Status = SoftwareStatus.Downloading,
                Progress = 0,
                Message = "连接中..."
            });

            // Declared outside the try so the general catch and the code after the try can both
            // see whether a cancel was detected.
            bool userCancelled = false;

            try
            {
                // Both streams are redirected and decoded as UTF-8; each must be read
                // continuously, which the stderr task and the stdout loop below do.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };

                // The using declaration disposes the process when the try block is left, on every
                // path including the early returns.
                using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                bool started = false;

                // 计时 Process.Start 耗时（独立 Stopwatch，不影响 totalSw）
                var startSw = Stopwatch.StartNew();
                try
                {
                    AppLogger.Log($"[Aria2Download] {software.Name} Process.Start 即将调用...");
                    started = process.Start();
                    AppLogger.Log($"[Aria2Download] {software.Name} Process.Start 完成，pid={process.Id}，耗时 {startSw.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"[Aria2Download] {software.Name} Process.Start 异常: {ex.Message}，耗时 {startSw.ElapsedMilliseconds}ms");
                    // Clears any entry under this name before reporting; start failures always
                    // send a Failed event, whatever suppressFailureEvent says.
                    _tasks.TryRemove(software.Name, out _);
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Failed,
                        Message = "启动失败: " + ex.Message
                    });
                    return false;
                }

                if (!started)
                {
                    AppLogger.Log($"[Aria2Download] {software.Name} Process.Start 返回 false");
                    _tasks.TryRemove(software.Name, out _);
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Failed,
                        Message = "下载进程启动失败"
                    });
                    return false;
                }

                // Registered only after a successful start, so CancelDownload has a process to
                // kill; an existing entry under the same name is replaced.
                _tasks[software.Name] = process;
                // A cancel that came before the process was tracked (e.g. during the engine
                // warm-up) only left its mark; it is carried out now.
                if (_cancelled.ContainsKey(software.Name))
                    CancelDownload(software.Name);

                // Built per call and passed into ProcessAria2Line; RegexOptions.Compiled trades a
                // one-time compile cost for faster matching of the per-second summary lines.
                var progressRegex = new Regex(@"\((\d+)%\)", RegexOptions.Compiled);
                var speedRegex = new Regex(@"DL:([\d.]+\S*)", RegexOptions.Compiled);
                var sizeRegex = new Regex(@"([\d.]+\w*)\s*/\s*([\d.]+\w*)\s*\(", RegexOptions.Compiled);
                var etaRegex = new Regex(@"ETA:([^\]\s]+)", RegexOptions.Compiled);
                // Shared with ProcessAria2Line and read for the failure detail; every access that
                // changes or copies it locks the list itself.
                var allOutput = new List<string>();

                // stderr 读取（持续读到 EOF，确保 aria2c 不会因 pipe 缓冲区满而阻塞）
                // 不记录到 allOutput
                Task.Run(() =>
                {
                    try
                    {
                        // Lines are discarded; the loop only keeps the stderr pipe drained. It
                        // ends when aria2c closes the stream, and read errors are swallowed.
                        while (process.StandardError.ReadLine() != null) { }
                    }
                    catch { }
                });

                // stdout 读取：
                // aria2c 用 \r 刷新进度行（不换行），用 ReadLine 无法及时拿到进度；
                // 以任意终结符 ('\r' 或 '\n') 切割行才能及时解析进度。
                var lineBuffer = new StringBuilder();
                var stdoutReader = process.StandardOutput;
                var readBuf = new char[4096];
                int rd;
                bool firstStdoutSeen = false;
                var readSw = Stopwatch.StartNew();
                // Read returns 0 only when aria2c closes stdout, normally when it exits or is
                // killed, so this loop is what blocks the thread for the length of the download.
                while ((rd = stdoutReader.Read(readBuf, 0, readBuf.Length)) > 0)
                {
                    if (!firstStdoutSeen)
                    {
                        firstStdoutSeen = true;
                        AppLogger.Log($"[Aria2Download] {software.Name} 首次读取 stdout，自进程启动后 {readSw.ElapsedMilliseconds}ms");
                    }
                    for (int i = 0; i < rd; i++)
                    {
                        char ch = readBuf[i];
                        // Both CR and LF end a line, so a CRLF pair yields one real line plus an
                        // empty one, which the empty check drops.
                        if (ch == '\r' || ch == '\n')
                        {
                            var lineRaw = lineBuffer.ToString().Trim();
                            lineBuffer.Clear();
                            if (!string.IsNullOrEmpty(lineRaw))
                            {
                                ProcessAria2Line(lineRaw, software, allOutput, progressRegex, speedRegex, sizeRegex, etaRegex);
                            }
                        }
                        else
                        {
                            lineBuffer.Append(ch);
                        }
                    }
                }
                AppLogger.Log($"[Aria2Download] {software.Name} stdout 读取结束，总耗时 {readSw.ElapsedMilliseconds}ms");

                // 最后一行可能没有终结符
                var lastLineLeft = lineBuffer.ToString().Trim();
                // Text after the last terminator is parsed too, so a final summary line without a
                // newline still produces an event or a log entry.
                if (!string.IsNullOrEmpty(lastLineLeft))
                    ProcessAria2Line(lastLineLeft, software, allOutput, progressRegex, speedRegex, sizeRegex, etaRegex);

                // Reached after stdout closed; waiting here makes ExitCode readable below.
                process.WaitForExit();

                // TryRemove both reads and clears the mark, so it does not carry over into the
                // next attempt under this name.
                if (_cancelled.TryRemove(software.Name, out _))
                    userCancelled = true;

                // False means CancelDownload already took the entry and killed the process; that
                // case skips the failure branch and ends as a cancel below.
                bool wasTracked = _tasks.TryRemove(software.Name, out _);

                // exit code 0 + 文件存在 = 成功
                if (process.ExitCode == 0 && File.Exists(filePath) && !userCancelled)
                {
                    // The cancel check keeps a cancelled transfer from counting as a success even
                    // if aria2c exited with 0.
                    AppLogger.Log($"[Aria2Download] {software.Name} 下载成功，总耗时 {totalSw.ElapsedMilliseconds}ms，文件={filePath}，大小={new FileInfo(filePath).Length}");
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Progress = 100,
                        Status = SoftwareStatus.Downloaded,
                        Message = "下载完成"
                    });

                    // The installer runs on this same thread, so DownloadSync and the task from
                    // DownloadAsync finish only after installation and version detection are done.
                    if (autoRunInstaller)
                    {
                        RunInstaller(software, filePath);
                    }
                    return true;
                }

                // Only a still-tracked process counts as a real failure, since a process killed by
                // CancelDownload also fails the success test above.
                if (wasTracked)
                {
                    // 收集诊断信息
                    string detail;
                    lock (allOutput)
                    {
                        // At most the first 50 output lines, joined with " | ".
                        detail = allOutput.Count > 0 ? string.Join(" | ", allOutput) : "(无输出)";
                    }
                    // Example: 420 characters of joined output are cut to the first 300 plus "..."
                    // before being sanitized and logged.
                    if (detail.Length > 300) detail = detail.Substring(0, 300) + "...";

                    AppLogger.Log($"[Aria2Download] {software.Name} 下载失败，exitCode={process.ExitCode}，fileExists={File.Exists(filePath)}，userCancelled={userCancelled}，总耗时 {totalSw.ElapsedMilliseconds}ms，detail={SanitizeAria2Message(detail)}");

                    // 始终给出简体中文高可读错误提示，
                    // 原始 detail 仅在日志中保留
                    string userMsg = "下载失败：连接服务器失败，请重试！";
                    // Exit code 0 with no file means aria2c reported success but nothing exists at
                    // filePath; any nonzero code is shown as a connection failure, whatever
                    // aria2c's actual reason.
                    if (process.ExitCode == 0)
                        userMsg = "下载失败：文件未找到，请重试！";

                    // When the caller still has a backup URL, the failure is only logged here.
                    if (!suppressFailureEvent)
                    {
                        OnProgress(new DownloadProgressEventArgs
                        {
                            SoftwareName = software.Name,
                            Status = SoftwareStatus.Failed,
                            Message = userMsg
                        });
                    }
                    return false;
                }

                // 进程被强杀且 _tasks 已被 CancelDownload 移除 → 视为用户取消
                userCancelled = true;
            }
            catch (OperationCanceledException)
            {
                // Listed before the general catch so a cancel is not turned into an ordinary
                // failure.
                throw; // 取消异常直接向上传播，不捕获
            }
            catch (Exception)
            {
                // Any other exception, such as a stream or file error, ends the attempt; the entry
                // is cleared so CancelDownload no longer finds a process for this name.
                _tasks.TryRemove(software.Name, out _);
                // 如果是用户取消导致的异常，按取消处理
                if (userCancelled)
                    throw new OperationCanceledException("用户已取消下载");
                if (!suppressFailureEvent)
                {
                    OnProgress(new DownloadProgressEventArgs
                    {
                        SoftwareName = software.Name,
                        Status = SoftwareStatus.Failed,
                        Message = "下载失败：连接服务器失败，请重试！"
                    });
                }
                return false;
            }

            // 必须抛出 OperationCanceledException，让调用链感知取消
            if (userCancelled)
                throw new OperationCanceledException("用户已取消下载");

            return false;
        }

        /// <summary>
        /// 解析 aria2c 单行输出：先把日志写入 allOutput，然后尝试匹配 progressRegex，
        /// 命中则更新进度 + 记录首次进度；未命中则记录非进度行示例。
        /// </summary>
        private void ProcessAria2Line(string line, SoftwareInfo software,
            List<string> allOutput, Regex progressRegex, Regex speedRegex, Regex sizeRegex, Regex etaRegex)
        {
            // Locked because the failure path in DownloadSync also reads the list; lines are
            // stored even after a cancel, so the failure detail still has them.
            lock (allOutput)
            {
                // Only the first 50 lines are kept, which bounds memory for long downloads that
                // print a summary every second.
                if (allOutput.Count < 50)
                    allOutput.Add(line);
            }
            // After a cancel request no more progress events go out, so a late summary line cannot
            // overwrite the cancelled state the UI received.
            if (_cancelled.ContainsKey(software.Name))
                return;

            // Example: for the line "[#1 12MiB/40MiB(30%) CN:16 DL:3.2MiB ETA:8s]" this captures
            // 30, and below the speed becomes "3.2MiB/s", the size "12MiB / 40MiB" and the ETA
            // "8s". Lines without "(n%)" are not treated as progress.
            var pm = progressRegex.Match(line);
            if (pm.Success && int.TryParse(pm.Groups[1].Value, out int pct))
            {
                string speed = "";
                var m = speedRegex.Match(line);
                if (m.Success)
                {
                    // "/s" is appended only when aria2c did not already include it, so the speed
                    // text always ends in "/s".
                    speed = m.Groups[1].Value;
                    if (!speed.EndsWith("/s"))
                        speed += "/s";
                }

                string size = "";
                // Size and ETA are optional; when absent the event carries empty strings.
                var sm = sizeRegex.Match(line);
                if (sm.Success)
                    size = sm.Groups[1].Value + " / " + sm.Groups[2].Value;

                string eta = "";
                var em = etaRegex.Match(line);
                if (em.Success)
                    eta = em.Groups[1].Value;

                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Progress = pct,
                    SpeedText = speed,
                    EtaText = eta,
                    Message = size,
                    Status = SoftwareStatus.Downloading
                });

                // Logged once per software name for the life of this downloader, since the set is
                // never cleared.
                if (_firstProgressLogged.TryAdd(software.Name, 1))
                {
                    AppLogger.Log($"[Aria2Download] {software.Name} 首次解析到进度 {pct}%，行内容={SanitizeAria2Message(line)}");
                }
            }
            else if (allOutput.Count % 20 == 1)
            {
                // The count is read without the lock; with the 50-line cap, samples are logged
                // when the list holds 1, 21 or 41 lines, so at most three per download.
                AppLogger.Log($"[Aria2Download] {software.Name} 非进度行示例: " + SanitizeAria2Message(line));
            }
        }

        /// <summary>
        /// Cancels one download by name, from any thread. If aria2c is running it is killed and a
        /// cancelled event goes out at once; otherwise only the mark is left, and DownloadSync
        /// calls this method again right after it registers the process. The download task then
        /// ends with OperationCanceledException.
        /// </summary>
        public void CancelDownload(string softwareName)
        {
            // Set before looking up the process, so a DownloadSync that registers just after this
            // lookup still finds the mark and cancels itself.
            _cancelled[softwareName] = 1; // 标记已取消

            if (_tasks.TryRemove(softwareName, out Process proc))
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        // Killing closes aria2c's stdout, which ends the read loop in DownloadSync
                        // and lets it reach the cancel check.
                        proc.Kill();
                    }
                    // 后台等待进程退出，避免删除时文件未释放报错
                    Task.Run(() =>
                    {
                        // Waited on a pool task so the caller is not blocked; the 3-second wait
                        // gives the process time to release the partially written file.
                        try { proc.WaitForExit(3000); } catch { }
                        try { proc.Dispose(); } catch { }
                    });
                }
                catch { }

                // The only place the cancelled event is sent, and only when a tracked process was
                // found; Failed status with IsCancelled lets the UI tell a cancel from an error.
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = softwareName,
                    Status = SoftwareStatus.Failed,
                    Message = "已取消下载，可重新点击「静默安装」按钮进行安装",
                    IsCancelled = true
                });
            }
        }

        /// <summary>
        /// Does nothing when the directory has not been created yet.
        /// </summary>
        public void OpenDownloadDir()
        {
            if (Directory.Exists(_downloadDir))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = _downloadDir,
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// Logs to a temp file, then either starts a portable program or runs an installer and
        /// decides the installed state. For installers the result comes from
        /// InstalledDetectionService, not the exit code alone: a zero exit is checked against
        /// detected versions with retries, and a version equal to the old one counts as a cancelled
        /// install or upgrade. Blocks the thread for the installer's run plus several seconds of
        /// detection delays.
        /// </summary>
        public void RunInstaller(SoftwareInfo software, string filePath)
        {
            // The same log file WaitForProcessTreeExit appends to, so both traces interleave in
            // one file.
            string logFile = Path.Combine(Path.GetTempPath(), "SoftwareManager_install.log");
            try
            {
                // The first try only gathers diagnostics about the running application; if reading
                // its version fails, the catch still writes the start line.
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var fvi = FileVersionInfo.GetVersionInfo(exePath);
                FileHelper.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss}] Aria2 RunInstaller START: {software.Name} filePath={filePath}\n");
                FileHelper.AppendAllText(logFile, $"  EXE={exePath} ProductVer={fvi.ProductVersion} BuildTime={File.GetLastWriteTime(exePath):yyyy-MM-dd HH:mm:ss}\n");
            }
            catch (Exception e)
            {
                FileHelper.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss}] Aria2 RunInstaller START: {software.Name} filePath={filePath}\n");
                FileHelper.AppendAllText(logFile, "  EXE_PATH_LOG_FAIL: " + e.Message + "\n");
            }
            try
            {
                // Captured before anything changes, so an aborted upgrade can put the previous
                // version back.
                string oldVersion = software.InstalledVersion;
                bool isUpgrade = software.IsUpgrade;
                FileHelper.AppendAllText(logFile, $"  oldVersion={oldVersion ?? "null"} isUpgrade={isUpgrade} isPortable={software.IsPortable}\n");

                // Portable programs are launched and immediately marked installed; a start failure
                // is only logged and does not change that outcome.
                if (software.IsPortable)
                {
                    FileHelper.AppendAllText(logFile, "  [绿色软件] 直接启动，不等退出\n");
                    var startPsi = new ProcessStartInfo { FileName = filePath, UseShellExecute = true };
                    // 启动失败时记录错误
                    try
                    {
                        Process.Start(startPsi);
                    }
                    catch (Exception ex)
                    {
                        FileHelper.AppendAllText(logFile, "  [绿色软件] 启动失败: " + ex.Message + "\n");
                    }
                    // Without a Version the stored value is the fixed text "已下载".
                    software.InstalledVersion = software.Version ?? "已下载";
                    software.Status = SoftwareStatus.Installed;
                    // Errors while persisting portable state are ignored, so they cannot stop the
                    // Installed event.
                    try { PortableStateService.RecordInstalled(software.Name, software.FileName, software.Version ?? "已下载"); } catch { }
                    OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.Installed, Message = "已下载并启动" });
                    return;
                }

                // Status is set and announced before the installer starts, since the waits below
                // can take minutes.
                software.Status = SoftwareStatus.Installing;
                OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.Installing, Message = "正在安装..." });
                var pi = new ProcessStartInfo { FileName = filePath, UseShellExecute = true };
                using Process proc = Process.Start(pi);
                // Process.Start with shell execution can return no Process object; then none of
                // the waiting or detection below runs.
                if (proc != null)
                {
                    FileHelper.AppendAllText(logFile, "  等待安装进程退出...\n");
                    // Waits without a time limit for the launched installer itself; only the tree
                    // wait below has limits.
                    proc.WaitForExit();
                    FileHelper.AppendAllText(logFile, "  安装进程已退出\n");

                    // 安装框架（NSIS 等）启动后可能另起实际的安装子进程，
                    // 因此必须等这些子孙进程全部退出，再去读注册表。
                    FileHelper.AppendAllText(logFile, "  开始等待进程树退出...\n");
                    // Covers installers that hand their work to child processes and exit early;
                    // this wait ends when no descendant is still running or a time limit is hit.
                    WaitForProcessTreeExit(proc.Id, TimeSpan.FromMinutes(5));
                    FileHelper.AppendAllText(logFile, "  进程树已退出\n");

                    // Taken from the launched process only, not from any child it started.
                    int exitCode = proc.ExitCode;
                    FileHelper.AppendAllText(logFile, $"  exitCode={exitCode}\n");

                    // 非 0 退出码 → 用户取消 or 安装失败，安装未成功
                    if (exitCode != 0)
                    {
                        // A nonzero code never reaches detection; the outcome depends only on
                        // whether this was an upgrade.
                        FileHelper.AppendAllText(logFile, "  exitCode != 0，初步判定为用户取消或安装失败\n");

                        // 升级场景：恢复旧状态，不跳到「未安装」让用户误以为要重新安装
                        if (isUpgrade)
                        {
                            software.InstalledVersion = oldVersion;
                            software.Status = SoftwareStatus.Installed;
                            OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.Installed, Message = "升级已取消，可重新升级" });
                        }
                        else
                        {
                            software.InstalledVersion = null;
                            software.Status = SoftwareStatus.NotInstalled;
                            OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.NotInstalled, Message = "安装已取消，可重新安装" });
                        }
                        return;
                    }

                    // 退出码 0 ≠ 安装真的成功
                    // 等待 1.5s 让卸载注册表条目写入完成
                    FileHelper.AppendAllText(logFile, "  等待1.5秒后检测注册表...\n");
                    // These delays are fixed sleeps on this thread; in the worst case a fresh
                    // install spends 1.5 + 3 + 5 = 9.5 seconds sleeping, plus the lookups
                    // themselves.
                    Thread.Sleep(1500);
                    FileHelper.AppendAllText(logFile, "  开始检测注册表...\n");

                    string detectedVer = InstalledDetectionService.Detect(software.Name, forceRefresh: true);

                    // 首次检测未命中 → 3秒后重试（部分安装程序注册表延迟）
                    // 升级场景不重试：注册表里此时是旧版本，重试拿到的也是旧版本
                    if (detectedVer == null && !isUpgrade)
                    {
                        // Example for a fresh install: the first lookup misses, after 3 s the name
                        // lookup runs again, then the keyword lookup, then after 5 s more both run
                        // once more.
                        FileHelper.AppendAllText(logFile, $"  首次检测未找到（exitCode={exitCode}），等3秒后重试...\n");
                        Thread.Sleep(3000);
                        detectedVer = InstalledDetectionService.Detect(software.Name, forceRefresh: true);
                        
                        // 如果重试后仍未找到，按 installer 文件名推断的关键字再搜索一次
                        if (detectedVer == null)
                        {
                            // The keyword comes from the installer's file path; an empty keyword
                            // skips both keyword lookups.
                            string kw = InstalledDetectionService.ExtractInstallerNameKeyword(filePath);
                            if (!string.IsNullOrEmpty(kw))
                            {
                                FileHelper.AppendAllText(logFile, $"  按 installer 文件名兜底扫描：kw={kw}\n");
                                detectedVer = InstalledDetectionService.DetectByNameKeyword(kw);
                            }
                            // 兜底仍没有 → 再等 5 秒做最后一次重试
                            if (detectedVer == null)
                            {
                                FileHelper.AppendAllText(logFile, "  兜底仍未找到，再等5秒做最后一次重试...\n");
                                Thread.Sleep(5000);
                                detectedVer = InstalledDetectionService.Detect(software.Name, forceRefresh: true);
                                if (detectedVer == null && !string.IsNullOrEmpty(kw))
                                {
                                    detectedVer = InstalledDetectionService.DetectByNameKeyword(kw);
                                }
                            }
                        }
                    }

                    // Computed here only for the log line; the same comparison decides the branch
                    // below.
                    string sameVerCheck = IsSameVersion(detectedVer, oldVersion) ? "true" : "false";
                    FileHelper.AppendAllText(logFile, $"  detectedVer={detectedVer ?? "null"} IsSameVersion={sameVerCheck}\n");

                    if (detectedVer != null)
                    {
                        // Example: an upgrade from "1.2" where detection returns "v1.2.0"
                        // normalizes both to "1.2", so the upgrade is treated as not having
                        // happened. For a fresh install oldVersion is null, IsSameVersion returns
                        // false, and any detected version counts as success.
                        if (IsSameVersion(detectedVer, oldVersion))
                        {
                            // 版本号未变，恢复旧状态
                            software.InstalledVersion = oldVersion;
                            software.Status = SoftwareStatus.Installed;
                            OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.Installed, Message = isUpgrade ? "升级已取消，可重新升级" : "安装已取消，可重新安装" });
                        }
                        else
                        {
                            // 检测到新版本，安装确实成功了
                            software.InstalledVersion = string.IsNullOrEmpty(detectedVer) ? null : detectedVer;
                            software.Status = SoftwareStatus.Installed;
                            OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.Installed });
                        }
                    }
                    else
                    {
                        // Reached for an upgrade that exited with 0 but yielded no version, since
                        // upgrades skip the retries.
                        if (isUpgrade)
                        {
                            // 升级场景下注册表没有新版本号，保留旧版本号让用户重新尝试
                            software.InstalledVersion = oldVersion;
                            software.Status = SoftwareStatus.Installed;
                            OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.Installed, Message = "升级未完成，可重新升级" });
                        }
                        else
                        {
                            // For a fresh install, reaching here means every retry and keyword
                            // lookup found nothing.
                            software.InstalledVersion = null;
                            software.Status = SoftwareStatus.NotInstalled;
                            OnProgress(new DownloadProgressEventArgs { SoftwareName = software.Name, Status = SoftwareStatus.NotInstalled, Message = "未检测到安装，可重新安装" });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures to start the installer and any exception during detection;
                // fields already changed on software, such as Status set to Installing, are left
                // as they are.
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "安装失败: " + ex.Message
                });
            }
        }

        /// <summary>
        /// 比较两个版本号是否相同（去掉前缀 v 并归一化掉尾部的 0 段）
        /// </summary>
        internal static bool IsSameVersion(string a, string b)
        {
            // A null or empty side always counts as different, which makes every fresh install (no
            // old version) count as a change.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;

            string Normalize(string v)
            {
                v = v.Trim().TrimStart('v', 'V');
                string[] parts = v.Split('.');
                var list = new List<string>();
                bool seenNonZero = false;
                for (int i = parts.Length - 1; i >= 0; i--)
                {
                    if (parts[i] != "0" || seenNonZero)
                    {
                        seenNonZero = true;
                        list.Insert(0, parts[i]);
                    }
                }
                return string.Join(".", list);
            }

            string na = Normalize(a);
            string nb = Normalize(b);
            // Segments are compared as text, so "1.02" and "1.2" count as different.
            return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 等待根进程退出，且等待期间新出现的进程全部退出。
        ///
        /// 策略：
        /// <br/>先记录等待开始时系统已有的进程；每 1.5 秒检查一次根进程，
        /// <br/>根进程退出后若已没有它的子孙进程（新进程中）在跑则视为安装完成；
        /// <br/>总体等待超过 180 秒或达到 timeout 时结束等待。
        /// </summary>
        private static void WaitForProcessTreeExit(int rootPid, TimeSpan timeout)
        {
            string logFile = Path.Combine(Path.GetTempPath(), "SoftwareManager_install.log");
            var sw = Stopwatch.StartNew();
            // 记录当前已存在的进程，用于区分「新进程」和「原有进程」
            var initialPids = GetAllProcessIds();
            // PIDs present before the wait; any process outside this set counts as new, whether or
            // not the installer started it.
            FileHelper.AppendAllText(logFile, $"    WaitForProcessTreeExit: 初始进程总数={initialPids.Count}\n");

            // Polls every 1.5 seconds; the loop ends on completion, on the 180-second cap, or when
            // timeout is reached, whichever comes first.
            while (sw.Elapsed < timeout)
            {
                // 先检查根进程是否已退出
                bool rootAlive;
                try
                {
                    // GetProcessById throws ArgumentException once the PID is no longer running,
                    // which is mapped to rootAlive = false.
                    using (var p = Process.GetProcessById(rootPid))
                    {
                        rootAlive = !p.HasExited;
                    }
                }
                catch (ArgumentException)
                {
                    // 进程不存在 = 已退出
                    rootAlive = false;
                }

                if (!rootAlive)
                {
                    // 原进程已退出，检查系统里的「新进程」是否还有在跑的
                    var newProcessNames = GetNewProcessNames(initialPids);
                    // The names are gathered for the log; the decision below uses only whether the
                    // list is empty.
                    FileHelper.AppendAllText(logFile, $"    原进程已退出，仍在运行的新进程数={newProcessNames.Count}: " +
                        string.Join(", ", newProcessNames) + "\n");

                    // 新进程里只有根进程的子孙进程才算安装工作
                    if (newProcessNames.Count == 0 || !HasActiveDescendant(rootPid))
                    {
                        // 没有新进程在跑了，安装工作已完成
                        FileHelper.AppendAllText(logFile, "    没有新进程在跑（安装完成），退出等待\n");
                        // Completion needs only one of two tests: no new process at all, or no
                        // live descendant of the root found through parent PIDs. A new process
                        // unrelated to the installer therefore does not keep the wait going.
                        break;
                    }
                    // 有子孙进程在跑 → 根进程退出了但安装还在继续，继续等
                }

                // 还在等：继续轮询
                if (sw.Elapsed.TotalSeconds >= 180)
                {
                    // With RunInstaller's five-minute timeout, this 180-second cap is what ends a
                    // long wait.
                    FileHelper.AppendAllText(logFile, "    总体等待超过 180 秒，强制退出\n");
                    break;
                }

                Thread.Sleep(1500);
            }

            // Logs a timeout only when the loop condition ran out, not when the 180-second cap
            // broke the loop.
            if (sw.Elapsed >= timeout)
            {
                FileHelper.AppendAllText(logFile, "    等待超时（5分钟）\n");
            }
        }

        /// <summary>获取当前系统所有进程 ID</summary>
        private static HashSet<int> GetAllProcessIds()
        {
            // Per-process and whole-enumeration errors are ignored, so the result can be partial
            // or empty instead of throwing.
            var set = new HashSet<int>();
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try { set.Add(p.Id); } catch { }
                }
            }
            catch { }
            return set;
        }

        /// <summary>获取「之前没有、但现在仍在运行」的进程名列表</summary>
        private static List<string> GetNewProcessNames(HashSet<int> initialPids)
        {
            // Names only, so duplicates appear when several new processes share a name.
            var names = new List<string>();
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // Each new PID is opened again by id to check HasExited; a process that
                        // ended between the two calls makes GetProcessById throw and is skipped.
                        if (initialPids.Contains(p.Id)) continue;
                        // 新进程：检查还在运行
                        try
                        {
                            using (var proc = Process.GetProcessById(p.Id))
                            {
                                if (!proc.HasExited)
                                    names.Add(p.ProcessName);
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Kills and disposes every aria2c process still tracked, without sending any events.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in _tasks)
            {
                try
                {
                    if (!kvp.Value.HasExited)
                        kvp.Value.Kill();
                    kvp.Value.Dispose();
                }
                catch { }
            }
            _tasks.Clear();
        }

        /// <summary>
        /// Handlers run synchronously on the raising thread: a pool thread started by DownloadAsync
        /// for downloads and installs, or the caller's thread for CancelDownload.
        /// </summary>
        private void OnProgress(DownloadProgressEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        #region aria2c 诊断辅助方法

        /// <summary>去掉 ANSI 转义码并把 aria2c 常见英文术语替换为中文</summary>
        private static string SanitizeAria2Message(string raw)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(raw))
                return raw;

            // Removes terminal color codes of the form ESC [ parameters letter.
            string text = AnsiEscapeRegex.Replace(raw, "");
            foreach (var kvp in Aria2TermMap)
            {
                // string.Replace matches case-sensitively, so the map's ignore-case comparer
                // affects only key lookups, not which text gets replaced; "Download complete" is
                // replaced only in that exact casing.
                text = text.Replace(kvp.Key, kvp.Value);
            }
            // Collapses runs of two or more whitespace characters into one space after the
            // replacements.
            text = Regex.Replace(text, @"\s{2,}", " ");
            return text.Trim();
        }

        private static readonly Regex AnsiEscapeRegex = new Regex(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

        private static readonly Dictionary<string, string> Aria2TermMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NOTICE", "提示" },
            { "WARN", "警告" },
            { "ERROR", "错误" },
            { "FATAL", "严重错误" },
            { "Downloading", "下载中" },
            { "Download complete", "下载完成" },
            { "Download aborted", "下载已中断" },
            { "item(s)", "个任务" },
            { "CUID#", "任务编号#" },
            { "Seeding", "正在做种" },
            { "Summary", "汇总" },
            { "Downloaded", "已下载" },
            { "err:", "错误:" }
        };

        /// <summary>安装相关进程名</summary>
        private static readonly string[] InstallerProcessNames = new[]
        {
            "setup", "install", "installer", "setup64", "setup32",
            "360se_setup", "360chrome_setup", "360csex", "sudasetup", "sudacapsetup",
            "sudacaplayer", "chrome_installer", "googleupdate", "firefox_installer",
            "firefox_setup", "qq_installer", "qqsetup", "wechatsetup", "baidunetdisk",
            "baidu", "wps", "wpsoffice", "winrar", "bandizip", "7z", "potplayer",
            "vlc", "everything", "idman", "internet download manager", "steam",
            "steamsetup", "tim", "qq", "dingtalk", "lark", "feishu", "xunlei", "thunder",
            "kugou", "kuwo", "qqmusic", "baidusecurity", "360safe", "360sd", "huorong", "火绒",
            "bandicam", "obs", "typora", "vscode", "notepad++", "docker", "docker desktop"
        };

        /// <summary>
        /// Lists still-running processes started after the snapshot whose lowercase name contains
        /// any entry of InstallerProcessNames. Matching is by substring, so short entries such as
        /// "qq" or "7z" also match any longer name containing them, e.g. "qqmusic".
        /// </summary>
        private static List<string> GetNewInstallerProcessNames(HashSet<int> initialPids)
        {
            var names = new List<string>();
            try
            {
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        if (initialPids.Contains(p.Id)) continue;
                        string procName = p.ProcessName.ToLowerInvariant();
                        bool isInstaller = InstallerProcessNames.Any(name => procName.Contains(name));
                        if (isInstaller)
                        {
                            try
                            {
                                using (var proc = Process.GetProcessById(p.Id))
                                {
                                    if (!proc.HasExited) names.Add(p.ProcessName);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Applies the same filter as GetNewInstallerProcessNames: not in the snapshot, name
        /// containing an installer entry, and not exited.
        /// </summary>
        private static List<string> GetActiveInstallerProcessNames(HashSet<int> initialPids)
        {
            var names = new List<string>();
            try
            {
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        if (initialPids.Contains(p.Id)) continue;
                        string procName = p.ProcessName.ToLowerInvariant();
                        bool isInstaller = InstallerProcessNames.Any(name => procName.Contains(name));
                        if (isInstaller)
                        {
                            try
                            {
                                using (var proc = Process.GetProcessById(p.Id))
                                {
                                    if (!proc.HasExited) names.Add(p.ProcessName);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Unlike the helpers above, this ignores any snapshot and collects the PIDs of every
        /// current process whose name matches an installer entry, without checking HasExited.
        /// </summary>
        private static HashSet<int> GetInstallerProcessIds()
        {
            var pids = new HashSet<int>();
            try
            {
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        string procName = p.ProcessName.ToLowerInvariant();
                        bool isInstaller = InstallerProcessNames.Any(name => procName.Contains(name));
                        if (isInstaller) pids.Add(p.Id);
                    }
                    catch { }
                }
            }
            catch { }
            return pids;
        }

        /// <summary>
        /// Short-circuit form of the same filter: returns true at the first new, matching process
        /// that has not exited.
        /// </summary>
        private static bool HasActiveInstallerProcess(HashSet<int> initialPids)
        {
            try
            {
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        if (initialPids.Contains(p.Id)) continue;
                        string procName = p.ProcessName.ToLowerInvariant();
                        bool isInstaller = InstallerProcessNames.Any(name => procName.Contains(name));
                        if (isInstaller)
                        {
                            try
                            {
                                using (var proc = Process.GetProcessById(p.Id))
                                {
                                    if (!proc.HasExited) return true;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks the process tree below parentPid through WMI's Win32_Process parent links, depth
        /// first, with one query per level, and returns true at the first live descendant. Any WMI
        /// error makes it return false, which WaitForProcessTreeExit reads as the install having
        /// finished.
        /// </summary>
        private static bool HasActiveDescendant(int parentPid)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {parentPid}"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        // A child that has already exited is still searched, since its own
                        // children keep its PID as their parent id.
                        int childId = Convert.ToInt32(mo["ProcessId"]);
                        bool alive;
                        try
                        {
                            using (var p = Process.GetProcessById(childId))
                            {
                                alive = !p.HasExited;
                            }
                        }
                        catch (ArgumentException)
                        {
                            alive = false;
                        }
                        if (alive) return true;
                        if (HasActiveDescendant(childId)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        #endregion aria2c 诊断辅助方法
    }

}
