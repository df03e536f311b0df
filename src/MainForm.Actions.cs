using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;

namespace SoftwareManager
{
    /// <summary>
    /// 主界面：软件卡片与装机必备卡片的事件处理
    /// </summary>
    public partial class MainForm
    {
        /// <summary>异步加载软件图标，在 UI 线程设置</summary>
        private async void LoadIconAsync(PictureBox pictureBox, SoftwareInfo software)
        {
            try
            {
                Image icon = await _iconCacheService.GetIconAsync(software.IconUrl, software.Category);
                if (icon == null || pictureBox.IsDisposed) return;
                if (pictureBox.InvokeRequired)
                    pictureBox.BeginInvoke((Action)(() => pictureBox.Image = icon));
                else
                    pictureBox.Image = icon;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[图标] 加载失败: {software.Name}, {ex.Message}");
            }
        }

        /// <summary>已记录的绿色软件恢复为「已安装」，版本取记录的版本</summary>
        private void RestorePortableStates(List<SoftwareInfo> list)
        {
            foreach (var sw in list.Where(s => s.IsPortable && PortableStateService.IsRecorded(s.Name)))
            {
                sw.InstalledVersion = PortableStateService.GetRecordedVersion(sw.Name);
                sw.Status = SoftwareStatus.Installed;
            }
        }

        /// <summary>
        /// 软件卡片按钮：安装 / 取消 / 运行绿色软件 / 升级 / 重试。
        /// 先占分类列表的下载信号量下载，成功后再占安装信号量安装。
        /// </summary>
        private async void OnActionButtonClick(StyledButton button, SoftwareInfo software, ProgressBar progressBar)
        {
            // 按下时按钮显示「取消」：排队中的直接出队，下载中的交给下载组件取消
            if (_pendingCancelClick.Remove(software.Name))
            {
                if (_queueCts.TryRemove(software.Name, out var queued))
                    queued.Cancel();
                else
                    _downloadManager?.CancelDownload(software.Name);
                return;
            }

            if (software.IsPortable && software.Status == SoftwareStatus.Installed)
            {
                // 绿色软件已下载：直接运行；文件不在了就重新下载
                string exePath = TryGetPortableExePath(software);
                if (exePath != null && File.Exists(exePath))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        ShowCenteredTip("启动失败: " + ex.Message, "提示", MessageBoxIcon.Warning, true);
                    }
                    return;
                }
            }
            else if (software.Status == SoftwareStatus.Installed && !software.IsUpgrade
                && !_canceledUpgradeNames.Contains(software.Name) && !_canceledInstallNames.Contains(software.Name))
            {
                // 已安装：重新安装走「已安装 ▼」的悬浮窗
                return;
            }
            else if (software.Status != SoftwareStatus.NotInstalled && software.Status != SoftwareStatus.Failed
                && software.Status != SoftwareStatus.Installed)
            {
                // 正在准备、下载或安装
                return;
            }
            if (_downloadManager == null) return;

            _canceledInstallNames.Remove(software.Name);
            _canceledUpgradeNames.Remove(software.Name);
            _failedUpgradeNames.Remove(software.Name);
            // 未安装（含重新安装）不带旧版本，安装后的版本以检测结果为准
            if (software.Status == SoftwareStatus.NotInstalled) software.InstalledVersion = null;

            software.Status = SoftwareStatus.Preparing;
            UpdateActionButton(button, software);
            progressBar.Value = 0;
            progressBar.Visible = true;

            IDownloader downloader = _downloadManager;
            SemaphoreSlim downloadSemaphore = _downloadSemaphoreCategory;
            SemaphoreSlim installSemaphore = _installSemaphoreCategory;
            bool downloaded = false;
            EventHandler<DownloadProgressEventArgs> onDownloaded = (s, e) =>
            {
                if (e.SoftwareName == software.Name && e.Status == SoftwareStatus.Downloaded) downloaded = true;
            };
            var queueCts = new CancellationTokenSource();
            _queueCts[software.Name] = queueCts;
            downloader.ProgressChanged += onDownloaded;
            try
            {
                await downloadSemaphore.WaitAsync(queueCts.Token);
                _queueCts.TryRemove(software.Name, out _);
                try
                {
                    ApplyAria2ConcurrencyForDownloads(false);
                    (downloader as HttpClientDownloader)?.ClearPreCancel(software.Name);
                    await Task.Run(() => downloader.DownloadAsync(software, false));
                }
                finally
                {
                    downloadSemaphore.Release();
                }

                if (!downloaded) return;
                string filePath = DownloadUtils.GetLocalSavePath(downloader.DownloadDirectory, software);
                await installSemaphore.WaitAsync();
                try
                {
                    await Task.Run(() => downloader.RunInstaller(software, filePath));
                }
                finally
                {
                    installSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                OnDownloadProgressChanged(downloader, new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "已取消下载",
                    IsCancelled = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"[分类列表] 下载安装异常: {software.Name}", ex);
                OnDownloadProgressChanged(downloader, new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = GetShortErrorMessage(ex.Message)
                });
            }
            finally
            {
                downloader.ProgressChanged -= onDownloaded;
                queueCts.Dispose();
            }
        }

        /// <summary>
        /// 下载组件的进度事件：更新软件状态、取消与失败记录，以及列表中对应卡片的进度条、状态文字和按钮
        /// </summary>
        private void OnDownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((Action)(() =>
            {
                var sw = _allSoftware?.FirstOrDefault(s => s.Name == e.SoftwareName);
                if (sw == null)
                {
                    // 与具体软件无关的失败（如下载组件释放失败）
                    if (!string.IsNullOrEmpty(e.Message))
                    {
                        _statusLabel.Text = e.Message;
                        _statusLabel.ForeColor = ColorDanger;
                    }
                    return;
                }

                if (e.IsCancelled)
                {
                    // 升级取消后仍是旧版本，安装取消后是未安装
                    sw.Status = sw.IsUpgrade ? SoftwareStatus.Installed : SoftwareStatus.NotInstalled;
                    (sw.IsUpgrade ? _canceledUpgradeNames : _canceledInstallNames).Add(sw.Name);
                }
                else
                {
                    sw.Status = e.Status;
                    if (e.Status == SoftwareStatus.Downloading) sw.Progress = e.Progress;
                    if (e.Status == SoftwareStatus.Failed && sw.IsUpgrade) _failedUpgradeNames.Add(sw.Name);
                }

                var card = _softwareFlowPanel.Controls.OfType<Panel>().FirstOrDefault(p => p.Tag == sw);
                if (card == null) return;
                // 卡片上的标签依次是：名称、[版本]、描述、元信息、状态
                var labels = card.Controls.OfType<Label>().ToArray();
                var statusLabel = labels[labels.Length - 1];
                var progressBar = card.Controls.OfType<ProgressBar>().First();
                bool busy = sw.Status == SoftwareStatus.Preparing || sw.Status == SoftwareStatus.Downloading;
                progressBar.Visible = busy;
                progressBar.Value = Math.Max(0, Math.Min(100, sw.Progress));
                statusLabel.Text = sw.Status == SoftwareStatus.Downloading
                    ? $"下载中 {e.Progress}%  {e.SpeedText}".Trim()
                    : e.Message;
                statusLabel.Visible = !string.IsNullOrEmpty(statusLabel.Text);
                labels[labels.Length - 2].Text = BuildMetaText(sw);
                UpdateActionButton(card.Controls.OfType<StyledButton>().First(), sw);
            }));
        }

        /// <summary>装机必备卡片静默安装结束：检测到版本即为已安装，否则提示失败</summary>
        private void OnSilentInstallComplete(SoftwareInfo sw, NoFocusButton installBtn, Label nameLabel, Label versionLabel, int exitCode)
        {
            // 安装中被取消时，取消流程已经更新了卡片
            if (_canceledInstallNames.Contains(sw.Name)) return;

            string version = exitCode == 0 ? InstalledDetectionService.Detect(sw.Name, forceRefresh: true) : null;
            nameLabel.Text = sw.Name;
            nameLabel.ForeColor = ColorTextPrimary;
            if (!string.IsNullOrEmpty(version))
            {
                sw.InstalledVersion = version;
                sw.Status = SoftwareStatus.Installed;
                versionLabel.Text = $"v{version}  已安装";
                versionLabel.ForeColor = ColorSuccess;
                installBtn.Text = "已安装 ▼";
                installBtn.BackColor = ColorSuccess;
                _statusLabel.Text = $"安装详情: {sw.Name} 安装成功";
                _statusLabel.ForeColor = ColorSuccess;
            }
            else
            {
                sw.Status = SoftwareStatus.Failed;
                versionLabel.Text = exitCode == 0 ? "安装未完成" : "安装失败";
                versionLabel.ForeColor = ColorDanger;
                installBtn.Text = "重新安装";
                installBtn.BackColor = ColorDanger;
                _statusLabel.Text = $"安装详情: {sw.Name} {versionLabel.Text}";
                _statusLabel.ForeColor = ColorDanger;
            }
        }

        private void Recommended_CheckedChanged(object sender, EventArgs e)
        {
            UpdateInstallAllButton();
        }

        /// <summary>状态栏显示装机必备的已选数量</summary>
        private void UpdateInstallAllButton()
        {
            if (_recommendedGridPanel != null && !_recommendedGridPanel.IsDisposed)
                UpdateRecommendedStatus(_recommendedGridPanel);
        }

        /// <summary>递归收集装机必备卡片（Tag 为 CheckBox 的 Panel）</summary>
        private static void CollectAllCards(Control parent, List<Panel> list)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Panel p && p.Tag is CheckBox && !list.Contains(p))
                    list.Add(p);
                if (c.Controls.Count > 0) CollectAllCards(c, list);
            }
        }
    }
}
