/*
 * Builds and refreshes the software list area of the main form. FilterAndDisplay is the entry
 * point, and it shows one of three views. The first is a lazily built offline card with a retry
 * button. The second is the 装机必备 grid with its select-all and install-all footer. The third is a
 * filtered, ordered list of software cards, shown 20 per page. Installed versions are detected in
 * two places: a background pass over all software, which then refreshes card buttons on the UI
 * thread, and a synchronous pass per recommended item while the grid is built.
 * ReinitializeSemaphores and GetAria2Connections turn config values into concurrency and
 * connection limits, falling back to general settings and then to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;

namespace SoftwareManager
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs detection for every entry in _allSoftware on a thread-pool thread and then posts a
        /// button refresh back to the UI thread. Detection can only promote an entry to Installed.
        /// An empty result, a timeout or an exception leaves the entry's status and version as they
        /// were, so this pass never marks anything NotInstalled.
        /// </summary>
        private async Task DetectInstalledSoftwareAsync()
        {
            await Task.Run(() =>
            {
                foreach (var sw in _allSoftware)
                {
                    // Entries in the middle of a download or install are skipped so their live
                    // status is not overwritten. Portable entries are skipped too.
                    if (sw.Status == SoftwareStatus.Downloading ||
                        sw.Status == SoftwareStatus.Installing ||
                        sw.IsPortable)
                        continue;

                    string version = null;
                    try
                    {
                        // Each detection gets its own task so that one slow lookup cannot hold up
                        // the loop for longer than 3 seconds. When Wait times out, the inner task
                        // is not stopped; its result is simply never read.
                        var task = Task.Run(() => InstalledDetectionService.Detect(sw.Name));
                        if (task.Wait(TimeSpan.FromSeconds(3)))
                        {
                            version = task.Result;
                        }
                    }
                    catch
                    {
                    }

                    // Only a non-empty version changes the entry; null covers the timeout,
                    // exception and not-found cases alike.
                    if (!string.IsNullOrEmpty(version))
                    {
                        sw.InstalledVersion = version;
                        sw.Status = SoftwareStatus.Installed;
                    }
                }
            });

            // The loop above runs off the UI thread, so the control updates are marshalled back
            // with BeginInvoke.
            BeginInvoke(new Action(() => { RefreshActionButtons(); }));
        }

        /// <summary>
        /// Walks the cards currently in the flow panel, picks out those whose Tag is a
        /// SoftwareInfo, and re-applies the first StyledButton's look through UpdateActionButton.
        /// After that it refreshes the title label. Panels without a SoftwareInfo tag or without a
        /// StyledButton are passed over.
        /// </summary>
        private void RefreshActionButtons()
        {
            foreach (Control c in _softwareFlowPanel.Controls)
            {
                if (c is Panel p && p.Tag is SoftwareInfo sw)
                {
                    var btn = p.Controls.OfType<StyledButton>().FirstOrDefault();
                    if (btn != null)
                        UpdateActionButton(btn, sw);
                }
            }

            UpdateTitleLabel();
        }

        /// <summary>
        /// Builds the offline view: a fill-docked root holding a fixed-width card with a drawn
        /// icon, two labels and a retry button. The card's own Layout handler stacks its children
        /// vertically. A set of Resize, Layout and posted callbacks then keeps the card centred in
        /// whatever parent it ends up in.
        /// </summary>
        private Panel CreateOfflinePanel()
        {
            var root = new DoubleBufferedPanel
            {
                BackColor = Color.White,
                Dock = DockStyle.Fill
            };

            var card = new Panel
            {
                Size = new Size(320, 260),
                BackColor = Color.White
            };

            var iconBox = new Panel
            {
                Size = new Size(64, 64),
                BackColor = Color.White,
                Location = new Point(128, 30)
            };
            iconBox.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                // The icon box is 64×64, so a circle of radius 30 centred at (32,32) spans (2,2)
                // to (62,62), leaving a 2-pixel margin for antialiasing.
                int cx = 32, cy = 32;
                int radius = 30;
                Rectangle circleRect = new Rectangle(cx - radius, cy - radius, radius * 2, radius * 2);

                using (var bgBrush = new SolidBrush(ColorTranslator.FromHtml("#3B82F6")))
                {
                    g.FillEllipse(bgBrush, circleRect);

                    using (Pen pen = new Pen(Color.White, 2.5f))
                    {
                        pen.LineJoin = LineJoin.Round;
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;

                        // Three arcs of growing offset form the cloud's top outline, and the
                        // closing line from (cx+18, cy+2) back to (cx−16, cy+2) draws its flat
                        // base.
                        GraphicsPath cloud = new GraphicsPath();

                        cloud.AddArc(new Rectangle(cx - 14, cy - 8, 16, 16), 140, 180);
                        cloud.AddArc(new Rectangle(cx - 4, cy - 14, 20, 20), 200, 170);
                        cloud.AddArc(new Rectangle(cx + 6, cy - 8, 14, 14), 260, 160);

                        cloud.AddLine(cx + 18, cy + 2, cx - 16, cy + 2);

                        g.DrawPath(pen, cloud);
                        cloud.Dispose();

                        // A single diagonal stroke from lower left to upper right is drawn over
                        // the cloud, within the white-on-blue circle.
                        using (Pen xPen = new Pen(Color.White, 2.5f))
                        {
                            xPen.StartCap = LineCap.Round;
                            xPen.EndCap = LineCap.Round;
                            g.DrawLine(xPen, cx - 10, cy + 10, cx + 12, cy - 8);
                        }
                    }
                }
            };
            card.Controls.Add(iconBox);

            var titleLabel = new Label
            {
                Text = "连接服务器失败",
                Font = new Font("微软雅黑", 16f, FontStyle.Bold),
                ForeColor = ColorTextPrimary,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter
            };
            card.Controls.Add(titleLabel);

            var subLabel = new Label
            {
                Text = "请检查网络设置后，点击下方按钮重新连接",
                Font = new Font("微软雅黑", 11f),
                ForeColor = ColorTextSecondary,
                AutoSize = true,
                MaximumSize = new Size(260, 0),
                TextAlign = ContentAlignment.MiddleCenter
            };
            card.Controls.Add(subLabel);

            var retryBtn = new StyledButton
            {
                Text = "重新连接",
                Font = new Font("微软雅黑", 12f),
                ForeColor = Color.White,
                BackColor = ColorTranslator.FromHtml("#3B82F6"),
                HoverColor = ColorTranslator.FromHtml("#2563EB"),
                CornerRadius = 8,
                Size = new Size(140, 44),
                Cursor = Cursors.Hand,
                Location = new Point(90, 196)
            };
            // Captured by the click handler below, this flag makes a second click ignored while a
            // retry is still awaiting its network call.
            bool isRetrying = false;
            retryBtn.Click += async (s, e) =>
            {
                if (isRetrying) return;
                isRetrying = true;

                // The button is greyed and disabled before the request so the user sees the
                // attempt in progress.
                retryBtn.Text = "连接中...";
                retryBtn.BackColor = ColorTranslator.FromHtml("#94A3B8");
                retryBtn.Enabled = false;

                try
                {
                    // The request and its result check run on the thread pool. Both outcomes post
                    // their UI work back with BeginInvoke, since controls must be touched on the
                    // UI thread.
                    await Task.Run(async () =>
                    {
                        string result = await NetworkService.GetStringAsync("http://config.example/soft/config/categories.json");
                        // Any non-empty response counts as the network being back; the content
                        // itself is not parsed here.
                        if (!string.IsNullOrEmpty(result))
                        {
                            BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // The parent of the content panel is emptied before the
                                    // message box and restart. If restarting throws, the error is
                                    // logged and the application exits instead.
                                    Control parent = _contentPanel?.Parent;
                                    parent?.Controls.Clear();
                                    MessageBox.Show("网络已恢复，正在重新加载软件列表...", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    Application.Restart();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"[Offline-Restart] 自动重启失败: {ex}");
                                    Application.Exit();
                                }
                            }));
                        }
                        else
                        {
                            // An empty or null response restores the button's original text,
                            // colour and enabled state before warning the user, so the retry can
                            // be tried again.
                            BeginInvoke(new Action(() =>
                            {
                                retryBtn.Text = "重新连接";
                                retryBtn.BackColor = ColorTranslator.FromHtml("#3B82F6");
                                retryBtn.Enabled = true;
                                MessageBox.Show("网络连接失败或服务器无响应，请检查网络后重试。", "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }));
                        }
                    });
                }
                finally
                {
                    // Reset once the awaited task finishes, whichever branch ran. The posted UI
                    // callbacks may still be queued at that point.
                    isRetrying = false;
                }
            };
            card.Controls.Add(retryBtn);

            // Positions the card's children top to bottom with fixed gaps and then sizes the card
            // to fit them. With the initial 320-wide card, innerWidth is 240, the icon lands at
            // x=(320−64)/2=128, and the 140-wide button at x=40+(240−140)/2=90.
            card.Layout += (s, e) =>
            {
                int padX = 40;
                int padY = 36;
                int gapIconToTitle = 20;
                int gapTitleToSub = 14;
                int gapSubToBtn = 28;

                int innerWidth = card.Width - padX * 2;

                int iconCenterX = (card.Width - iconBox.Width) / 2;
                iconBox.Location = new Point(iconCenterX, padY);

                int titleWidth = titleLabel.PreferredWidth;
                int titleX = padX + (innerWidth - titleWidth) / 2;
                titleLabel.Location = new Point(titleX, iconBox.Bottom + gapIconToTitle);
                // Capping the title at innerWidth makes a long title wrap inside the card's
                // padding.
                titleLabel.MaximumSize = new Size(innerWidth, 0);

                // The sub label is first placed at x=0 only so that its Bottom, and so the
                // button's y, can be worked out. It is centred further down, after the card height
                // has been set.
                subLabel.Location = new Point(0, titleLabel.Bottom + gapTitleToSub);
                subLabel.MaximumSize = new Size(innerWidth - 20, 0);

                int btnY = subLabel.Bottom + gapSubToBtn;
                int btnX = padX + (innerWidth - retryBtn.Width) / 2;
                retryBtn.Location = new Point(btnX, btnY);
                // The card height follows the button: for example, a button bottom of 250 gives a
                // height of 250+36=286.
                card.Height = retryBtn.Bottom + padY;

                // The width used for centring is held to at least 100, so a very narrow label is
                // centred as if it were 100 wide.
                int subX = padX + (innerWidth - Math.Max(subLabel.Width, 100)) / 2;
                subLabel.Location = new Point(subX, titleLabel.Bottom + gapTitleToSub);
            };

            // Centres the card in the parent's client area and clamps both coordinates to at least
            // 20. For example, a 320×286 card in an 800×600 parent lands at (240,157), while in a
            // 300-wide parent x would be −10 and is raised to 20.
            void CenterCard(Panel c, Control parent)
            {
                if (c == null || parent == null) return;

                int availW = parent.ClientSize.Width;
                int availH = parent.ClientSize.Height;

                // A parent that has not been laid out yet reports a zero or negative size. In that
                // case the primary screen's bounds, less fixed margins, stand in as the space to
                // centre in.
                if (availW <= 0 || availH <= 0)
                {
                    int sw = Screen.PrimaryScreen.Bounds.Width;
                    int sh = Screen.PrimaryScreen.Bounds.Height;
                    availW = sw - 350 - 80;
                    availH = sh - 150;
                }

                int x = (availW - c.Width) / 2;
                int y = (availH - c.Height) / 2;

                x = Math.Max(x, 20);
                y = Math.Max(y, 20);

                c.Location = new Point(x, y);
            }

            // Resizing the card, which its Layout handler does by setting Height, re-centres it in
            // whatever parent it has at that moment.
            card.Resize += (s, e) => CenterCard(card, card.Parent);

            // Posted so that it runs after the current message has been handled, when
            // _contentPanel may already have its final size.
            this.BeginInvoke(new Action(() => CenterCard(card, _contentPanel)));

            root.Controls.Add(card);

            // Both Resize and Layout on the root re-centre the card, so it follows window resizes
            // and child re-layouts alike.
            root.Resize += (s, e) => CenterCard(card, root);

            root.Layout += (s, e) => CenterCard(card, root);

            // A second posted call centres the card against the root once the root has been added
            // and sized.
            this.BeginInvoke(new Action(() => CenterCard(card, root)));

            return root;
        }

        /// <summary>
        /// Rebuilds the flow panel for the current mode, category, search keyword and page. The
        /// offline and 装机必备 branches return early. Otherwise the list is filtered, ordered, stored
        /// in _categoryFilteredList and _totalFiltered, stripped of leftover Failed states, and one
        /// page of cards is added before pagination is updated.
        /// </summary>
        private void FilterAndDisplay()
        {
            _softwareFlowPanel.Controls.Clear();

            // Only an explicit true enables offline mode; a null _config falls through to the
            // normal listing.
            if (_config?.IsOfflineMode == true)
            {
                try
                {
                    _softwareFlowPanel.Visible = false;

                    // The offline panel is built once and then kept; later calls only show it
                    // again and bring it to the front.
                    if (_offlinePanel == null)
                    {
                        _offlinePanel = CreateOfflinePanel();
                        _offlinePanel.Dock = DockStyle.Fill;
                        _contentPanel.Controls.Add(_offlinePanel);
                    }

                    _offlinePanel.Visible = true;
                    _offlinePanel.BringToFront();
                }
                catch (Exception ex)
                {
                    Logger.Error($"[FilterAndDisplay] 离线分支异常: {ex}");
                }

                return;
            }

            // In the online branches the list is shown and any offline panel stays in place but
            // hidden.
            _softwareFlowPanel.Visible = true;
            if (_offlinePanel != null) _offlinePanel.Visible = false;

            // Leaving the 装机必备 category tears down its footer from the form's controls. Each
            // footer's Tag holds its Resize handler, which is unhooked before the footer is
            // disposed so the form no longer calls it.
            if (_currentCategory != "装机必备")
            {
                _softwareFlowPanel.Padding = new Padding(24, 16, 24, 24);
                // Iterating backwards keeps the remaining indexes valid while RemoveAt shifts
                // later controls down.
                for (int i = this.Controls.Count - 1; i >= 0; i--)
                {
                    if (this.Controls[i] is Panel p && p.Name == "_recommendedFooter")
                    {
                        var handler = p.Tag as EventHandler;
                        if (handler != null) this.Resize -= handler;
                        this.Controls.RemoveAt(i);
                        p.Dispose();
                    }
                }
            }

            // The 装机必备 view has no pagination. A non-placeholder keyword filters recommended items
            // by name alone, ignoring case, and DisplayRecommendedSoftware does the rest.
            if (_currentCategory == "装机必备")
            {
                RemovePaginationPanel();
                var recommended = _config?.Recommended;
                if (!string.IsNullOrEmpty(_searchKeyword) && _searchKeyword != "搜索软件..." && recommended != null)
                {
                    var kw = _searchKeyword.ToLower();
                    recommended = recommended.Where(r =>
                        r.Name?.ToLower().Contains(kw) == true).ToList();
                }
                DisplayRecommendedSoftware(recommended);
                return;
            }

            IEnumerable<SoftwareInfo> filtered = _allSoftware;
            // A category containing "全部" or "所有", or an empty one, means no category filter is
            // applied.
            if (!string.IsNullOrEmpty(_currentCategory) && !_currentCategory.Contains("全部") && !_currentCategory.Contains("所有"))
                filtered = filtered.Where(s => s.Category == _currentCategory);

            // The placeholder text of the search box is treated the same as an empty keyword.
            if (!string.IsNullOrEmpty(_searchKeyword) && _searchKeyword != "搜索软件...")
            {
                // Both the item text and the keyword are lower-cased, so a match ignores case.
                var keyword = _searchKeyword.ToLower();
                filtered = filtered.Where(s =>
                    (s.Name?.ToLower().Contains(keyword) == true) ||
                    (s.Description?.ToLower().Contains(keyword) == true));
            }

            // Each item is paired with its position before sorting so that ties can fall back to
            // the filtered order.
            var indexed = filtered.Select((s, i) => new { S = s, I = i }).ToList();
            // Items with an Order come first, ascending by that value, and items without one
            // follow in their filtered order. For example, orders [null, 2, 1, null] at positions
            // 0–3 come out as 1, 2, then the positions 0 and 3 nulls.
            indexed.Sort((a, b) =>
            {
                int? oa = a.S.Order;
                int? ob = b.S.Order;

                bool hasA = oa.HasValue;
                bool hasB = ob.HasValue;

                if (hasA && !hasB) return -1;
                if (!hasA && hasB) return 1;
                if (hasA && hasB) return oa.Value.CompareTo(ob.Value);
                return a.I.CompareTo(b.I);
            });
            // The stored list and count cover every filtered item, not just the page, and
            // UpdatePagination works from them.
            var filteredList = indexed.Select(x => x.S).ToList();
            _categoryFilteredList = filteredList;
            _totalFiltered = filteredList.Count;

            // With no matches, a placeholder label replaces the cards and pagination is removed.
            // _categoryFilteredList and _totalFiltered have already been set to the empty list and
            // 0.
            if (filteredList.Count == 0)
            {
                var label = new Label
                {
                    Text = "暂无软件",
                    Font = new Font("微软雅黑", 12f),
                    ForeColor = ColorTextLight,
                    Size = new Size(400, 40),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(50)
                };
                _softwareFlowPanel.Controls.Add(label);
                RemovePaginationPanel();
                return;
            }

            // Every filtered item, on any page, has its name dropped from the cancelled-upgrade,
            // cancelled-install and failed-upgrade sets, so those marks do not survive a rebuild
            // of the list.
            foreach (var sw in filteredList)
            {
                _canceledUpgradeNames.Remove(sw.Name);
                _canceledInstallNames.Remove(sw.Name);
                _failedUpgradeNames.Remove(sw.Name);

                // A Failed status is turned back into a resting state. Upgrades and items with a
                // detected version become Installed, and anything else becomes NotInstalled.
                if (sw.Status == SoftwareStatus.Failed)
                {
                    if (sw.IsUpgrade)
                        sw.Status = SoftwareStatus.Installed;
                    else if (!string.IsNullOrEmpty(sw.InstalledVersion))
                        sw.Status = SoftwareStatus.Installed;
                    else
                        sw.Status = SoftwareStatus.NotInstalled;
                }
            }

            // _currentPage is 1-based with 20 items per page. For example, page 3 of 45 items
            // gives start 40 and end min(60,45)=45, so five cards are shown.
            int startIndex = (_currentPage - 1) * 20;
            int endIndex = Math.Min(startIndex + 20, filteredList.Count);

            for (int i = startIndex; i < endIndex; i++)
            {
                var sw = filteredList[i];
                var card = CreateSoftwareCard(sw);
                _softwareFlowPanel.Controls.Add(card);
            }

            // A transparent 40-pixel spacer after the last card leaves room at the bottom of the
            // scrolled list.
            _softwareFlowPanel.Controls.Add(new Panel { Height = 40, Width = 1, BackColor = Color.Transparent });

            UpdatePagination();
        }

        /// <summary>
        /// Shows recommended items as a manually positioned grid of 234×88 cards. It also puts a
        /// footer with select-all and install-all controls on the form and keeps the footer placed
        /// through a resize handler, a posted call and a 300 ms timer.
        /// </summary>
        private void DisplayRecommendedSoftware(List<RecommendedItem> recommended = null)
        {
            _softwareFlowPanel.Controls.Clear();
            RemovePaginationPanel();

            // An explicit list, such as a search-filtered one, takes precedence over the config's
            // full list. Only null falls back to the config; an empty list passed in shows the
            // empty message.
            var items = recommended ?? _config?.Recommended;
            if (items == null || items.Count == 0)
            {
                var label = new Label
                {
                    Text = "暂无装机必备软件",
                    Font = new Font("微软雅黑", 12f),
                    ForeColor = ColorTextLight,
                    Size = new Size(400, 40),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(50)
                };
                _softwareFlowPanel.Controls.Add(label);
                return;
            }

            // The grid takes the panel's client width less its horizontal padding. Each column is
            // a card 234 wide plus a 12 gap, and the last column needs no trailing gap, hence the
            // +12. For example, availW=1000 gives (1012)/246=4 cards per row.
            int availW = _softwareFlowPanel.ClientSize.Width - _softwareFlowPanel.Padding.Left - _softwareFlowPanel.Padding.Right;
            int cardsPerRow = Math.Max(1, (availW + 12) / (234 + 12));
            // Ceiling division, so 10 items at 4 per row need (10+3)/4=3 rows.
            int rows = (items.Count + cardsPerRow - 1) / cardsPerRow;
            // Rows are 88 high with 12 between them, so 3 rows give 3×88+2×12=288. This matches
            // the 100-pixel row step used when placing cards.
            int gridHeight = rows * 88 + (rows > 0 ? (rows - 1) * 12 : 0);

            var gridPanel = new DoubleBufferedPanel
            {
                Width = availW,
                Height = gridHeight,
                BackColor = Color.Transparent
            };
            _softwareFlowPanel.Controls.Add(gridPanel);
            _recommendedGridPanel = gridPanel;

            // A taller spacer is left under grids of more than five rows.
            int bottomGap = rows <= 5 ? 80 : 150;
            _softwareFlowPanel.Controls.Add(new Panel { Height = bottomGap, Width = 1, BackColor = Color.Transparent });

            var selectAllCheckBox = new CheckBox
            {
                Text = "全选",
                AutoSize = true,
                Font = new Font("微软雅黑", 10f),
                ForeColor = ColorTextSecondary,
                Cursor = Cursors.Hand
            };
            // Sets every card's checkbox to match select-all. The per-card
            // Recommended_CheckedChanged handler is detached around each change so it does not run
            // once per card. UpdateInstallAllButton is then called a single time after all cards
            // are set.
            selectAllCheckBox.CheckedChanged += (s, e) =>
            {
                var allChecked = selectAllCheckBox.Checked;
                // Layout is suspended while the checkboxes change and resumed in finally, so an
                // exception cannot leave layout suspended.
                gridPanel.SuspendLayout();
                try
                {
                    foreach (Control c in gridPanel.Controls)
                    {
                        if (c is Panel card && card.Tag is CheckBox cb)
                        {
                            cb.CheckedChanged -= Recommended_CheckedChanged;
                            cb.Checked = allChecked;
                            cb.CheckedChanged += Recommended_CheckedChanged;
                        }
                    }
                }
                finally
                {
                    gridPanel.ResumeLayout(true);
                }
                UpdateInstallAllButton();
            };

            // A footer made again while the set is installing keeps the cancel state of its button.
            var installBtn = new NoFocusButton
            {
                Text = _isInstallingRecommended ? "一键取消(C)" : "一键安装(K)",
                Size = new Size(124, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = _isInstallingRecommended ? ColorDanger : ColorPrimary,
                ForeColor = Color.White,
                Font = new Font("微软雅黑", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            installBtn.FlatAppearance.BorderSize = 0;
            installBtn.FlatAppearance.MouseOverBackColor = ColorPrimaryHover;
            installBtn.FlatAppearance.MouseDownBackColor = ColorPrimaryHover;
            // The install-all button is also stored in _installAllBtn, so other code can update it
            // after this method returns.
            installBtn.Click += InstallAllBtn_Click;
            _installAllBtn = installBtn;

            // Footers may sit either in _contentPanel or directly on the form. Both places are
            // cleared before a new footer is added, and on the form the old Resize handler kept in
            // the footer's Tag is unhooked first.
            for (int i = _contentPanel.Controls.Count - 1; i >= 0; i--)
            {
                if (_contentPanel.Controls[i] is Panel p && p.Name == "_recommendedFooter")
                {
                    _contentPanel.Controls.RemoveAt(i);
                    p.Dispose();
                }
            }
            _softwareFlowPanel.Padding = new Padding(24, 16, 24, 24);

            for (int i = this.Controls.Count - 1; i >= 0; i--)
            {
                if (this.Controls[i] is Panel p && p.Name == "_recommendedFooter")
                {
                    var handler = p.Tag as EventHandler;
                    if (handler != null) this.Resize -= handler;
                    this.Controls.RemoveAt(i);
                    p.Dispose();
                }
            }
            // The name _recommendedFooter is how the removal loops here and in FilterAndDisplay
            // find this panel again.
            var footerPanel = new Panel
            {
                Name = "_recommendedFooter",
                Height = 56,
                BackColor = Color.White,
                Padding = new Padding(24, 12, 24, 12),
                Anchor = AnchorStyles.None
            };

            var tipLabel = new Label
            {
                Text = "选择您想要安装的软件，一键快速安装",
                Font = new Font("微软雅黑", 11f, FontStyle.Bold),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(24, 15)
            };
            footerPanel.Controls.Add(tipLabel);

            installBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The footer's width at this point is its initial one. The Top|Right anchors then keep
            // the button and the select-all checkbox at the same distance from the right edge as
            // the resize handler widens the footer.
            installBtn.Location = new Point(footerPanel.Width - installBtn.Width - 40, 11);

            selectAllCheckBox.AutoSize = true;
            selectAllCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            selectAllCheckBox.Font = new Font("微软雅黑", 10f);
            // The select-all checkbox sits to the left of the install button, a further 130 pixels
            // in from the button's left edge.
            selectAllCheckBox.Location = new Point(footerPanel.Width - installBtn.Width - 40 - 70 - 60, 17);
            footerPanel.Controls.Add(selectAllCheckBox);

            footerPanel.Controls.Add(installBtn);

            this.Controls.Add(footerPanel);
            footerPanel.BringToFront();

            // The handler is declared before it is assigned so that it can refer to itself and
            // unhook itself from Resize.
            EventHandler resizeHandler = null;
            resizeHandler = (s, e) =>
            {
                // Once the footer is disposed or no longer on the form, the handler detaches
                // itself and sets its variable to null. That stops later Resize events, and the
                // timer's next call after disposal stops the timer.
                if (footerPanel == null || footerPanel.IsDisposed || !this.Controls.Contains(footerPanel))
                {
                    if (resizeHandler != null)
                    {
                        this.Resize -= resizeHandler;
                        resizeHandler = null;
                    }
                    return;
                }
                try
                {
                    // The footer is stretched to the form's client width before
                    // PositionRecommendedFooter places it.
                    var desiredW = this.ClientSize.Width;
                    if (footerPanel.Width != desiredW)
                        footerPanel.Width = desiredW;

                    var panelTop = _contentPanel.Top;
                    PositionRecommendedFooter(footerPanel);

                    int gridH = gridPanel.Height;
                    int totalNeeded = gridH + 96;
                    int visibleH = _contentPanel.ClientSize.Height;
                    // The footer is shown, and the form's Tag set to "fix", only when the grid
                    // plus 96 pixels fits in the content panel's visible height. For example, a
                    // 288-high grid needs 384, so a 500-high panel shows the footer, while a
                    // 350-high one hides it and clears the Tag.
                    bool needFix = totalNeeded < visibleH;

                    var form = _softwareFlowPanel?.FindForm();
                    if (form != null)
                        form.Tag = needFix ? "fix" : null;

                    footerPanel.Visible = needFix;

                    // When the footer is shown, the flow panel's top is moved so that its bottom
                    // edge lands gridH pixels below the content panel's visible height from the
                    // content panel's top.
                    if (needFix && _softwareFlowPanel != null)
                        _softwareFlowPanel.Top = panelTop + visibleH - gridH;

                    // Labels named _titleLabel or _countLabel among the form's direct controls are
                    // hidden every time this runs.
                    foreach (Control c in this.Controls)
                    {
                        if (c is Label lbl)
                        {
                            var name = lbl.Name;
                            if (name == "_titleLabel" || name == "_countLabel")
                                lbl.Visible = false;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    if (resizeHandler != null)
                    {
                        this.Resize -= resizeHandler;
                        resizeHandler = null;
                    }
                }
            };
            // Stored in the footer's Tag so the removal loops can unhook exactly this handler from
            // the form's Resize event.
            footerPanel.Tag = resizeHandler;
            this.Resize += resizeHandler;
            // Run now, once more after pending messages via BeginInvoke, and then every 300 ms by
            // the timer. This keeps the footer placed as sizes settle, not only on Resize.
            resizeHandler(null, EventArgs.Empty);

            this.BeginInvoke(new MethodInvoker(() => resizeHandler(null, EventArgs.Empty)));

            // The timer keeps calling the handler for as long as the footer exists, and stops and
            // disposes itself on the first tick after the footer is disposed.
            var retryTimer = new System.Windows.Forms.Timer { Interval = 300 };
            retryTimer.Tick += (s, e) =>
            {
                if (footerPanel == null || footerPanel.IsDisposed)
                {
                    retryTimer.Stop();
                    retryTimer.Dispose();
                    return;
                }
                resizeHandler(null, EventArgs.Empty);
            };
            retryTimer.Start();

            int x = 0, y = 0;
            int col = 0;
            gridPanel.SuspendLayout();

            foreach (var item in items)
            {
                // Recommended items are matched to the software list by name, ignoring case; sw
                // stays null when no entry has that name.
                var sw = _allSoftware.FirstOrDefault(s => s.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                if (sw != null && sw.Status != SoftwareStatus.Preparing && sw.Status != SoftwareStatus.Downloading &&
                    sw.Status != SoftwareStatus.Downloaded && sw.Status != SoftwareStatus.Installing)
                {
                    // Detection here runs synchronously on the UI thread, once per matched item
                    // that is not on its way through a download or install. It sets the status to
                    // Installed or NotInstalled either way.
                    string version = InstalledDetectionService.Detect(sw.Name);
                    if (!string.IsNullOrEmpty(version))
                    {
                        sw.InstalledVersion = version;
                        sw.Status = SoftwareStatus.Installed;
                    }
                    else
                    {
                        sw.InstalledVersion = null;
                        sw.Status = SoftwareStatus.NotInstalled;
                    }
                }

                // Items flagged as checked by default start checked only when they are not already
                // installed. An item with no matching software keeps its default.
                bool defaultChecked = item.DefaultChecked && (sw == null || sw.Status != SoftwareStatus.Installed);

                var card = CreateRecommendedCard(item.Name, sw, defaultChecked);
                // Cards are placed by hand, not by the panel's flow. Columns step by 246 pixels,
                // and after cardsPerRow cards the next card goes to x=0 and y+100.
                card.Location = new Point(x, y);
                gridPanel.Controls.Add(card);

                col++;
                if (col >= cardsPerRow)
                {
                    col = 0;
                    x = 0;
                    y += 100;
                }
                else
                {
                    x += 234 + 12;
                }
            }

            gridPanel.ResumeLayout(true);

            // The per-card handler is attached only after every card exists, and then the
            // install-all button is updated once for the initial checked states.
            foreach (Control c in gridPanel.Controls)
            {
                if (c is Panel card && card.Tag is CheckBox cb)
                    cb.CheckedChanged += Recommended_CheckedChanged;
            }
            UpdateInstallAllButton();
        }

        /// <summary>
        /// Builds one 234×88 recommended card: a checkbox, an icon, the name, a version-and-status
        /// line, and an action button whose text and colour come from the software's state. The
        /// card's Tag holds its checkbox, which is how select-all and the handler wiring find it.
        /// </summary>
        private Control CreateRecommendedCard(string name, SoftwareInfo sw, bool defaultChecked)
        {
            var card = new DoubleBufferedPanel
            {
                Size = new Size(234, 88),
                Margin = new Padding(0, 0, 12, 12),
                BackColor = ColorCardBg,
                Cursor = Cursors.Default,
                Tag = null
            };
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The panel background is painted as a rounded rectangle with an 8-pixel radius
                // and a one-pixel border, inset by one pixel so the right and bottom edges of the
                // border stay visible.
                using (var path = GetRoundedRectPath(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8))
                using (var bgBrush = new SolidBrush(ColorCardBg))
                using (var borderPen = new Pen(ColorCardBorder, 1f))
                {
                    g.FillPath(bgBrush, path);
                    g.DrawPath(borderPen, path);
                }
            };

            var checkBox = new CheckBox
            {
                Text = "",
                Location = new Point(12, 12),
                Checked = defaultChecked,
                AutoSize = true,
                Cursor = Cursors.Hand
            };
            card.Tag = checkBox;
            card.Controls.Add(checkBox);

            var iconBox = new PictureBox
            {
                Size = new Size(36, 36),
                Location = new Point(36, 12),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            if (sw != null)
            {
                // The icon is loaded only when a matching software entry exists; otherwise the box
                // stays empty.
                LoadIconAsync(iconBox, sw);
            }
            card.Controls.Add(iconBox);

            var nameLabel = new Label
            {
                Text = name,
                Font = new Font("微软雅黑", 10.5f, FontStyle.Bold),
                ForeColor = ColorTextPrimary,
                Location = new Point(80, 12),
                AutoSize = true,
                MaximumSize = new Size(160, 20)
            };
            card.Controls.Add(nameLabel);

            string statusText = GetRecommendedStatusText(sw);
            string versionText = sw?.Version ?? "";
            if (!string.IsNullOrEmpty(versionText)) versionText = "v" + versionText;
            // The version gets a "v" prefix and is joined to the status with two spaces, so
            // Version "1.2" with Installed gives "v1.2  已安装". With no version, the status text is
            // shown alone.
            string statusLine = string.IsNullOrEmpty(versionText) ? statusText : versionText + "  " + statusText;

            var versionLabel = new Label
            {
                Text = statusLine,
                Font = new Font("微软雅黑", 8.5f),
                ForeColor = sw?.Status == SoftwareStatus.Installed ? ColorSuccess : ColorTextLight,
                Location = new Point(80, 34),
                AutoSize = true,
                MaximumSize = new Size(160, 16)
            };
            card.Controls.Add(versionLabel);

            string btnText = GetRecommendedButtonText(sw);
            Color btnColor = GetRecommendedButtonColor(sw);

            var installBtn = new NoFocusButton
            {
                Text = btnText,
                Size = new Size(82, 30),
                Location = new Point(card.Width - 94, 50),
                FlatStyle = FlatStyle.Flat,
                BackColor = btnColor,
                ForeColor = Color.White,
                Font = new Font("微软雅黑", 9f),
                Cursor = Cursors.Hand,
                Tag = sw
            };
            installBtn.FlatAppearance.BorderSize = 0;
            installBtn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(btnColor, 0.12f);
            installBtn.FlatAppearance.MouseDownBackColor = ControlPaint.Light(btnColor, 0.22f);
            // The click passes the card's checkbox, button and both labels to
            // InstallRecommendedSoftware so the card can be updated in place. With no matching
            // entry, it shows a not-found message instead.
            installBtn.Click += (s, e) =>
            {
                if (sw != null)
                {
                    InstallRecommendedSoftware(sw, checkBox, installBtn, nameLabel, versionLabel);
                }
                else
                {
                    MessageBox.Show($"未找到软件：{name}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            card.Controls.Add(installBtn);

            return card;
        }

        /// <summary>
        /// Maps a software's state to the short status shown on a recommended card. A null entry
        /// gets its own not-found text, and Downloading includes the current Progress percentage.
        /// </summary>
        private string GetRecommendedStatusText(SoftwareInfo sw)
        {
            if (sw == null) return "未找到软件";
            switch (sw.Status)
            {
                case SoftwareStatus.Installed: return "已安装";
                case SoftwareStatus.Downloading: return $"下载中 {sw.Progress}%";
                case SoftwareStatus.Preparing: return "准备中...";
                case SoftwareStatus.Installing: return "安装中...";
                case SoftwareStatus.Downloaded: return "下载完成";
                case SoftwareStatus.Failed: return "安装失败";
                // NotInstalled and any status without its own case share this text.
                default: return "待安装";
            }
        }

        /// <summary>
        /// Replaces the four download and install semaphores, one pair for the 装机必备 flow and one
        /// pair for category lists, with new limits read from _config. Each limit prefers its
        /// specific setting, then the general one, then a fixed default of 3 downloads or 1
        /// install. The old semaphores are disposed before their replacements are created.
        /// </summary>
        private void ReinitializeSemaphores()
        {
            // A lifted comparison with a null _config is false, so a missing config falls straight
            // through to the defaults. For example, a specific setting of 0 with a general setting
            // of 5 gives 5.
            int dlRecommended = (_config?.MaxConcurrentDownloadsRecommended > 0) ? _config.MaxConcurrentDownloadsRecommended
                : (_config?.MaxConcurrentDownloads > 0) ? _config.MaxConcurrentDownloads : 3;
            int installRecommended = (_config?.MaxConcurrentInstallsRecommended > 0) ? _config.MaxConcurrentInstallsRecommended
                : (_config?.MaxConcurrentInstalls > 0) ? _config.MaxConcurrentInstalls : 1;
            int dlCategory = (_config?.MaxConcurrentDownloadsCategory > 0) ? _config.MaxConcurrentDownloadsCategory
                : (_config?.MaxConcurrentDownloads > 0) ? _config.MaxConcurrentDownloads : 3;
            int installCategory = (_config?.MaxConcurrentInstallsCategory > 0) ? _config.MaxConcurrentInstallsCategory
                : (_config?.MaxConcurrentInstalls > 0) ? _config.MaxConcurrentInstalls : 1;

            _downloadSemaphoreRecommended.Dispose();
            _installSemaphoreRecommended.Dispose();
            _downloadSemaphoreCategory.Dispose();
            _installSemaphoreCategory.Dispose();

            // Initial count equals maximum count, so every slot starts free.
            _downloadSemaphoreRecommended = new SemaphoreSlim(dlRecommended, dlRecommended);
            _installSemaphoreRecommended = new SemaphoreSlim(installRecommended, installRecommended);
            _downloadSemaphoreCategory = new SemaphoreSlim(dlCategory, dlCategory);
            _installSemaphoreCategory = new SemaphoreSlim(installCategory, installCategory);
            Logger.Info($"[限流] 信号量已重设: 装机必备(下载={dlRecommended},安装={installRecommended}), 分类列表(下载={dlCategory},安装={installCategory})");
        }

        /// <summary>
        /// Chooses the per-download connection count for the download tool from _config. The
        /// specific setting is preferred, then the general one, then 32 for single downloads and 10
        /// for concurrent ones. For example, for a category download with Aria2ConnectionsCategory
        /// 0 and Aria2Connections 16, the result is 16.
        /// </summary>
        private int GetAria2Connections(bool forRecommended, int batchCount = 1)
        {
            int normalVal, concurrentVal;
            if (forRecommended)
            {
                normalVal = (_config?.Aria2ConnectionsRecommended > 0) ? _config.Aria2ConnectionsRecommended
                    : (_config?.Aria2Connections > 0) ? _config.Aria2Connections : 32;
                concurrentVal = (_config?.Aria2ConnectionsConcurrentRecommended > 0) ? _config.Aria2ConnectionsConcurrentRecommended
                    : (_config?.Aria2ConnectionsConcurrent > 0) ? _config.Aria2ConnectionsConcurrent : 10;
            }
            else
            {
                normalVal = (_config?.Aria2ConnectionsCategory > 0) ? _config.Aria2ConnectionsCategory
                    : (_config?.Aria2Connections > 0) ? _config.Aria2Connections : 32;
                concurrentVal = (_config?.Aria2ConnectionsConcurrentCategory > 0) ? _config.Aria2ConnectionsConcurrentCategory
                    : (_config?.Aria2ConnectionsConcurrent > 0) ? _config.Aria2ConnectionsConcurrent : 10;
            }
            // The concurrent value applies only to 装机必备 batches of more than one item. Category
            // downloads always use the normal value, whatever batchCount is.
            if (forRecommended && batchCount > 1)
                return concurrentVal > 0 ? concurrentVal : 10;
            return normalVal > 0 ? normalVal : 32;
        }
    }
}
