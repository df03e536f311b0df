/*
 * Builds the software list cards, pages them, and runs the batch "一键安装" install and cancel flows.
 * GoToPage rebuilds the flow panel with up to 20 cards taken from _categoryFilteredList through
 * CreateSoftwareCard, then refreshes the pagination bar. Each card's action button holds its
 * SoftwareInfo in Tag. UpdateActionButton turns SoftwareInfo.Status and the shared canceled and
 * failed name sets into the button's text, colors and enabled state. The batch methods find cards
 * by walking the panel tree and compare the button text against those same strings to decide which
 * cards to skip, so the text also serves as state. The reinstall popup resets a card's status and
 * sends it back through OnActionButtonClick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;
using System.Linq;
using System.Threading;

namespace SoftwareManager
{
    public partial class MainForm : Form
    {
        #region 分页方法

        /// <summary>创建页码按钮</summary>
        private NoFocusButton CreatePageButton(string text, int x, int y, int w, int h)
        {
            // Returns a button that has no parent and no click handler. The caller must add it to
            // a container and wire it up. Each call creates its own Font instance.
            return new NoFocusButton
            {
                Text = text,
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("微软雅黑", 9F),
                Cursor = Cursors.Hand,
                FlatAppearance = {
                    BorderSize = 1,
                    BorderColor = Color.FromArgb(200, 200, 200),
                    MouseOverBackColor = Color.FromArgb(232, 244, 255),
                    MouseDownBackColor = Color.FromArgb(200, 230, 255)
                },
                Location = new Point(x, y)
            };
        }

        /// <summary>计算页码显示序列（1 ... 5 6 7 ... 100）</summary>
        private List<int> GetPageNumbers(int current, int total)
        {
            // A 0 in the result is an ellipsis marker, not a page. For example, current=6 and
            // total=100 gives [1,0,4,5,6,7,8,0,100], and current=1 and total=100 gives
            // [1,2,3,0,100]. A total of 0 gives an empty list.
            var pages = new List<int>();
            if (total <= 7)
            {
                for (int i = 1; i <= total; i++) pages.Add(i);
            }
            else
            {
                pages.Add(1);
                if (current > 3)
                    pages.Add(0); // 左侧省略
                // The window of up to five pages around the current one is clamped to 2..total-1,
                // because the first and last pages are always added separately.
                int start = Math.Max(2, current - 2);
                int end = Math.Min(total - 1, current + 2);
                for (int i = start; i <= end; i++) pages.Add(i);
                if (current < total - 2)
                    pages.Add(0); // 右侧省略
                pages.Add(total);
            }
            return pages;
        }

        /// <summary>跳转到指定页</summary>
        private void GoToPage(int page)
        {
            // Ignores out-of-range pages and the page already shown, so clicking the current page
            // number does not rebuild the cards.
            if (page < 1 || page > _totalPages || page == _currentPage) return;

            _currentPage = page;
            _softwareFlowPanel.Controls.Clear();

            // The page size is fixed at 20. For example, page 3 covers indices 40 to 59, and the
            // end is clamped to the filtered list's count, so a short last page is allowed.
            int startIdx = (_currentPage - 1) * 20;
            int endIdx = Math.Min(startIdx + 20, _categoryFilteredList.Count);
            for (int i = startIdx; i < endIdx; i++)
            {
                var sw = _categoryFilteredList[i];
                var card = CreateSoftwareCard(sw);
                _softwareFlowPanel.Controls.Add(card);
            }
            // A transparent 1×40 spacer after the last card leaves blank room at the bottom of the
            // scrolling panel.
            _softwareFlowPanel.Controls.Add(new Panel { Height = 40, Width = 1, BackColor = Color.Transparent });

            // Runs after _currentPage is updated, so the rebuilt pagination bar marks the new
            // page.
            CreateOrUpdatePaginationPanel();
        }

        private void RemovePaginationPanel()
        {
            // Can be called again safely: after the first call the field is null and this returns
            // early.
            if (_paginationBtnPanel == null) return;
            // Unhooks the resize handler first, so the status bar no longer tries to reposition a
            // panel that is being removed.
            _statusBarPanel.Resize -= OnStatusBarResizeForPagination;
            if (!_paginationBtnPanel.IsDisposed && _statusBarPanel.Controls.Contains(_paginationBtnPanel))
            {
                _statusBarPanel.Controls.Remove(_paginationBtnPanel);
            }
            if (!_paginationBtnPanel.IsDisposed) _paginationBtnPanel.Dispose();
            _paginationBtnPanel = null;
        }

        #endregion

        #region 辅助方法

        /// <summary>截断错误信息，保留核心原因</summary>
        private static string GetShortErrorMessage(string rawMessage)
        {
            // The keyword checks run in order and the first match wins. A message that contains
            // both "timeout" and "connect" maps to "操作超时". Chinese keywords are matched against
            // the raw text, and English keywords against the lower-cased copy.
            if (string.IsNullOrEmpty(rawMessage)) return "未知错误";

            string lowerMsg = rawMessage.ToLower();
            if (rawMessage.Contains("并行配置不正确")) return "应用程序配置异常，请检查 VC++ 运行库";
            if (rawMessage.Contains("访问被拒绝") || lowerMsg.Contains("access is denied")) return "需要管理员权限";
            if (rawMessage.Contains("找不到文件") || lowerMsg.Contains("could not find")) return "安装文件丢失";
            if (rawMessage.Contains("用户已取消") || rawMessage.Contains("已取消")) return "已取消下载";
            if (rawMessage.Contains("超时") || lowerMsg.Contains("timeout")) return "操作超时";
            if (rawMessage.Contains("连接") || lowerMsg.Contains("connect")) return "网络连接失败";
            if (rawMessage.Contains("磁盘空间") || lowerMsg.Contains("space")) return "磁盘空间不足";

            // 截断到第一个自然断句处
            string shortMsg = rawMessage;
            // IndexOf returns -1 when a character is absent. The bc > 0 test below skips those
            // values and also skips a break at position 0, which would leave nothing.
            int[] breakChars = { shortMsg.IndexOf('\n'), shortMsg.IndexOf('。'), shortMsg.IndexOf(';'), shortMsg.IndexOf('。') };
            int cut = shortMsg.Length;
            // Keeps the earliest break position. For example, "Install failed; code 5" cuts at the
            // ';' at index 14 and gives "Install failed".
            foreach (int bc in breakChars) if (bc > 0 && bc < cut) cut = bc;
            shortMsg = shortMsg.Substring(0, cut).Trim();
            // Anything still longer than 30 characters is cut to 30 characters plus "…". If
            // trimming left nothing, the generic "操作失败" is returned instead.
            if (shortMsg.Length > 30) shortMsg = shortMsg.Substring(0, 30) + "…";
            return !string.IsNullOrEmpty(shortMsg) ? shortMsg : "操作失败";
        }

        /// <summary>「一键安装」按钮点击处理：安装/取消切换</summary>
        private void InstallAllBtn_Click(object sender, EventArgs e)
        {
            // The single button switches between cancelling the batch and starting one, based on
            // the shared _isInstallingRecommended flag.
            if (_isInstallingRecommended)
            {
                CancelAllRecommended();
            }
            else
            {
                InstallSelectedRecommended();
            }
        }

        /// <summary>一键取消：停止所有正在下载或安装的推荐软件任务</summary>
        private void CancelAllRecommended()
        {
            // Bumps the shared batch generation counter. Interlocked makes the increment atomic
            // with respect to other threads that read or change it.
            Interlocked.Increment(ref _recommendedBatchGeneration);

            var allCards = new List<Panel>();
            CollectAllCards(_softwareFlowPanel, allCards);

            int canceledCount = 0;
            foreach (var card in allCards)
            {
                NoFocusButton btn = null;
                SoftwareInfo swInfo = null;
                foreach (Control c in card.Controls)
                {
                    // A card's action button is taken to be its first NoFocusButton child whose
                    // Tag is a SoftwareInfo. Cards without one are skipped.
                    if (c is NoFocusButton b && b.Tag is SoftwareInfo tagInfo)
                    {
                        btn = b;
                        swInfo = tagInfo;
                        break;
                    }
                }
                if (swInfo == null || btn == null) continue;
                // Cards that already show the installed state have nothing to cancel.
                if (btn.Text == "已安装 ▼") continue;

                // Picks the status and title labels by their position among the card's Label
                // children. This means the order in which labels are added to a card decides which
                // ones CancelRecommendedCard updates.
                var labels = card.Controls.OfType<Label>().ToArray();
                Label statusLabel = labels.Length > 0 ? labels[0] : null;
                Label titleLabel = labels.Length > 1 ? labels[1] : null;

                if (CancelRecommendedCard(swInfo, btn, statusLabel, titleLabel))
                {
                    canceledCount++;
                }
            }

            // The batch flag and the button are reset only when at least one card was actually
            // cancelled. If nothing was cancelled, both stay as they were.
            if (canceledCount > 0)
            {
                _isInstallingRecommended = false;
                RestoreInstallAllButton();

                if (_statusLabel != null)
                {
                    _statusLabel.Text = "已取消所有下载/安装";
                    _statusLabel.ForeColor = ColorDanger;
                }
            }
        }

        private void RestoreInstallAllButton()
        {
            // Checks for disposal because the button can outlive the form's controls during
            // shutdown or a rebuild.
            if (_installAllBtn != null && !_installAllBtn.IsDisposed)
            {
                _installAllBtn.Text = "一键安装(K)";
                _installAllBtn.BackColor = ColorPrimary;
            }
        }

        private void InstallSelectedRecommended()
        {
            // Clears any new-version notice for this session before the batch starts.
            DismissNewVersionStatusForSession();

            var items = _config?.Recommended;
            if (items == null || items.Count == 0) return;
            // Refuses to start a second batch while one is running. Once a batch is running, the
            // click handler routes presses to the cancel path instead.
            if (_isInstallingRecommended) return;

            var allCards = new List<Panel>();
            // A local recursive walk that collects every Panel whose Tag is a CheckBox, at any
            // depth. It also descends into panels it has already matched, and the Contains check
            // keeps each panel in the list only once.
            void CollectCards(Control parent)
            {
                foreach (Control c in parent.Controls)
                {
                    if (c is Panel p && p.Tag is CheckBox && !allCards.Contains(p))
                        allCards.Add(p);
                    if (c.Controls.Count > 0) CollectCards(c);
                }
            }
            CollectCards(_softwareFlowPanel);
            if (allCards.Count == 0)
            {
                MessageBox.Show("未找到软件列表，请刷新页面重试。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var tasksToInstall = new List<(SoftwareInfo, NoFocusButton, Label, Label)>();

            foreach (var card in allCards)
            {
                var cb = card.Tag as CheckBox;
                NoFocusButton btn = null;
                SoftwareInfo swInfo = null;

                foreach (Control c in card.Controls)
                {
                    if (c is NoFocusButton b && b.Tag is SoftwareInfo tagInfo)
                    {
                        btn = b;
                        swInfo = tagInfo;
                        break;
                    }
                }
                if (swInfo == null || btn == null) continue;

                string btnText = btn.Text;
                // Skips cards whose button text shows they are installed or already busy
                // (preparing, cancelable, installing), so a card is never started twice.
                if (btnText == "已安装 ▼" || btnText == "准备中..." || btnText == "取消" || btnText == "安装中...") continue;
                // cb cannot be null here, because CollectCards only accepted panels whose Tag is a
                // CheckBox. Unchecked cards are left alone.
                if (!cb.Checked) continue;

                var labels = card.Controls.OfType<Label>().ToArray();
                Label statusLabel = labels.Length > 0 ? labels[0] : null;
                Label titleLabel = labels.Length > 1 ? labels[1] : null;

                tasksToInstall.Add((swInfo, btn, statusLabel, titleLabel));
            }

            // The same total is passed to every StartDownloadAndSilentInstall call, so each task
            // knows the size of the whole batch.
            int totalCount = tasksToInstall.Count;
            foreach (var task in tasksToInstall)
            {
                // Clears any earlier cancel mark for this name. Otherwise UpdateActionButton would
                // keep showing "重新安装" or "重新升级" for a card that has just been restarted.
                if (_canceledInstallNames.Contains(task.Item1.Name) || _canceledUpgradeNames.Contains(task.Item1.Name))
                {
                    _canceledInstallNames.Remove(task.Item1.Name);
                    _canceledUpgradeNames.Remove(task.Item1.Name);
                }
                StartDownloadAndSilentInstall(task.Item1, task.Item2, task.Item3, task.Item4, totalCount);
            }

            // The main button switches to cancel mode only when at least one task started.
            // Otherwise the user is told to tick some software first.
            if (totalCount > 0)
            {
                if (_installAllBtn != null)
                {
                    _installAllBtn.Text = "一键取消(C)";
                    _installAllBtn.BackColor = ColorDanger;
                }
            }
            else
            {
                ShowCenteredTip("请先勾选要安装的软件！", "提示",
                        MessageBoxIcon.Information, centerOnMainForm: true);
            }
        }

        #endregion

        #region 创建软件卡片

        /// <summary>
        /// The card is 48 px narrower than the flow panel, and all right-hand elements are placed
        /// relative to its width. For example, an 800-px card gives a description 460 px wide, a
        /// progress bar 440 px wide, the status label at x=550, and the button at x=690, which ends
        /// 20 px from the right edge.
        /// </summary>
        private Control CreateSoftwareCard(SoftwareInfo sw)
        {
            // 卡片容器
            var card = new Panel
            {
                Size = new Size(_softwareFlowPanel.Width - 48, 108),
                Margin = new Padding(0, 0, 0, 12),
                BackColor = ColorCardBg,
                Cursor = Cursors.Default,
                Tag = sw
            };

            // 圆角背景与边框
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The rectangle is one pixel smaller than the card, so the 1-px border stroke on
                // the right and bottom stays inside the control's bounds. The corner radius is 12.
                using (var path = GetRoundedRectPath(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12))
                using (var brush = new SolidBrush(ColorCardBg))
                using (var pen = new Pen(ColorCardBorder, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
            };

            // 1. 顶部区域
            // 图标（64x64）
            var iconBox = new PictureBox
            {
                Size = new Size(64, 64),
                Location = new Point(20, 22),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // The icon is loaded without blocking card creation. The PictureBox is added right
            // away and filled in later.
            LoadIconAsync(iconBox, sw);
            card.Controls.Add(iconBox);

            // 软件名（13pt Bold，位置 y=16）
            var titleLabel = new Label
            {
                Text = sw.Name,
                Font = new Font("微软雅黑", 13, FontStyle.Bold),
                ForeColor = ColorTextPrimary,
                Location = new Point(100, 16),
                AutoSize = true
            };
            titleLabel.Paint += (s, e) => e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            card.Controls.Add(titleLabel);

            // 版本（9.5pt 灰色，与名字同行显示，位置 x=名字右侧+10, y=20）
            if (!string.IsNullOrEmpty(sw.Version))
            {
                var versionLabel = new Label
                {
                    Text = $"v{sw.Version}",
                    Font = new Font("微软雅黑", 9.5F),
                    ForeColor = ColorTextLight,
                    Location = new Point(100 + titleLabel.PreferredWidth + 10, 20), // 精确控制：名字右侧+10px
                    AutoSize = true
                };
                versionLabel.Paint += (s, e) => e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                card.Controls.Add(versionLabel);
            }

            // 描述（10.5pt 次要色，位置 y=44）
            var descLabel = new Label
            {
                Text = string.IsNullOrEmpty(sw.Description) ? "暂无描述" : sw.Description,
                Font = new Font("微软雅黑", 10.5F),
                ForeColor = ColorTextSecondary,
                Location = new Point(100, 44),
                Size = new Size(card.Width - 340, 22),
                AutoEllipsis = true
            };
            descLabel.Paint += (s, e) => e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            card.Controls.Add(descLabel);

            // 元信息行（位置 y=70）
            string metaText = BuildMetaText(sw);
            var metaLabel = new Label
            {
                Text = metaText,
                Font = new Font("微软雅黑", 9.5F),
                ForeColor = ColorTextLight,
                Location = new Point(100, 70),
                AutoSize = true
            };
            metaLabel.Paint += (s, e) => e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            card.Controls.Add(metaLabel);

            // 进度条
            var progressBar = new ProgressBar
            {
                Location = new Point(100, 92),  // 元信息行下方
                Size = new Size(card.Width - 360, 10),  // 长度自适应
                Style = ProgressBarStyle.Continuous,
                Visible = false,
                Minimum = 0,
                Maximum = 100
            };
            card.Controls.Add(progressBar);

            // 状态文字标签
            var statusLabel = new Label
            {
                Font = new Font("微软雅黑", 9.5F),
                ForeColor = ColorPrimary,
                Location = new Point(card.Width - 250, 88),
                Size = new Size(140, 18),
                TextAlign = ContentAlignment.MiddleRight,
                Visible = false
            };
            statusLabel.Paint += (s, e) => e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            card.Controls.Add(statusLabel);

            // 2. 按钮（圆角，尺寸统一，靠右垂直居中）
            var actionBtn = new StyledButton
            {
                Size = new Size(90, 36),  // 统一宽高
                Location = new Point(card.Width - 110, 36),
                Text = "安装",
                BackColor = ColorPrimary,
                HoverColor = ColorPrimaryHover,
                Cursor = Cursors.Hand,
                Tag = sw,
                CornerRadius = 6
            };
            // Normal clicks go through OnActionButtonClick together with the card's progress bar,
            // which that method uses to show download progress.
            actionBtn.ButtonClick += (s, e) => OnActionButtonClick(actionBtn, sw, progressBar);
            actionBtn.MouseDown += (s, e) =>
            {
                // Records the name at mouse press, while the text still reads "取消", so the cancel
                // request is noted even if the text changes before the click is raised.
                if (actionBtn.Text == "取消")
                    _pendingCancelClick.Add(sw.Name);
            };

            // 已安装行：左键 → 弹出「重新安装」悬浮小窗
            actionBtn.MouseDown += (s, e) =>
            {
                // Opens the reinstall popup only for an installed, non-upgrade item clicked with
                // the left button while it shows "已安装 ▼". Every other state is handled by the
                // ButtonClick handler alone.
                if (sw.Status == SoftwareStatus.Installed && !sw.IsUpgrade &&
                    e.Button == MouseButtons.Left && actionBtn.Text == "已安装 ▼")
                {
                    ShowReinstallPopup(actionBtn, sw, progressBar);
                }
            };

            // Sets the first state with no context menu, so even an installed card starts without
            // a right-click menu.
            UpdateActionButton(actionBtn, sw, null);
            card.Controls.Add(actionBtn);

            return card;
        }

        /// <summary>
        /// 构建卡片下方的信息文本（版本已前置在标题行）
        /// 显示顺序：大小 | 日期 | 下载量 | 状态
        /// </summary>
        private string BuildMetaText(SoftwareInfo sw)
        {
            // Empty fields are left out, so their separators never appear. For example, Size "56
            // MB", DownloadCount "1200" and installed version "3.1" give "56 MB  |  下载 1200 次  |
            // 已安装 v3.1". If every field is empty, the result is an empty string.
            var parts = new List<string>();

            // 大小、发布日期、下载数、状态横向排列
            if (!string.IsNullOrEmpty(sw.Size)) parts.Add(sw.Size);
            if (!string.IsNullOrEmpty(sw.PublishDate)) parts.Add(sw.PublishDate);
            if (!string.IsNullOrEmpty(sw.DownloadCount)) parts.Add($"下载 {sw.DownloadCount} 次");

            // 突出更新/已安装状态
            if (sw.Status == SoftwareStatus.Installed && !string.IsNullOrEmpty(sw.InstalledVersion))
                parts.Add($"已安装 v{sw.InstalledVersion}");
            else if (sw.IsUpgrade)
                parts.Add($"已安装 v{sw.InstalledVersion} → 可升级");

            return string.Join("  |  ", parts);
        }

        /// <summary>
        /// 按钮状态切换（便携版 / 真实安装版 区分处理）
        /// 便携版：
        ///  1. 未安装 → 安装
        ///  2. 准备中/下载中 → 取消
        ///  3. 下载完成/安装中 → 启动中
        ///  4. 已安装 → 运行
        ///  5. 失败 → 重新安装
        /// 真实安装版：
        ///  1. 未安装 → 安装（已取消过 → 重新安装）
        ///  2. 准备/下载 → 取消
        ///  3. 下载完成/安装中 → 安装中...
        ///  4. 已安装 → 取消升级 ? 重新升级 : 取消安装 ? 重新安装 : 可升级 ? 升级 : 已安装(▼)
        ///  5. 失败 → 重试升级 / 重试下载 / 重新安装
        /// </summary>
        private void UpdateActionButton(StyledButton btn, SoftwareInfo sw, ContextMenuStrip menu = null)
        {
            // Re-points Tag on every update, so code that reads the button's SoftwareInfo later
            // sees the current object.
            btn.Tag = sw;

            // Portable items use their own state table and return early. The canceled and failed
            // name sets are never checked for them.
            if (sw.IsPortable)
            {
                // 便携版独立下载运行
                switch (sw.Status)
                {
                    case SoftwareStatus.NotInstalled:
                        btn.Text = "安装";
                        btn.BackColor = ColorPrimary;
                        btn.HoverColor = ColorPrimaryHover;
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                        break;

                    case SoftwareStatus.Preparing:
                    case SoftwareStatus.Downloading:
                        btn.Text = "取消";
                        btn.BackColor = ColorWarning;
                        btn.HoverColor = Color.FromArgb(220, 145, 0);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                        break;

                    case SoftwareStatus.Downloaded:
                    case SoftwareStatus.Installing:
                        btn.Text = "启动中...";
                        btn.BackColor = ColorTextLight;
                        btn.HoverColor = ColorTextLight;
                        btn.Enabled = false;
                        btn.ContextMenuStrip = null;
                        break;

                    case SoftwareStatus.Installed:
                        btn.Text = "运行";
                        btn.BackColor = ColorSuccess;
                        btn.HoverColor = Color.FromArgb(0, 155, 115);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                        break;

                    case SoftwareStatus.Failed:
                        btn.Text = "重新安装";
                        btn.BackColor = ColorDanger;
                        btn.HoverColor = Color.FromArgb(220, 50, 50);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                        break;
                }
                // Forces a repaint so the new colors show immediately. A status with no matching
                // case leaves the button as it was but still repaints it.
                btn.Invalidate();
                return;
            }

            // 真实安装版判断
            switch (sw.Status)
            {
                case SoftwareStatus.NotInstalled:
                    // An install that the user cancelled earlier shows "重新安装" instead of "安装"
                    // until the name is cleared from the set.
                    if (_canceledInstallNames.Contains(sw.Name))
                    {
                        btn.Text = "重新安装";
                        btn.BackColor = ColorDanger;
                        btn.HoverColor = Color.FromArgb(220, 50, 50);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                    }
                    else
                    {
                        btn.Text = "安装";
                        btn.BackColor = ColorPrimary;
                        btn.HoverColor = ColorPrimaryHover;
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                    }
                    break;

                case SoftwareStatus.Preparing:
                case SoftwareStatus.Downloading:
                    btn.Text = "取消";
                    btn.BackColor = ColorWarning;
                    btn.HoverColor = Color.FromArgb(220, 145, 0);
                    btn.Enabled = true;
                    btn.ContextMenuStrip = null;
                    break;

                case SoftwareStatus.Downloaded:
                case SoftwareStatus.Installing:
                    btn.Text = "安装中...";
                    btn.BackColor = ColorTextLight;
                    btn.HoverColor = ColorTextLight;
                    btn.Enabled = false;
                    btn.ContextMenuStrip = null;
                    break;

                case SoftwareStatus.Installed:
                    // For installed items, the checks run in priority order: a cancelled upgrade,
                    // then a cancelled install, then an available upgrade, and only then the plain
                    // installed state.
                    if (_canceledUpgradeNames.Contains(sw.Name))
                    {
                        btn.Text = "重新升级";
                        btn.BackColor = ColorDanger;
                        btn.HoverColor = Color.FromArgb(220, 50, 50);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                    }
                    else if (_canceledInstallNames.Contains(sw.Name))
                    {
                        btn.Text = "重新安装";
                        btn.BackColor = ColorDanger;
                        btn.HoverColor = Color.FromArgb(220, 50, 50);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                    }
                    else if (sw.IsUpgrade)
                    {
                        btn.Text = "升级";
                        btn.BackColor = ColorWarning;
                        btn.HoverColor = Color.FromArgb(220, 145, 0);
                        btn.Enabled = true;
                        btn.ContextMenuStrip = null;
                    }
                    else
                    {
                        btn.Text = "已安装 ▼";
                        btn.BackColor = ColorSuccess;
                        btn.HoverColor = Color.FromArgb(0, 155, 115);
                        btn.Enabled = true;  // 明确启用，确保可点击
                        // The installed state is the only one that receives the caller's context
                        // menu. Every other branch removes the menu.
                        btn.ContextMenuStrip = menu;
                    }
                    break;

                case SoftwareStatus.Failed:
                    // 区分是哪一步失败
                    if (_failedUpgradeNames.Contains(sw.Name))
                    {
                        btn.Text = "重试升级";
                    }
                    else if (string.IsNullOrEmpty(sw.InstalledVersion))
                    {
                        btn.Text = "重试下载";
                    }
                    else
                    {
                        btn.Text = "重新安装";
                    }
                    btn.BackColor = ColorDanger;
                    btn.HoverColor = Color.FromArgb(220, 50, 50);
                    btn.Enabled = true;
                    btn.ContextMenuStrip = null;
                    break;
            }

            btn.Invalidate();
        }

        /// <summary>
        /// 卡片按钮下方悬浮「重新安装」小窗
        /// </summary>
        private void ShowReinstallPopup(StyledButton anchorBtn, SoftwareInfo sw, ProgressBar progressBar)
        {
            // 清理上一个悬浮窗
            if (_reinstallPopup != null && !_reinstallPopup.IsDisposed)
            {
                // Only one popup is open at a time: any earlier popup is closed and disposed
                // before a new one is built.
                _reinstallPopup.Close();
                _reinstallPopup.Dispose();
            }
            _reinstallPopup = null;

            // 动态测量"重新安装"文字宽度，决定悬浮窗宽度
            var popupFont = new Font("微软雅黑", 11F, FontStyle.Bold);
            int textWidth;
            // A throwaway 1×1 bitmap provides a Graphics to measure with. The popup is the text
            // width plus 24 px of padding, but never narrower than 90 px.
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                Size txtSize = TextRenderer.MeasureText(g, "重新安装", popupFont,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                textWidth = Math.Max(90, txtSize.Width + 24);
            }

            var popup = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                BackColor = ColorPrimary,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            var popupLabel = new Label
            {
                Text = "重新安装",
                ForeColor = Color.White,
                Font = popupFont,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };

            popupLabel.Click += (s, ev) =>
            {
                // Resetting the status to NotInstalled makes OnActionButtonClick treat the press
                // as a fresh install rather than as a click on an installed item.
                sw.Status = SoftwareStatus.NotInstalled; // 重置为未安装状态
                OnActionButtonClick(anchorBtn, sw, progressBar);
                popup.Close();
            };

            popup.Controls.Add(popupLabel);
            popup.Size = new Size(textWidth, 36);
            popup.MinimumSize = new Size(textWidth, 36);

            // 定位到按钮正下方并水平居中
            Point screenPos = anchorBtn.PointToScreen(new Point((anchorBtn.Width - textWidth) / 2, anchorBtn.Height));
            popup.Location = screenPos;

            // 失去焦点时自动关闭
            popup.Deactivate += (s, ev) =>
            {
                // Checking for disposal avoids closing a popup that has already been torn down,
                // for example one replaced by a newer popup.
                if (!popup.IsDisposed) popup.Close();
            };
            // A click anywhere else in the application also closes it while it is open.
            var clickFilter = new PopupClickFilter(popup);
            Application.AddMessageFilter(clickFilter);
            popup.FormClosed += (s, ev) =>
            {
                // Removes the filter when the popup closes. The field is cleared only if it still
                // points at this popup, so a newer popup stored there is kept.
                Application.RemoveMessageFilter(clickFilter);
                if (_reinstallPopup == popup) _reinstallPopup = null;
            };

            _reinstallPopup = popup;
            popup.Show();
        }

        /// <summary>
        /// 尝试查找便携版下载目录下的 exe 文件路径（用于判断文件是否已存在）
        /// </summary>
        private string TryGetPortableExePath(SoftwareInfo sw)
        {
            try
            {
                // Returns null when the download folder is not set or does not exist. It does not
                // check that the exe file itself exists.
                string dir = DownloadUtils.GetDownloadDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

                string fileName = sw.FileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    // When there is no explicit file name, the last segment of the download URL is
                    // used. A null or relative URL makes the Uri constructor throw, and the
                    // fallback then becomes "<name>.exe".
                    try { fileName = Path.GetFileName(new Uri(sw.DownloadUrl).LocalPath); }
                    catch { fileName = sw.Name + ".exe"; }
                }
                // A URL that ends in '/' yields an empty file name, which also falls back to
                // "<name>.exe".
                if (string.IsNullOrEmpty(fileName)) fileName = sw.Name + ".exe";

                return Path.Combine(dir, fileName);
            }
            catch { return null; }
        }

        #endregion
    }
}
