/*
 * Runs the per-card download-and-silent-install pipeline for the recommended list and builds the
 * status-bar pagination for the other category lists. A click goes through
 * InstallRecommendedSoftware, which either hands the card to CancelRecommendedCard or starts
 * StartDownloadAndSilentInstall. That task waits for a recommended download slot and downloads;
 * EnqueueInstall then waits for an install slot, and ExecuteSilentInstall runs the installer and
 * waits for it to exit. Name-keyed tables (_queueCts, _activeDownloadNames, _installQueueCts,
 * _runningInstallProcesses, _progressHandlers) record which stage each item is in, and
 * cancellation looks them up from the latest stage back to the earliest. Background tasks change
 * the UI only through BeginInvoke, and the card's current state is read back from its button text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoftwareManager
{
    /// <summary>
    /// 主界面窗体
    /// 采用蓝白配色风格，左侧菜单 + 右侧内容区 + 顶部状态栏
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// 根据批次大小为 aria2 设置合适的每文件线程数。
        /// 必须在每次调用 DownloadAsync 之前显式调用，否则会沿用上次分类批次残留的设置。
        /// </summary>
        /// <param name="forRecommended">true = 装机必备；false = 分类列表</param>
        /// <param name="batchCount">本次批次文件数（用于判断是否需要限线程）</param>
        private void ApplyAria2ConcurrencyForDownloads(bool forRecommended, int batchCount = 1)
        {
            // Only an Aria2Downloader has a per-file connection setting; with any other downloader
            // nothing changes and nothing is logged.
            if (_downloadManager is Aria2Downloader aria2)
            {
                // GetAria2Connections turns the scene and batch size into a count. The value stays
                // on the downloader until the next call, which is why
                // StartDownloadAndSilentInstall calls this right after taking its download slot
                // and just before DownloadAsync.
                int c = GetAria2Connections(forRecommended, batchCount);
                aria2.MaxConnections = c;
                string scene = forRecommended ? "装机必备" : "分类列表";
                // The log detail names concurrent per-file threads only when a recommended batch
                // has more than one file, e.g. batchCount 5. A single item, or any category
                // download, is logged as single-file.
                string detail = (forRecommended && batchCount > 1) ? "并发每文件线程" : "单文件线程";
                Logger.Info($"[限流] {scene} aria2 每文件线程数设为 {c}（{detail}，本次批次大小={batchCount}）");
            }
        }

        // ==========================================================================
        // 装机必备：按钮状态机
        // ==========================================================================

        /// <summary>根据软件状态返回对应的按钮文字</summary>
        private string GetRecommendedButtonText(SoftwareInfo sw)
        {
            // A null item is shown as a plain install button.
            if (sw == null) return "安装";
            switch (sw.Status)
            {
                // These literals double as state. InstallRecommendedSoftware and
                // CancelRecommendedCard compare installBtn.Text against the installed and cancel
                // texts, so changing a string here changes which branch those methods take.
                case SoftwareStatus.Installed:      return "已安装 ▼";
                case SoftwareStatus.Preparing:
                case SoftwareStatus.Downloading:
                // All three in-flight states share the cancel text, so a click on a busy card is
                // routed to CancelRecommendedCard.
                case SoftwareStatus.Installing:     return "取消";
                case SoftwareStatus.Failed:         return "重新安装";
                case SoftwareStatus.NotInstalled:
                // NotInstalled, and any status not listed, falls through to the silent-install
                // text.
                default:                            return "静默安装";
            }
        }

        /// <summary>根据软件状态返回对应的按钮颜色</summary>
        private Color GetRecommendedButtonColor(SoftwareInfo sw)
        {
            // The colour mapping mirrors GetRecommendedButtonText: primary for idle or null,
            // success for installed, and danger for any in-flight or failed state.
            if (sw == null) return ColorPrimary;
            switch (sw.Status)
            {
                case SoftwareStatus.Installed:      return ColorSuccess;
                case SoftwareStatus.Preparing:
                case SoftwareStatus.Downloading:
                case SoftwareStatus.Installing:     return ColorDanger;
                case SoftwareStatus.Failed:         return ColorDanger; // 失败后红色醒目，提示需要重试
                case SoftwareStatus.NotInstalled:
                default:                            return ColorPrimary;
            }
        }

        /// <summary>
        /// 安装/更新单个装机必备软件
        /// </summary>
        private void InstallRecommendedSoftware(
            SoftwareInfo sw,
            CheckBox checkBox,
            NoFocusButton installBtn,
            Label nameLabel,
            Label versionLabel)
        {
            // 用户点了按钮 = 他确认要下更新，把"仅本次会话隐藏"的抑制全部解封
            DismissNewVersionStatusForSession();

            // Installed cards ignore clicks, although the session dismissal above still runs
            // first. Next, a card showing the cancel text goes to CancelRecommendedCard. If that
            // finds nothing to cancel and returns false, the click falls through to the restart
            // and status checks below.
            if (sw.Status == SoftwareStatus.Installed) return;

            // ---- 点击取消 ----
            if (installBtn.Text == "取消" && CancelRecommendedCard(sw, installBtn, nameLabel, versionLabel))
                return;

            // ---- 已取消的软件重新点击：清除取消记忆，继续原有安装/更新流程 ----
            if (_canceledInstallNames.Contains(sw.Name) || _canceledUpgradeNames.Contains(sw.Name))
            {
                // A card cancelled earlier is restarted directly. Both cancel memories are cleared
                // so later checks stop treating it as cancelled, and the name label returns to its
                // normal colour before a fresh single-item pipeline starts.
                _canceledInstallNames.Remove(sw.Name);
                _canceledUpgradeNames.Remove(sw.Name);
                nameLabel.Text = sw.Name;
                nameLabel.ForeColor = ColorTextPrimary;
                checkBox.Checked = true;
                // 重新安装单个软件（batchCount=1）
                StartDownloadAndSilentInstall(sw, installBtn, nameLabel, versionLabel, batchCount: 1);
                return;
            }

            // ---- 状态分流：区分"等待中"和"下载中" ----
            if (sw.Status == SoftwareStatus.Downloading || sw.Status == SoftwareStatus.Preparing || sw.Status == SoftwareStatus.Installing)
            {
                // 已经在下载/安装中，标记为取消
                CancelRecommendedCard(sw, installBtn, nameLabel, versionLabel);
                // Reached when the card is busy but its button no longer shows the cancel text.
                // The result of the cancel attempt is ignored, and the click ends here either way.
                return;
            }

            if (sw.Status == SoftwareStatus.Failed)
            {
                // A failed item is reset to NotInstalled, so the new run below starts from the
                // idle state.
                sw.Status = SoftwareStatus.NotInstalled;
                checkBox.Checked = true;
            }

            // The card's checkbox is ticked for every item that starts a single-item run
            // (batchCount 1) from here.
            checkBox.Checked = true;
            // 安装单个软件（batchCount=1）
            StartDownloadAndSilentInstall(sw, installBtn, nameLabel, versionLabel, batchCount: 1);
        }

        /// <summary>
        /// 取消单个装机必备软件（下载中 or 排队中）
        /// 返回 true 表示执行了取消操作
        /// </summary>
        private bool CancelRecommendedCard(SoftwareInfo sw, NoFocusButton installBtn, Label nameLabel, Label versionLabel)
        {
            // Returns false when there is nothing to cancel, so the caller can fall through to its
            // other branches. The checks run from the latest pipeline stage back to the earliest:
            // running installer, install queue, download queue, then active download. The first
            // match does the work and returns true.
            if (sw == null || installBtn == null) return false;

            // ===【最优先】已安装绝不走取消流程 ===
            if (installBtn.Text == "已安装 ▼")
                return false;

            // ==========================================================
            // 1. 先检查：已经安装子进程了吗？
            //    (状态可能已经变成 Failed/NotInstalled，要优先处理)
            // ==========================================================
            if (_runningInstallProcesses.TryGetValue(sw.Name, out var runningProc))
            {
                // 杀掉安装子进程
                try { if (!runningProc.HasExited) runningProc.Kill(); } catch { }
                // Removing the entry means the stage-4 fallback and a second click no longer see
                // this process. The wait task in ExecuteSilentInstall still observes the exit, so
                // the install slot and the running count are released there, not here.
                _runningInstallProcesses.TryRemove(sw.Name, out _);

                // Adding the name to _cancelledDownloadNames makes progress updates still queued
                // for the UI thread return early. Adding it to _canceledInstallNames makes the
                // next click restart the item from scratch.
                _cancelledDownloadNames.Add(sw.Name);
                _canceledInstallNames.Add(sw.Name);
                sw.Status = SoftwareStatus.NotInstalled;

                if (nameLabel != null)
                {
                    nameLabel.Text = sw.Name;
                    nameLabel.ForeColor = ColorTextPrimary;
                }
                if (versionLabel != null)
                {
                    versionLabel.Text = "下载未完成，已取消";
                    versionLabel.ForeColor = ColorDanger;
                }
                installBtn.Text = "重新安装";
                installBtn.BackColor = ColorDanger;
                return true;
            }

            // ==========================================================
            // 2. 检查安装队列中的（已经下载完成，排队等安装）
            // ==========================================================
            if (_installQueueCts.TryGetValue(sw.Name, out var instCts))
            {
                // Cancelling the install token makes EnqueueInstall's slot wait throw, or trips
                // its check right after the wait. That task then shows the cancelled card and
                // decrements the running count.
                instCts.Cancel();
                _installQueueCts.TryRemove(sw.Name, out _);

                _cancelledDownloadNames.Add(sw.Name);
                _canceledInstallNames.Add(sw.Name);
                sw.Status = SoftwareStatus.NotInstalled;

                if (nameLabel != null)
                {
                    nameLabel.Text = sw.Name;
                    nameLabel.ForeColor = ColorTextPrimary;
                }
                if (versionLabel != null)
                {
                    versionLabel.Text = "安装未开始，已取消";
                    versionLabel.ForeColor = ColorDanger;
                }
                installBtn.Text = "重新安装";
                installBtn.BackColor = ColorDanger;
                return true;
            }

            // ==========================================================
            // 3. 检查下载队列中的（排队等下载或正在下载）
            // ==========================================================
            if (_queueCts.TryGetValue(sw.Name, out var queueCts))
            {
                // Only items still waiting for a download slot are cancelled through the queue
                // token. Once a name is in _activeDownloadNames, DownloadAsync is running without
                // that token, so the item skips this block and stage 4 stops it through
                // CancelDownload.
                if (!_activeDownloadNames.ContainsKey(sw.Name))
                {
                    // The token makes the slot wait in the download task throw. Its filtered catch
                    // then posts the cancelled card and decrements the running count.
                    queueCts.Cancel();
                    _queueCts.TryRemove(sw.Name, out _);

                    _cancelledDownloadNames.Add(sw.Name);
                    _canceledInstallNames.Add(sw.Name);
                    sw.Status = SoftwareStatus.NotInstalled;

                    if (nameLabel != null)
                    {
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                    }
                    if (versionLabel != null)
                    {
                        versionLabel.Text = "下载未完成，已取消";
                        versionLabel.ForeColor = ColorDanger;
                    }
                    installBtn.Text = "重新安装";
                    installBtn.BackColor = ColorDanger;
                    return true;
                }
            }

            // ==========================================================
            // 4. 检查单个下载中的（信号量已获取）
            // ==========================================================
            if (sw.Status == SoftwareStatus.Downloading || sw.Status == SoftwareStatus.Preparing
                || installBtn.Text == "准备中..." || installBtn.Text == "取消" || installBtn.Text == "安装中...")
            {
                // Fallback for an active download, matched by status or by any in-flight button
                // text. The name is marked cancelled first, so any progress callback already
                // queued for the UI thread bails out instead of rewriting the card.
                _cancelledDownloadNames.Add(sw.Name);

                if (_progressHandlers == null) _progressHandlers = new ConcurrentDictionary<string, EventHandler<DownloadProgressEventArgs>>();
                // The stored handler is unsubscribed and its entry removed. The download task
                // checks that entry before subscribing, so a task still waiting behind an older
                // same-name task will abandon itself.
                if (_progressHandlers.TryGetValue(sw.Name, out var oldHandler) && _downloadManager != null)
                {
                    _downloadManager.ProgressChanged -= oldHandler;
                    _progressHandlers.TryRemove(sw.Name, out _);
                }

                // Once the downloader stops, DownloadAsync either returns without a Downloaded
                // event or throws. The download task's own paths then decrement the running count,
                // and its finally releases the slot.
                _downloadManager?.CancelDownload(sw.Name);

                // 兜底：如果进程已启动但不在跟踪表里，也杀掉
                if (_runningInstallProcesses.TryGetValue(sw.Name, out var procToKill))
                {
                    try { if (!procToKill.HasExited) procToKill.Kill(); } catch { }
                    _runningInstallProcesses.TryRemove(sw.Name, out _);
                }

                sw.Status = SoftwareStatus.NotInstalled;
                if (nameLabel != null)
                {
                    nameLabel.Text = sw.Name;
                    nameLabel.ForeColor = ColorTextPrimary;
                }
                if (versionLabel != null)
                {
                    versionLabel.Text = "下载未完成，已取消";
                    versionLabel.ForeColor = ColorDanger;
                }
                installBtn.Text = "重新安装";
                installBtn.BackColor = ColorDanger;

                _canceledInstallNames.Add(sw.Name);
                return true;
            }

            // Nothing matched, so idle, installed or already finished items are left unchanged.
            return false;
        }


        /// <summary>
        /// 下载并静默安装单个装机必备软件（流水线：独立信号量排队）
        /// </summary>
        private void StartDownloadAndSilentInstall(
            SoftwareInfo sw,
            NoFocusButton installBtn,
            Label nameLabel,
            Label versionLabel,
            int batchCount = 1)
        {
            if (sw == null) return;

            // A new run must not inherit the cancelled mark; otherwise the progress handler below
            // would drop every update for this item.
            _cancelledDownloadNames.Remove(sw.Name);

            // 清除旧的预取消标记，避免"下载未完成就取消"后的重下残留导致瞬间完成
            if (_downloadManager is HttpClientDownloader httpDl)
            {
                // Only the HttpClient downloader keeps a per-name pre-cancel mark; other
                // downloaders have nothing to clear.
                httpDl.ClearPreCancel(sw.Name);
            }

            // --- 装机必备开始安装，按钮变为取消 ---
            _isInstallingRecommended = true;
            // Each call adds one to the running count. Terminal paths below and in EnqueueInstall
            // and ExecuteSilentInstall take one away on the UI thread, and the install-all button
            // is restored when the count drops to zero.
            _installingRecommendedCount++;
            if (_installAllBtn != null)
            {
                _installAllBtn.Text = "一键取消(C)";
                _installAllBtn.BackColor = ColorDanger;
            }

            installBtn.Text = "取消";
            installBtn.BackColor = Color.Orange;  // 橙色
            versionLabel.Text = "排队下载中...";
            versionLabel.ForeColor = Color.Orange;
            sw.Status = SoftwareStatus.Preparing;

            var cts = new CancellationTokenSource();
            // Registered under the name so CancelRecommendedCard can stop the wait for a download
            // slot. A later run for the same name overwrites this entry.
            _queueCts[sw.Name] = cts;

            // 下载是否成功的标记（用于决定是否排队安装）
            bool downloadSucceeded = false;

            // 保存进度事件处理器的引用，以便取消时可以精确移除
            EventHandler<DownloadProgressEventArgs> progressHandler = null;
            // Runs on the downloader's side for every item's events, so it filters by name first.
            // downloadSucceeded is set before marshalling to the UI thread, so the check after
            // DownloadAsync returns does not depend on the UI having processed the event yet.
            progressHandler = (sender, e) =>
            {
                if (e.SoftwareName != sw.Name) return;

                if (e.Status == SoftwareStatus.Downloaded)
                    downloadSucceeded = true;

                this.BeginInvoke((Action)(() =>
                {
                    // 如果该软件已被标记为取消，忽略进度更新，防止 UI 状态被重置
                    if (_cancelledDownloadNames.Contains(sw.Name)) return;

                    sw.Progress = e.Progress;
                    if (e.Status == SoftwareStatus.Downloading)
                    {
                        versionLabel.Text = $"下载中 {e.Progress}%";
                        installBtn.Text = "取消";
                        installBtn.BackColor = ColorDanger;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 下载中 {e.Progress}%";
                            _statusLabel.ForeColor = ColorWarning;
                        }
                    }
                    else if (e.Status == SoftwareStatus.Downloaded)
                    {
                        // After Downloaded, the card shows that it is waiting to install. The
                        // download task queues the actual install separately once DownloadAsync
                        // returns.
                        versionLabel.Text = "下载完成，排队安装中...";
                        installBtn.Text = "取消";
                        installBtn.BackColor = Color.Orange;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 下载完成，排队安装中...";
                            _statusLabel.ForeColor = Color.Orange;
                        }
                    }
                    else if (e.Status == SoftwareStatus.Failed)
                    {
                        // 取消导致的失败不处理，外部 catch 已统一处理
                        if (e.IsCancelled) return;
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                        versionLabel.Text = "下载失败";
                        versionLabel.ForeColor = ColorDanger;
                        installBtn.Text = "重新安装";
                        installBtn.BackColor = ColorDanger;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 下载失败";
                            _statusLabel.ForeColor = ColorDanger;
                        }
                        // 主动摘除进度事件订阅，防止 Downloader 侧取消后发出残留事件把状态覆盖为"下载中"
                        if (_downloadManager != null)
                            _downloadManager.ProgressChanged -= progressHandler;
                        _progressHandlers?.TryRemove(sw.Name, out _);
                    }
                }));
            };

            // 存储 handler 引用到字典
            if (_progressHandlers == null) _progressHandlers = new ConcurrentDictionary<string, EventHandler<DownloadProgressEventArgs>>();
            // Storing the handler before the task starts lets the task detect that it was
            // superseded: a cancel removes this entry, and a newer run for the same name replaces
            // it.
            _progressHandlers[sw.Name] = progressHandler;

            // 方法级变量：用于在任务内部识别自身（避免 action 在未赋值时捕获）
            Task currentDownloadTask = null;

            // The task runs in this order: wait out any older task for the same name, confirm its
            // handler is still the registered one, subscribe, take a recommended download slot,
            // download, then hand off to EnqueueInstall on the UI thread.
            currentDownloadTask = Task.Run(async () =>
            {
                // --- 重叠等待：如果同名软件仍有未完成任务，先等它彻底结束 ---
                if (_recommendedDownloadTasks.TryGetValue(sw.Name, out var prevDl) && prevDl != currentDownloadTask)
                {
                    try { await prevDl; } catch { }
                }
                // Registering only after the older task finishes keeps the table pointing at the
                // newest task for the name. The finally block removes the entry only if it still
                // points to this task, so a newer run's entry survives.
                _recommendedDownloadTasks[sw.Name] = currentDownloadTask;

                // 进度处理器已被移除或替换（期间被取消或重新点击），放弃本次任务
                if (_progressHandlers == null || !_progressHandlers.TryGetValue(sw.Name, out var registeredHandler) || registeredHandler != progressHandler)
                {
                    // Abandoned tasks still show the cancelled card and take their share off the
                    // running count, because the call that created them added one.
                    this.BeginInvoke((Action)(() =>
                    {
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                        versionLabel.Text = "下载未完成，已取消";
                        versionLabel.ForeColor = ColorDanger;
                        installBtn.Text = "重新安装";
                        installBtn.BackColor = ColorDanger;
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                    return;
                }
                // Subscribing only after the superseded check keeps an abandoned run from
                // receiving progress events.
                _downloadManager.ProgressChanged += progressHandler;

                bool semaphoreAcquired = false;
                try
                {
                    // 排队下载（通过 CancellationToken 接收取消信号）
                    await _downloadSemaphoreRecommended.WaitAsync(cts.Token);
                    // semaphoreAcquired guards the Release in finally, so a cancelled wait never
                    // releases a slot it did not get.
                    semaphoreAcquired = true;
                    // The active mark tells CancelRecommendedCard to stop this item through the
                    // downloader instead of the queue token.
                    _activeDownloadNames[sw.Name] = 1;

                    // 获取信号量后再次检查取消状态（排除在排队期间被取消的情况）
                    cts.Token.ThrowIfCancellationRequested();

                    // Applied after taking the slot, so the per-file connection count matches this
                    // batch at the moment the download begins.
                    ApplyAria2ConcurrencyForDownloads(forRecommended: true, batchCount: batchCount);

                    this.BeginInvoke((Action)(() =>
                    {
                        installBtn.Text = "准备中...";
                        installBtn.BackColor = ColorPrimary;
                        versionLabel.Text = "准备中...";
                        versionLabel.ForeColor = ColorTextSecondary;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 准备中...";
                            _statusLabel.ForeColor = ColorWarning;
                        }
                    }));

                    // No token is passed here. Cancellation from this point goes through the
                    // downloader's CancelDownload and comes back either as an exception or as a
                    // return without a Downloaded event.
                    await _downloadManager.DownloadAsync(sw, false);

                    // 下载失败或被中断，跳过安装
                    if (!downloadSucceeded)
                    {
                        // A return without a Downloaded event, from a failure or a stop, ends here
                        // without installing. The card itself is left to the progress handler or
                        // to CancelRecommendedCard, so only the status bar and the running count
                        // change.
                        Logger.Info($"[装机必备] {sw.Name} 下载未成功，跳过静默安装");
                        this.BeginInvoke((Action)(() =>
                        {
                            if (_statusLabel != null)
                            {
                                _statusLabel.Text = $"安装详情: {sw.Name} 下载失败，请重新安装";
                                _statusLabel.ForeColor = ColorDanger;
                            }
                            _installingRecommendedCount--;
                            if (_installingRecommendedCount <= 0)
                            {
                                _installingRecommendedCount = 0;
                                _isInstallingRecommended = false;
                                RestoreInstallAllButton();
                            }
                        }));
                        return;
                    }

                    // 下载完成 → 排队等安装（通过安装队列信号量控制）
                    this.BeginInvoke((Action)(() =>
                    {
                        versionLabel.Text = "排队安装中...";
                        installBtn.Text = "取消";
                        installBtn.BackColor = Color.Orange;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 排队安装中...";
                            _statusLabel.ForeColor = Color.Orange;
                        }
                        // 创建安装阶段的取消令牌
                        var installCts = new CancellationTokenSource();
                        // Created and registered on the UI thread before EnqueueInstall starts. A
                        // cancel click, which also runs on the UI thread, therefore sees either no
                        // install entry or a complete one.
                        _installQueueCts[sw.Name] = installCts;
                        EnqueueInstall(sw, installBtn, nameLabel, versionLabel, installCts.Token);
                    }));
                }
                catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    // 排队阶段被取消
                    Logger.Info($"[装机必备] 取消排队: {sw.Name}");
                    // The filter sends only cancellations of this item's own queue token here.
                    // Those arrive during the slot wait or at the check right after it; the card
                    // is set to cancelled and the item is remembered so the next click restarts
                    // it.
                    this.BeginInvoke((Action)(() =>
                    {
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                        versionLabel.Text = "下载未完成，已取消";
                        versionLabel.ForeColor = ColorDanger;
                        installBtn.Text = "重新安装";
                        installBtn.BackColor = ColorDanger;
                        _canceledInstallNames.Add(sw.Name);
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 下载未完成，已取消下载";
                            _statusLabel.ForeColor = ColorDanger;
                        }
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                }
                catch (OperationCanceledException)
                {
                    // 下载阶段被取消
                    Logger.Info($"[装机必备] 下载已取消: {sw.Name}");
                    // Other cancellations, such as one surfacing from the downloader after
                    // CancelDownload, update only the status bar and the running count. The card
                    // text is left as it is.
                    this.BeginInvoke((Action)(() =>
                    {
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 下载未完成，已取消下载";
                            _statusLabel.ForeColor = ColorDanger;
                        }
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Logger.Error($"[装机必备] 下载失败: {ex.Message}");
                    this.BeginInvoke((Action)(() =>
                    {
                        // Any other exception marks the item Failed, which makes the next click
                        // reset it and start over. The status bar shows GetShortErrorMessage's
                        // form of the exception message.
                        sw.Status = SoftwareStatus.Failed;
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                        versionLabel.Text = "下载失败";
                        versionLabel.ForeColor = ColorDanger;
                        installBtn.Text = "重新安装";
                        installBtn.BackColor = ColorDanger;
                        string shortErr = GetShortErrorMessage(ex.Message);
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 下载未完成，{shortErr}";
                            _statusLabel.ForeColor = ColorDanger;
                        }
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                }
                finally
                {
                    // 清理资源
                    if (_downloadManager != null)
                        _downloadManager.ProgressChanged -= progressHandler;
                    // Release only a slot this task actually took; a cancelled wait must not raise
                    // the semaphore count.
                    if (semaphoreAcquired)
                        _downloadSemaphoreRecommended.Release();
                    // Queue and active-download entries are removed on every exit path; the
                    // install-queue entry added by the success path stays until EnqueueInstall
                    // ends, so a cancel while the item waits to install still finds it.
                    _queueCts.TryRemove(sw.Name, out _);
                    _activeDownloadNames.TryRemove(sw.Name, out _);
                    if (_recommendedDownloadTasks.TryGetValue(sw.Name, out var currentDl) && currentDl == currentDownloadTask)
                        _recommendedDownloadTasks.TryRemove(sw.Name, out _);
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// 将一个已完成下载的软件排队到安装队列中，由安装信号量控制并发度
        /// </summary>
        private void EnqueueInstall(
            SoftwareInfo sw,
            NoFocusButton installBtn,
            Label nameLabel,
            Label versionLabel,
            CancellationToken installCt)
        {
            // Fire-and-forget: this task runs on the thread pool and owns the install slot until
            // it hands it to ExecuteSilentInstall.
            _ = Task.Run(async () =>
            {
                // The batch generation is captured before waiting, so a batch cleared while this
                // item was queued is detected once a slot is granted.
                long myGeneration = _recommendedBatchGeneration;
                bool semaphoreAcquired = false;
                bool installStarted = false;
                try
                {
                    await _installSemaphoreRecommended.WaitAsync(installCt);
                    semaphoreAcquired = true;

                    // 检查批次是否已作废（用户在队列中途清除了批次）
                    if (myGeneration != _recommendedBatchGeneration)
                    {
                        Logger.Info($"[装机必备] 批次已作废，放弃安装排队: {sw.Name}");
                        // Throwing routes a stale batch through the same cancelled-card path as a
                        // user cancel.
                        throw new OperationCanceledException();
                    }

                    // 取消检查
                    if (installCt.IsCancellationRequested)
                    {
                        // Covers a cancel that lands after the wait returned but before the
                        // install began. The finally releases the slot because installStarted is
                        // still false.
                        this.BeginInvoke((Action)(() =>
                        {
                            nameLabel.Text = sw.Name;
                            nameLabel.ForeColor = ColorTextPrimary;
                            versionLabel.Text = "安装未开始，已取消";
                            versionLabel.ForeColor = ColorDanger;
                            installBtn.Text = "重新安装";
                            installBtn.BackColor = ColorDanger;
                            if (_statusLabel != null)
                            {
                                _statusLabel.Text = $"安装详情: {sw.Name} 安装未开始，已取消";
                                _statusLabel.ForeColor = ColorDanger;
                            }
                            _installingRecommendedCount--;
                            if (_installingRecommendedCount <= 0)
                            {
                                _installingRecommendedCount = 0;
                                _isInstallingRecommended = false;
                                RestoreInstallAllButton();
                            }
                        }));
                        return;
                    }

                    // Set before the UI update and the call. From here on the finally leaves the
                    // slot to ExecuteSilentInstall, which releases it on each of its exit paths.
                    installStarted = true;
                    this.BeginInvoke((Action)(() =>
                    {
                        sw.Status = SoftwareStatus.Installing;
                        versionLabel.Text = "安装中...";
                        installBtn.Text = "取消";
                        installBtn.BackColor = ColorWarning;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 安装中...";
                            _statusLabel.ForeColor = ColorWarning;
                        }
                    }));

                    // ExecuteSilentInstall returns as soon as the installer process starts;
                    // waiting for its exit happens in a further task.
                    ExecuteSilentInstall(sw, installBtn, nameLabel, versionLabel);
                }
                catch (OperationCanceledException)
                {
                    // Reached by a cancelled slot wait or by the stale-batch throw above.
                    Logger.Info($"[装机必备] 取消安装排队: {sw.Name}");
                    this.BeginInvoke((Action)(() =>
                    {
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                        versionLabel.Text = "安装未开始，已取消";
                        versionLabel.ForeColor = ColorDanger;
                        installBtn.Text = "重新安装";
                        installBtn.BackColor = ColorDanger;
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = $"安装详情: {sw.Name} 安装未开始，已取消";
                            _statusLabel.ForeColor = ColorDanger;
                        }
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Other exceptions are only logged; the card and the running count are not
                    // changed here.
                    Logger.Error($"[装机必备] 安装排队异常: {ex.Message}");
                }
                finally
                {
                    // The install-queue entry is removed on every exit, so once the installer
                    // starts, only the running-process table refers to this item.
                    _installQueueCts.TryRemove(sw.Name, out _);
                    // 安装真正开始了，就不在这里释放了（等安装完成或失败后释放）
                    // 若没开始则需要释放
                    if (semaphoreAcquired && !installStarted)
                        _installSemaphoreRecommended.Release();
                }
            });
        }

        /// <summary>
        /// 执行单个软件的静默安装。
        /// </summary>
        private void ExecuteSilentInstall(
            SoftwareInfo sw,
            NoFocusButton installBtn,
            Label nameLabel,
            Label versionLabel)
        {
            Logger.Info($"[装机必备] ExecuteSilentInstall 开始: {sw.Name}");
            try
            {
                // The installer path is computed again from the download directory and the item.
                string localPath = DownloadUtils.GetLocalSavePath(_downloadManager.DownloadDirectory, sw);
                if (!File.Exists(localPath))
                {
                    Logger.Warn($"[装机必备] 安装文件不存在: {sw.Name}, path={localPath}");
                    this.BeginInvoke((Action)(() =>
                    {
                        // A missing file completes the card with code -1. The slot is released on
                        // this thread so the next queued install can proceed, and the running
                        // count is decremented afterwards on the UI thread.
                        OnSilentInstallComplete(sw, installBtn, nameLabel, versionLabel, -1);
                    }));
                    _installSemaphoreRecommended.Release();
                    this.BeginInvoke((Action)(() =>
                    {
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                    return;
                }

                // Items without their own arguments get /S.
                string args = sw.InstallArgs;
                if (string.IsNullOrEmpty(args))
                    args = "/S";

                Logger.Info($"[装机必备] 静默安装: {localPath} {args}");

                // The installer is started directly, without a shell and without a window.
                var psi = new ProcessStartInfo
                {
                    FileName = localPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb = "runas"
                };

                sw.Status = SoftwareStatus.Installing;

                Process process;
                try
                {
                    process = Process.Start(psi);
                }
                catch (Exception startEx)
                {
                    Logger.Error($"[装机必备] Process.Start 失败: {sw.Name}, {startEx.GetType().Name}");
                    // Rethrowing sends a start failure to the outer catch, which completes the
                    // card with -1 and releases the slot.
                    throw;
                }

                // A null process takes the same outer-catch path as a start failure.
                if (process == null)
                    throw new Exception("无法启动安装程序");

                Logger.Info($"[装机必备] Process.Start 完成: {sw.Name}, pid={process.Id}");
                // 记录正在运行的子进程，供取消时 Kill 使用
                _runningInstallProcesses[sw.Name] = process;

                // The wait runs in a separate task, so this method, and the EnqueueInstall task
                // that called it, finish while the installer is still running.
                Task.Run(async () =>
                {
                    // 等待进程退出：使用 WaitForExitAsync 替代轮询 HasExited，
                    // 避免安装程序假死时 UI 上永久显示"安装中"的状态。
                    // 35 分钟安全超时兜底：若安装程序出异常无响应，可自动释放资源。
                    var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(35));
                    try
                    {
                        // A kill from CancelRecommendedCard also ends this wait, so a cancelled
                        // install passes through the same completion steps below.
                        await process.WaitForExitAsync(timeoutCts.Token);
                        Logger.Info($"[装机必备] WaitForExitAsync 完成: {sw.Name}, code={process.ExitCode}");
                    }
                    catch (OperationCanceledException) when (timeoutCts.Token.IsCancellationRequested)
                    {
                        Logger.Warn($"[装机必备] 安装超时(35分钟)，强制终止: {sw.Name}");
                        try { process.Kill(); } catch { }
                    }
                    catch (Exception waitEx)
                    {
                        // Other wait failures are logged, and the code still goes on to read the
                        // exit code.
                        Logger.Warn($"[装机必备] WaitForExitAsync 异常: {sw.Name}, {waitEx.GetType().Name}");
                    }
                    finally
                    {
                        timeoutCts.Dispose();
                    }

                    bool success = false;
                    string exitCodeStr = "N/A";
                    try
                    {
                        // ExitCode throws if the process has not exited, for example when the
                        // timeout kill failed, and that counts as failure.
                        int exitCode = process.ExitCode;
                        exitCodeStr = exitCode.ToString();
                        // Exit codes 0, 3010 and 1001 count as success; any other code, e.g. 1 or
                        // a negative value, is a failure.
                        success = (exitCode == 0 || exitCode == 3010 || exitCode == 1001);
                    }
                    catch { /* 获取退出码失败，视为未成功 */ }

                    Logger.Info($"[装机必备] 安装退出码: {sw.Name}, exitCode={exitCodeStr}, success={success}");

                    // TryRemove does nothing when a cancel already removed the entry.
                    _runningInstallProcesses.TryRemove(sw.Name, out _);
                    process.Dispose();
                    // The card callback gets 0 for success and 1 for failure; -1 is used elsewhere
                    // in this method for a missing file or a failed start.
                    this.BeginInvoke((Action)(() =>
                    {
                        OnSilentInstallComplete(sw, installBtn, nameLabel, versionLabel, success ? 0 : 1);
                    }));

                    // The slot is released between the two posts, on this thread, so the next
                    // queued install can start without waiting for the UI. BeginInvoke keeps
                    // posting order, so the card is updated before the running count.
                    _installSemaphoreRecommended.Release();
                    this.BeginInvoke((Action)(() =>
                    {
                        _installingRecommendedCount--;
                        if (_installingRecommendedCount <= 0)
                        {
                            _installingRecommendedCount = 0;
                            _isInstallingRecommended = false;
                            RestoreInstallAllButton();
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                // Exceptions raised before the wait task starts, including a rethrown start
                // failure or a null process, end up here and take the -1 path.
                Logger.Error($"[装机必备] 静默安装失败: {sw.Name}, {ex.GetType().Name}");
                this.BeginInvoke((Action)(() =>
                {
                    OnSilentInstallComplete(sw, installBtn, nameLabel, versionLabel, -1);
                }));
                _installSemaphoreRecommended.Release();
                this.BeginInvoke((Action)(() =>
                {
                    _installingRecommendedCount--;
                    if (_installingRecommendedCount <= 0)
                    {
                        _installingRecommendedCount = 0;
                        _isInstallingRecommended = false;
                        RestoreInstallAllButton();
                    }
                }));
            }
        }

        /// <summary>
        /// 全角 → 半角：将全角 ASCII 字符和全角空格统一为半角 ASCII。
        /// </summary>
        private static string ToHalfWidth(string input)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(input)) return input;
            var sb = new StringBuilder(input.Length);
            // Full-width forms U+FF01 to U+FF5E sit a fixed 0xFEE0 above ASCII 0x21 to 0x7E. For
            // example, U+FF21 minus 0xFEE0 gives 0x41, the letter A. Every other character is
            // copied as is.
            foreach (char c in input)
            {
                // The ideographic space U+3000 lies outside that block, so it is mapped
                // separately.
                if (c == '\u3000') sb.Append(' ');                       // 全角空格 → 半角空格
                else if (c >= '\uFF01' && c <= '\uFF5E') sb.Append((char)(c - '\uFEE0')); // 全角 ASCII → 半角 ASCII
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // ==========================================================================
        // 分页控制
        // ==========================================================================
        /// <summary>
        /// 更新分页控件的显示状态
        /// </summary>
        private void UpdatePagination()
        {
            // The recommended list is never paginated.
            if (_currentCategory == "装机必备")
            {
                RemovePaginationPanel();
                return;
            }

            // Twenty items per page: 45 filtered items give ceiling(2.25) = 3 pages, and zero
            // items still give one page.
            _totalPages = Math.Max(1, (int)Math.Ceiling(_totalFiltered / 20d));

            // 确保当前页在有效范围内
            if (_currentPage > _totalPages) _currentPage = _totalPages;
            // The current page is clamped into the range 1 to _totalPages, e.g. page 5 becomes 3
            // when the filter shrinks to 45 items.
            if (_currentPage < 1) _currentPage = 1;

            // A single page needs no controls, so the panel is removed, but the clamped page
            // number above is kept.
            if (_totalFiltered <= 20)
            {
                RemovePaginationPanel();
                return;
            }

            // Errors while building the panel are logged and swallowed, so they do not propagate
            // to the caller.
            try
            {
                CreateOrUpdatePaginationPanel();
            }
            catch (Exception ex)
            {
                Logger.Error($"[分页] CreateOrUpdatePaginationPanel 异常: {ex}");
            }
        }

        /// <summary>
        /// 创建或更新分页面板
        /// </summary>
        private void CreateOrUpdatePaginationPanel()
        {
            // The panel is rebuilt from scratch on every call rather than updated in place.
            RemovePaginationPanel();

            // 创建按钮面板
            _paginationBtnPanel = new FlowLayoutPanel
            {
                Name = "_paginationBtnPanel",
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // 上一页按钮
            var btnPrev = CreatePageButton("<", 0, 0, 34, 26);
            btnPrev.Margin = new Padding(0, 0, 2, 0);
            // The target is read from _currentPage at click time, so it can be 0 on the first page
            // or _totalPages + 1 on the last. The previous and next buttons are not disabled here.
            btnPrev.Click += (s, e) => GoToPage(_currentPage - 1);
            _paginationBtnPanel.Controls.Add(btnPrev);

            // 页码按钮
            var pageNumbers = GetPageNumbers(_currentPage, _totalPages);
            for (int i = 0; i < pageNumbers.Count; i++)
            {
                int page = pageNumbers[i];
                // GetPageNumbers uses 0 as a gap marker, shown as a disabled ellipsis with no
                // click handler.
                string text = page == 0 ? "…" : page.ToString();
                bool isCurrent = page == _currentPage;

                var btn = CreatePageButton(text, 0, 0, 34, 26);
                btn.Margin = new Padding(2, 0, 2, 0);
                btn.Enabled = page != 0;

                if (isCurrent)
                {
                    btn.BackColor = ColorPrimary;
                    btn.ForeColor = Color.White;
                    // The current page is highlighted and disabled so it cannot be clicked again.
                    btn.Enabled = false;
                }

                if (page > 0)
                {
                    // Each closure captures its own page number.
                    int target = page;
                    btn.Click += (s, e) => GoToPage(target);
                }

                _paginationBtnPanel.Controls.Add(btn);
            }

            // 下一页按钮
            var btnNext = CreatePageButton(">", 0, 0, 34, 26);
            btnNext.Margin = new Padding(2, 0, 0, 0);
            btnNext.Click += (s, e) => GoToPage(_currentPage + 1);
            _paginationBtnPanel.Controls.Add(btnNext);

            // 添加到状态栏（靠右放置）
            PositionPaginationButtons();
            // Positioned before being added, so it appears in place from the start.
            _statusBarPanel.Controls.Add(_paginationBtnPanel);

            // 监听状态栏大小变化，重新定位分页按钮
            _statusBarPanel.Resize += OnStatusBarResizeForPagination;

            // The resize handler added just above keeps the panel right-aligned later;
            // PerformLayout applies the new controls now.
            _statusBarPanel.PerformLayout();
        }

        private void OnStatusBarResizeForPagination(object sender, EventArgs e)
        {
            PositionPaginationButtons();
        }

        private void PositionPaginationButtons()
        {
            // Does nothing once the panel is gone or disposed, which also covers calls from the
            // resize handler.
            if (_paginationBtnPanel == null || _paginationBtnPanel.IsDisposed) return;

            int rightMargin = 16; // 默认右边距
            // With the upgrade button visible, the margin reaches past it. A bar 800 pixels wide
            // with the button at X 650 gives 800 - 650 + 8 = 158, leaving an 8-pixel gap.
            if (_statusUpgradeBtn != null && _statusUpgradeBtn.Visible)
            {
                // 更新按钮可见时，分页按钮放在它的左侧
                rightMargin = _statusBarPanel.Width - _statusUpgradeBtn.Location.X + 8;
            }

            // x is clamped at 0 for a narrow bar, and y is fixed at 7 pixels.
            int x = _statusBarPanel.Width - _paginationBtnPanel.Width - rightMargin;
            _paginationBtnPanel.Location = new Point(Math.Max(0, x), 7);
        }
    }
}
