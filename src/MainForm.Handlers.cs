/*
 * Event handlers and helpers for the main window. They paint the bar borders, set category icons
 * and show a load-failure panel with a retry button. They also drive the recommended-software
 * (装机必备) grid: select-all, footer placement, status text, and running installers for downloaded
 * files. The error panel is built once and cached in _errorPanel, and later calls only replace its
 * title text. InstallDownloadedExe records each started installer in _runningInstallProcesses and
 * waits for it on the thread pool. It then updates the row on the UI thread, lowers
 * _installingRecommendedCount and releases _installSemaphoreRecommended once for that process.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;

namespace SoftwareManager
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Hands the update info stored in _latestUpdateInfo to the download-and-install routine,
        /// and does nothing while that field is null.
        /// </summary>
        private void StatusUpgradeBtn_Click(object s, EventArgs e)
        {
            // While an update is downloading (its progress bar shown), a second click does nothing.
            if (_latestUpdateInfo == null || _statusProgressBar.Visible)
                return;

            DownloadAndInstallUpdate(_latestUpdateInfo);
        }

        private void CloseReinstallPopup(object s, EventArgs e)
        {
            try
            {
                // Copying the field to a local gives the queued lambda a fixed reference, even if
                // _reinstallPopup is reassigned before the lambda runs.
                Form popup = this._reinstallPopup;
                if (popup != null && !popup.IsDisposed)
                {
                    // BeginInvoke queues the close on the popup's own thread, so this handler can
                    // be called from any thread. IsDisposed is checked again inside because the
                    // popup can be disposed between queuing and running.
                    popup.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (!popup.IsDisposed)
                                popup.Close();
                        }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws the bottom border on the last pixel row (Height - 1). Drawing at Height would fall
        /// outside the panel and show nothing.
        /// </summary>
        private void _topBarPanel_Paint(object s, PaintEventArgs e)
        {
            using (var pen = new Pen(ColorCardBorder, 1f))
            {
                e.Graphics.DrawLine(pen, 0, _topBarPanel.Height - 1, _topBarPanel.Width, _topBarPanel.Height - 1);
            }
        }

        /// <summary>
        /// Draws the top border on pixel row 0 across the full panel width.
        /// </summary>
        private void _bottomBarPanel_Paint(object s, PaintEventArgs e)
        {
            using (var pen = new Pen(ColorCardBorder, 1f))
            {
                e.Graphics.DrawLine(pen, 0, 0, _bottomBarPanel.Width, 0);
            }
        }

        /// <summary>
        /// Matches a category to its button by exact, case-sensitive name equality.
        /// </summary>
        private static bool IsCategoryOfButton(Category c, CategoryButton btn)
        {
            return c.Name == btn.CategoryName;
        }

        /// <summary>
        /// A disposed button is skipped. Invalidate makes the new icon paint right away instead of
        /// at the next unrelated repaint.
        /// </summary>
        private void ApplyCategoryIcon(CategoryButton btn, Bitmap icon)
        {
            if (!btn.IsDisposed)
            {
                btn.IconImage = icon;
                btn.Invalidate();
            }
        }

        /// <summary>
        /// Hides the loading panel and shows the error view. If _errorPanel already exists, only
        /// the label text changes, and isLoadFailure and the sub-text are not re-evaluated.
        /// Otherwise the whole panel is built and cached.
        /// </summary>
        private void ShowErrorPanelCore(string errorText, bool isLoadFailure)
        {
            this._isLoadingVisible = false;
            if (this._loadingPanel != null)
            {
                this._loadingPanel.Visible = false;
            }

            if (this._errorPanel != null)
            {
                this._errorPanel.Visible = true;
                this._errorPanel.BringToFront();
                // Find searches nested controls recursively by Name, so it relies on titleLabel
                // being named "loadFailureLabel" when first built.
                Control[] items = this._errorPanel.Controls.Find("loadFailureLabel", true);
                if (items.Length != 0 && items[0] is Label label)
                {
                    label.Text = errorText;
                }
                return;
            }

            // The root fills the form. The card inside has Anchor None and is centred by
            // positionCard below, not by docking.
            var root = new DoubleBufferedPanel
            {
                BackColor = ColorBg,
                Dock = DockStyle.Fill,
                Visible = true,
                Tag = "loadFailurePanel"
            };

            var card = new Panel
            {
                BackColor = ColorWhite,
                Size = new Size(320, 300),
                Anchor = AnchorStyles.None,
                Tag = "loadFailureCard"
            };
            root.Controls.Add(card);

            // The icon is centred horizontally in the 320-wide card: (320 - 64) / 2 = 128, 12 px
            // from the top.
            var iconPanel = new BufferedPanel
            {
                BackColor = Color.Transparent,
                Size = new Size(64, 64),
                Location = new Point((card.Width - 64) / 2, 12)
            };
            card.Controls.Add(iconPanel);

            var iconFallback = new BufferedPanel
            {
                BackColor = Color.Transparent,
                Size = new Size(64, 64),
                Visible = true
            };
            // The fallback icon is drawn in code as a grey filled circle with an outline and a
            // bold "!" centred in the 64x64 area.
            iconFallback.OnPaint = g =>
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var circleBrush = new SolidBrush(ColorHex("#F3F4F6")))
                    g.FillEllipse(circleBrush, 0, 0, 64, 64);
                using (var circlePen = new Pen(ColorHex("#D1D5DB"), 1.5f))
                    g.DrawEllipse(circlePen, 1, 1, 62, 62);
                using (var boldFont = SingleFont(26f, FontStyle.Bold))
                using (var boldBrush = new SolidBrush(ColorHex("#9CA3AF")))
                {
                    var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("!", boldFont, boldBrush, new RectangleF(0, 0, 64, 64), sf);
                }
            };
            iconPanel.Controls.Add(iconFallback);

            var titleLabel = new Label
            {
                Font = new Font("Microsoft YaHei", 16, FontStyle.Bold),
                ForeColor = ColorTextPrimary,
                AutoSize = true,
                Text = errorText,
                Name = "loadFailureLabel"
            };
            card.Controls.Add(titleLabel);

            // The backup-config message is chosen only when this is not a load failure and no
            // online config is present. For example, isLoadFailure = true always gives the
            // network-check message.
            bool isBackupConfigFailure = !isLoadFailure && !this.HasOnlineConfig();
            string subText = isBackupConfigFailure ? "备用配置加载失败，请检查本地配置或网络环境" : "请检查网络连接后重试";
            var subLabel = new Label
            {
                Font = new Font("Microsoft YaHei", 13),
                ForeColor = ColorTextSecondary,
                AutoSize = true,
                Text = subText,
                Name = "loadFailureSubLabel"
            };
            card.Controls.Add(subLabel);

            // The button is centred in the card: (320 - 130) / 2 = 95, at y = 208 below the
            // labels.
            var retryBtn = new StyledButton
            {
                Text = "重新连接",
                Font = SingleFont(15, FontStyle.Bold),
                BackColor = ColorPrimary,
                ForeColor = Color.White,
                Size = new Size(130, 44),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Name = "loadFailureRetryBtn",
                Location = new Point((card.Width - 130) / 2, 208)
            };
            retryBtn.FlatAppearance.BorderSize = 0;
            // The captured flag stops re-entrant clicks while LoadConfigAsync is awaited. The
            // button stays enabled but ignores clicks until the finally block clears the flag.
            bool isRetrying = false;
            retryBtn.Click += async (s, e) =>
            {
                if (isRetrying)
                    return;

                isRetrying = true;
                retryBtn.Text = "连接中...";
                retryBtn.BackColor = ColorTranslator.FromHtml("#60A5FA");
                retryBtn.ForeColor = Color.White;
                retryBtn.Cursor = Cursors.Default;

                this.ShowLoadingPanel();

                try
                {
                    // Any exception from the reload is swallowed. The finally block always puts
                    // back the button's text, colours and hand cursor.
                    await this.LoadConfigAsync(true);
                }
                catch { }
                finally
                {
                    retryBtn.Text = "重新连接";
                    retryBtn.BackColor = ColorTranslator.FromHtml("#3B82F6");
                    retryBtn.ForeColor = Color.White;
                    retryBtn.Cursor = Cursors.Hand;
                    isRetrying = false;
                }
            };
            card.Controls.Add(retryBtn);

            // The root is added to the form and cached, so the next call to this method reuses it
            // instead of building another.
            this.Controls.Add(root);
            this._errorPanel = root;
            root.BringToFront();

            // Stacks the labels from y = 108, below the icon that ends at 76, each centred in the
            // 320-wide card. For example, a 30 px-tall title at 108 puts the sub-label at 108 + 30
            // + 8 = 146.
            Action layoutLabels = () =>
            {
                int y = 108;
                titleLabel.Location = new Point((320 - titleLabel.Width) / 2, y);
                y += titleLabel.Height + 8;
                subLabel.Location = new Point((320 - subLabel.Width) / 2, y);
            };
            // AutoSize labels change size after layout, so re-centring on the card's Layout and
            // Resize keeps them centred.
            card.Layout += (s, e) => layoutLabels();
            card.Resize += (s, e) => layoutLabels();

            // Centres the card in the root and clamps to 0, so a root smaller than the card pins
            // the card to the top-left. For example, an 800x600 root gives (240, 150). It does
            // nothing while any size is still 0.
            Action positionCard = () =>
            {
                if (card.Width <= 0 || card.Height <= 0 || root.Width <= 0 || root.Height <= 0)
                    return;
                int x = Math.Max(0, (root.Width - card.Width) / 2);
                int y = Math.Max(0, (root.Height - card.Height) / 2);
                card.Location = new Point(x, y);
            };
            root.Resize += (s, e) => positionCard();
            root.Layout += (s, e) => positionCard();

            // Both layouts run once directly, so positions are correct without waiting for the
            // first Layout or Resize event.
            layoutLabels();
            positionCard();
        }

        /// <summary>
        /// A grid row is a Panel whose Tag holds its CheckBox, and other controls are skipped.
        /// Every row checkbox is set to the select-all state.
        /// </summary>
        private static void SelectAllRecommended(CheckBox selectAllCheckBox, Control gridPanel)
        {
            bool isChecked = selectAllCheckBox.Checked;
            foreach (Control control in gridPanel.Controls)
            {
                if (control is Panel row && row.Tag is CheckBox rowCheckBox)
                {
                    rowCheckBox.Checked = isChecked;
                }
            }
        }

        /// <summary>
        /// Places the footer 220 px from the left with a height of 56 and its bottom edge 40 px
        /// above the client bottom. For example, a client height of 700 gives Y = 604. Heights
        /// under 200, such as a minimized window, leave the footer where it is.
        /// </summary>
        private void PositionRecommendedFooter(Panel footerPanel)
        {
            if (footerPanel.IsDisposed)
                return;
            if (this.ClientSize.Height < 200)
                return;

            footerPanel.Location = new Point(220, this.ClientSize.Height - 40 - 56);
            footerPanel.Size = new Size(this.ClientSize.Width - 220, 56);
        }

        /// <summary>
        /// Runs the given resize handler at once with a null sender, unless the footer has been
        /// disposed.
        /// </summary>
        private static void RefreshRecommendedFooter(Panel footerPanel, EventHandler resizeHandler)
        {
            if (footerPanel.IsDisposed)
                return;

            resizeHandler(null, EventArgs.Empty);
        }

        /// <summary>
        /// The timer stops and disposes itself first, so this callback runs only once. A footer Y
        /// under 100 is treated as not yet positioned, and only then is the resize handler run
        /// again.
        /// </summary>
        private static void RecommendedFooterRetryTick(System.Windows.Forms.Timer retryTimer, Panel footerPanel, EventHandler resizeHandler)
        {
            retryTimer.Stop();
            retryTimer.Dispose();
            if (footerPanel.IsDisposed)
                return;

            if (footerPanel.Location.Y < 100)
                resizeHandler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Counts rows using the same Panel-with-CheckBox-Tag rule as select-all. The text is kept
        /// in _recommendedStatusText even when _statusLabel is null.
        /// </summary>
        private void UpdateRecommendedStatus(Control gridPanel)
        {
            int total = 0;
            int selected = 0;
            foreach (Control control in gridPanel.Controls)
            {
                if (control is Panel row && row.Tag is CheckBox rowCheckBox)
                {
                    total++;
                    if (rowCheckBox.Checked)
                        selected++;
                }
            }

            this._recommendedStatusText = $"装机必备 共 {total} 款软件, 已选 {selected} 款";
            if (this._statusLabel != null)
            {
                this._statusLabel.Text = this._recommendedStatusText;
            }
        }

        /// <summary>
        /// Returns true only when an installer process was started; its completion is then handled
        /// in the background by waitAndUpdate. It returns false when the same software name already
        /// has a running installer, when the file is missing, or when starting the installer
        /// throws.
        /// </summary>
        private async Task<bool> InstallDownloadedExe(SoftwareInfo sw, Label nameLabel, Label versionLabel, NoFocusButton installBtn)
        {
            try
            {
                // Running installers are keyed by software name, so a second call for the same
                // name returns false without touching the row.
                this._runningInstallProcesses.TryGetValue(sw.Name, out System.Diagnostics.Process existingProcess);
                if (existingProcess != null)
                {
                    return false;
                }

                var filePath = Path.Combine(this._currentDownloadDir, sw.FileName);
                if (!File.Exists(filePath))
                {
                    // The row update is queued with BeginInvoke, so it runs on the form's thread
                    // after this method has returned.
                    this.BeginInvoke(new Action(delegate
                    {
                        sw.Status = SoftwareStatus.Failed;
                        nameLabel.Text = sw.Name;
                        nameLabel.ForeColor = ColorTextPrimary;
                        versionLabel.Text = "安装失败：文件未找到";
                        versionLabel.ForeColor = ColorDanger;
                        installBtn.Text = "重新安装";
                        installBtn.BackColor = ColorDanger;
                    }));
                    return false;
                }
                
                var process = SilentInstallHelper.StartInstallProcess(filePath, sw.SilentParams);
                if (process == null)
                {
                    Logger.Info("[没有进程]" + sw);
                    // Throwing sends a failed start to the outer catch, which marks the row as
                    // failed and lowers the install counter.
                    throw new Exception("安装进程启动失败");
                }

                Logger.Info("[安装进程] 已启动: " + sw.Name + " — " + filePath + " — PID: " + process.Id);
                
                // The process is registered before the wait begins, so a duplicate call is refused
                // at once. The finally block in waitAndUpdate removes it.
                this._runningInstallProcesses[sw.Name] = process;
                
                async Task waitAndUpdate()
                {
                    try
                    {
                        // The wait runs on the thread pool for up to 600000 ms (10 minutes). After
                        // a timeout, exited is false, but the code still goes on to detection.
                        bool exited = await Task.Run(() => process.WaitForExit(600000));
                        Logger.Info($"[装机必备] 安装进程 WaitForExit 返回: {sw.Name}, exited={exited}, hasExited={process.HasExited}");
                        await Task.Delay(1000);
                        this.BeginInvoke(new Action(delegate
                        {
                            // For a canceled install, only the counter and the install-all state
                            // are updated, and the row is left as it is.
                            if (this._canceledInstallNames.Contains(sw.Name))
                            {
                                this._installingRecommendedCount--;
                                if (this._installingRecommendedCount <= 0)
                                {
                                    this._installingRecommendedCount = 0;
                                    this._isInstallingRecommended = false;
                                    this.RestoreInstallAllButton();
                                }
                                return;
                            }
                            
                            // Success is judged by installed-software detection returning a
                            // version, not by the process exit code. For example, "12.1" shows
                            // "v12.1  已安装".
                            var installedVersion = InstalledDetectionService.Detect(sw.Name);
                            if (!string.IsNullOrEmpty(installedVersion))
                            {
                                sw.InstalledVersion = installedVersion;
                                sw.Status = SoftwareStatus.Installed;
                                nameLabel.Text = sw.Name;
                                nameLabel.ForeColor = ColorTextPrimary;
                                versionLabel.Text = $"v{installedVersion}  已安装";
                                versionLabel.ForeColor = ColorSuccess;
                                installBtn.Text = "已安装 ▼";
                                installBtn.BackColor = ColorSuccess;
                                if (this._statusLabel != null)
                                {
                                    this._statusLabel.Text = $"安装详情: {sw.Name} 安装成功";
                                    this._statusLabel.ForeColor = ColorSuccess;
                                }
                                // Each finished install lowers the counter. At 0 or below it is
                                // clamped to 0, the batch flag is cleared and the install-all
                                // button is restored.
                                this._installingRecommendedCount--;
                                if (this._installingRecommendedCount <= 0)
                                {
                                    this._installingRecommendedCount = 0;
                                    this._isInstallingRecommended = false;
                                    this.RestoreInstallAllButton();
                                }
                            }
                            else
                            {
                                sw.Status = SoftwareStatus.Failed;
                                nameLabel.Text = sw.Name;
                                nameLabel.ForeColor = ColorTextPrimary;
                                versionLabel.Text = "安装未完成";
                                versionLabel.ForeColor = ColorWarning;
                                installBtn.Text = "重新安装";
                                installBtn.BackColor = ColorDanger;
                                if (this._statusLabel != null)
                                {
                                    this._statusLabel.Text = $"安装详情: {sw.Name} 安装未完成";
                                    this._statusLabel.ForeColor = ColorWarning;
                                }
                                this._installingRecommendedCount--;
                                if (this._installingRecommendedCount <= 0)
                                {
                                    this._installingRecommendedCount = 0;
                                    this._isInstallingRecommended = false;
                                    this.RestoreInstallAllButton();
                                }
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Any exception while waiting or queueing the update is logged, and the
                        // row is then marked as failed on the UI thread.
                        Logger.Error("[装机必备] 等待安装进程失败: " + ex.Message);
                        this.BeginInvoke(new Action(delegate
                        {
                            sw.Status = SoftwareStatus.Failed;
                            nameLabel.Text = sw.Name;
                            nameLabel.ForeColor = ColorTextPrimary;
                            versionLabel.Text = "安装失败";
                            versionLabel.ForeColor = ColorDanger;
                            installBtn.Text = "重新安装";
                            installBtn.BackColor = ColorDanger;
                            string shortErrorMessage = GetShortErrorMessage(ex.Message);
                            if (this._statusLabel != null)
                            {
                                this._statusLabel.Text = $"安装详情: {sw.Name} 安装未完成，{shortErrorMessage}";
                                this._statusLabel.ForeColor = ColorDanger;
                            }
                            this._installingRecommendedCount--;
                            if (this._installingRecommendedCount <= 0)
                            {
                                this._installingRecommendedCount = 0;
                                this._isInstallingRecommended = false;
                                this.RestoreInstallAllButton();
                            }
                        }));
                    }
                    finally
                    {
                        try
                        {
                            Logger.Info("[装机必备] 准备释放安装信号量: " + sw.Name);
                            // The release runs in finally, so the semaphore is freed once per
                            // started process, whatever the outcome, including a timeout. A failed
                            // release is logged so that process cleanup still runs.
                            this._installSemaphoreRecommended.Release();
                            Logger.Info("[装机必备] 安装信号量已释放: " + sw.Name);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"[装机必备] 释放安装信号量异常: {sw.Name}, {ex.GetType().Name}");
                        }
                        try
                        {
                            // Removing the entry lets the same software be installed again, and
                            // then the process handle is disposed.
                            this._runningInstallProcesses.TryRemove(sw.Name, out _);
                            process?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"[装机必备] 释放安装进程资源异常: {sw.Name}, {ex.GetType().Name}");
                        }
                    }
                }
                // The task is discarded on purpose, since waitAndUpdate handles and logs its own
                // exceptions.
                _ = waitAndUpdate();
                return true;
            }
            catch (Exception ex)
            {
                // This path covers exceptions from the code before the background wait, such as
                // the failed-start exception thrown above. The row is marked as failed and the
                // counter is lowered as in the other failure paths.
                Logger.Error("[装机必备] 安装流程异常: " + ex.Message);
                this.BeginInvoke(new Action(delegate
                {
                    sw.Status = SoftwareStatus.Failed;
                    nameLabel.Text = sw.Name;
                    nameLabel.ForeColor = ColorTextPrimary;
                    versionLabel.Text = "安装失败";
                    versionLabel.ForeColor = ColorDanger;
                    installBtn.Text = "重新安装";
                    installBtn.BackColor = ColorDanger;
                    string shortErrorMessage = GetShortErrorMessage(ex.Message);
                    if (this._statusLabel != null)
                    {
                        this._statusLabel.Text = $"安装详情: {sw.Name} 安装未完成，{shortErrorMessage}";
                        this._statusLabel.ForeColor = ColorDanger;
                    }
                    this._installingRecommendedCount--;
                    if (this._installingRecommendedCount <= 0)
                    {
                        this._installingRecommendedCount = 0;
                        this._isInstallingRecommended = false;
                        this.RestoreInstallAllButton();
                    }
                }));
                return false;
            }
        }
    }
}
