/*
 * Builds the main window's chrome and category sidebar and drives the pieces that react to user
 * input. ContinueInitializeUI lays out a right-hand container holding a draggable, resizable top
 * bar with search and window buttons, a status bar, a scrolling software list and a loading
 * overlay; it also puts two action buttons at the bottom of the sidebar. BuildCategoryButtons
 * fills the sidebar from the configuration and starts an icon download for each button.
 * SelectCategory and the search box share _currentCategory, _searchKeyword and _currentPage, and
 * both end by calling FilterAndDisplay to refresh the list. ShowLoadingPanel and HideLoadingPanel
 * toggle the overlay and its animated dots timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;

namespace SoftwareManager
{
    public partial class MainForm
    {
        #region UI Initialization

        /// <summary>
        /// Expects _sidebarPanel to exist already, because it is added to the form before the fill
        /// container. Fields created here (_topBarPanel, _searchBox, _statusLabel, _contentPanel,
        /// _loadingPanel and others) are used later by the category and loading methods in this
        /// class.
        /// </summary>
        private void ContinueInitializeUI()
        {
            var lightBorderColor = ColorTranslator.FromHtml("#D1D5DB");
            var topBorder = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = lightBorderColor };
            var bottomBorder = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = lightBorderColor };
            var leftBorder = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = lightBorderColor };
            var rightBorder = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = lightBorderColor };

            // The sidebar is added first and the fill container is then brought to the front.
            // WinForms docks controls from the back of the z-order forward, so the sidebar claims
            // its edge before the fill container takes the remaining space.
            this.Controls.Add(_sidebarPanel);

            var rightContainer = new Panel { Dock = DockStyle.Fill };
            this.Controls.Add(rightContainer);
            rightContainer.BringToFront();

            _topBarPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = ColorTopBar
            };
            // Starts empty; UpdateTitleLabel later writes the current category name here.
            _titleLabel = new Label
            {
                Text = "",
                Font = new Font("微软雅黑", 13, FontStyle.Bold),
                ForeColor = ColorTextPrimary,
                Location = new Point(24, 20),
                AutoSize = true
            };
            _topBarPanel.Controls.Add(_titleLabel);

            // Fixed at x = 350 in the top bar. The Resize handler below only changes its width,
            // never its position.
            var searchContainer = new Panel
            {
                Location = new Point(350, 18),
                Size = new Size(320, 36),
                BackColor = ColorTranslator.FromHtml("#F3F4F6"),
                BorderStyle = BorderStyle.None
            };
            // Draws a 1 px frame inside the client area. The minus 1 keeps the right and bottom
            // edges visible, because DrawRectangle draws one pixel past width and height.
            searchContainer.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(lightBorderColor, 1))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, searchContainer.Width - 1, searchContainer.Height - 1);
            };

            // Begins in placeholder state: the placeholder text in the light colour. The focus
            // handlers below swap it for real input and back.
            _searchBox = new TextBox
            {
                Location = new Point(12, 7),
                Size = new Size(296, 22),
                Font = new Font("微软雅黑", 9.5f),
                BorderStyle = BorderStyle.None,
                BackColor = ColorTranslator.FromHtml("#F3F4F6"),
                ForeColor = ColorTextLight,
                Text = "搜索软件...",
                ImeMode = ImeMode.On
            };
            // Clicking the box forces keyboard focus into it even when the form is not active, so
            // typing (with the IME on) reaches it at once.
            _searchBox.MouseDown += (s, e) => { if (!this.ContainsFocus || !_searchBox.Focused) _searchBox.Focus(); };
            // On focus the placeholder is cleared and the text colour becomes the primary colour,
            // but only while the placeholder is still showing. Text the user already typed is
            // kept.
            _searchBox.GotFocus += (s, e) =>
            {
                if (_searchBox.Text == "搜索软件...")
                {
                    _searchBox.Text = "";
                    _searchBox.ForeColor = ColorTextPrimary;
                }
            };
            // On leaving, blank or whitespace-only text is replaced by the placeholder, so the box
            // never sits empty and unfocused.
            _searchBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_searchBox.Text))
                {
                    _searchBox.Text = "搜索软件...";
                    _searchBox.ForeColor = ColorTextLight;
                }
            };
            _searchBox.TextChanged += (s, e) =>
            {
                // The placeholder, and a text that leaves the keyword as it is (such as the
                // placeholder cleared on focus), start no new search.
                if (_searchBox.Text == "搜索软件..." || _searchBox.Text.Trim() == _searchKeyword) return;
                // The keyword is stored trimmed, and the list goes back to page 1 so new results
                // do not open on a page that may no longer exist.
                _searchKeyword = _searchBox.Text.Trim();
                _currentPage = 1;
                FilterAndDisplay();
            };

            searchContainer.Controls.Add(_searchBox);
            _topBarPanel.Controls.Add(searchContainer);

            // Window buttons are 24 px square at y = 18. The last index argument (0, 1, 2) is
            // passed through to CreateWindowControlButton for each button.
            var btnSize = 24;
            var btnY = 18;
            var rightMargin = 10;
            var menuBtn = CreateWindowControlButton("menu", btnSize, btnY, rightMargin, 0, ColorWindowControl, ColorWindowControlHover, ColorWindowControlHoverActive, false);
            _menuBtn = menuBtn;
            menuBtn.Click += MenuBtn_Click;
            _topBarPanel.Controls.Add(menuBtn);
            var minBtn = CreateWindowControlButton("min", btnSize, btnY, rightMargin, 1, ColorWindowControl, ColorWindowControlHover, ColorWindowControlHoverActive, false);
            minBtn.Click += (s, e) => this.WindowState = FormWindowState.Minimized;
            _topBarPanel.Controls.Add(minBtn);
            var closeBtn = CreateWindowControlButton("close", btnSize, btnY, rightMargin, 2, ColorWindowControl, ColorWindowControlHover, ColorWindowControlHoverActive, false);
            closeBtn.Click += (s, e) => this.Close();
            _topBarPanel.Controls.Add(closeBtn);

            _topBarPanel.Resize += (s, e) =>
            {
                var cx = _topBarPanel.ClientSize.Width;
                // Closing the right edge from the panel's client width keeps the three window
                // buttons pinned right where they were created: close sits rightMargin (10) from
                // the edge, and min and menu each 3 px left of the button to their right.
                closeBtn.Left = cx - btnSize - rightMargin;
                // Worked example with a client width of 800: close.Left = 766, min.Left = 800 − 48
                // − 10 − 3 = 739, menu.Left = 800 − 72 − 16 = 712.
                minBtn.Left = cx - btnSize * 2 - rightMargin - 3;
                menuBtn.Left = cx - btnSize * 3 - 16;

                // Shrinks the search field so it never runs into the window buttons. The menu
                // button is always the leftmost of the three, so its left edge minus the 8 px gap
                // sets the limit.
                if (_searchBox != null && _searchBox.Parent != null)
                {
                    var parent = _searchBox.Parent;
                    var margin = 12;
                    var gap = 8;
                    var rightGap = 16;
                    var maxWindowRight = Math.Min(closeBtn.Left - gap, minBtn.Left - gap);
                    maxWindowRight = Math.Min(maxWindowRight, menuBtn.Left - gap);
                    // Subtracts the container's fixed x (350), a 16 px right gap and a 12 px
                    // margin. At a width of 800 the limit is 704 and the result is 704 − 366 − 12
                    // = 326, so the default 320 is kept. At 780 the limit is 684 and the result is
                    // 306, so the field shrinks to 306. It never goes below 200.
                    var maxSearchWidth = maxWindowRight - (350 + rightGap) - margin;
                    var minSearchWidth = 200;
                    var defaultSearchWidth = 320;
                    var newWidth = defaultSearchWidth;
                    if (maxSearchWidth < defaultSearchWidth)
                    {
                        newWidth = Math.Max(minSearchWidth, maxSearchWidth);
                    }
                    parent.Width = newWidth;
                    // The text box is the container width less 24, which keeps its 12 px left
                    // inset and an equal gap on the right.
                    _searchBox.Width = parent.Width - 24;
                }
            };

            // Drag state lives in these captured locals and is private to the top bar's handlers.
            // Resize state uses the form fields (_resizing, _resizeDir and the start values),
            // which are shared with other handlers.
            var dragging = false;
            var dragStart = Point.Empty;
            _topBarPanel.MouseDown += (s, e) =>
            {
                // A press on an edge zone (as decided by GetResizeDirection) starts a resize and
                // records the start cursor, size and location. A press anywhere else starts a
                // window drag.
                var resizeDir = GetResizeDirection(e.Location);
                if (resizeDir != ResizeDirection.None)
                {
                    _resizing = true;
                    _resizeDir = resizeDir;
                    _resizeStart = Cursor.Position;
                    _resizeStartFormSize = this.Size;
                    _resizeStartLocation = this.Location;
                }
                else
                {
                    dragging = true;
                    dragStart = Cursor.Position;
                }
            };
            _topBarPanel.MouseMove += (s, e) =>
            {
                // Resizing always measures the delta from the press point and applies it to the
                // saved start size, so no rounding error builds up across moves. The size stays
                // between 1000×650 and the primary screen's working area.
                if (_resizing)
                {
                    var currentPos = Cursor.Position;
                    var deltaX = currentPos.X - _resizeStart.X;
                    var deltaY = currentPos.Y - _resizeStart.Y;
                    var workingArea = Screen.PrimaryScreen.WorkingArea;
                    var minWidth = 1000;
                    var minHeight = 650;
                    var maxWidth = workingArea.Width;
                    var maxHeight = workingArea.Height;
                    switch (_resizeDir)
                    {
                        // For edges that move the window's origin, the delta is clamped first so
                        // the opposite edge stays fixed. Example: start height 700, dragging down
                        // 100 gives 600, which is below 650. deltaY becomes 50, so the height is
                        // 650, Top moves down by 50 and the bottom edge does not move.
                        case ResizeDirection.Top:
                            var newHeightTop = _resizeStartFormSize.Height - deltaY;
                            if (newHeightTop < minHeight) deltaY = _resizeStartFormSize.Height - minHeight;
                            // Past the maximum the delta is clamped the same way, so the window
                            // stops at the limit.
                            if (newHeightTop > maxHeight) deltaY = _resizeStartFormSize.Height - maxHeight;
                            this.Height = Math.Max(minHeight, Math.Min(maxHeight, _resizeStartFormSize.Height - deltaY));
                            this.Top = _resizeStartLocation.Y + deltaY;
                            break;
                        case ResizeDirection.Bottom:
                            this.Height = Math.Max(minHeight, Math.Min(maxHeight, _resizeStartFormSize.Height + deltaY));
                            break;
                        case ResizeDirection.Left:
                            var newWidthLeft = _resizeStartFormSize.Width - deltaX;
                            if (newWidthLeft < minWidth) deltaX = _resizeStartFormSize.Width - minWidth;
                            if (newWidthLeft > maxWidth) deltaX = _resizeStartFormSize.Width - maxWidth;
                            this.Width = Math.Max(minWidth, Math.Min(maxWidth, _resizeStartFormSize.Width - deltaX));
                            this.Left = _resizeStartLocation.X + deltaX;
                            break;
                        case ResizeDirection.Right:
                            this.Width = Math.Max(minWidth, Math.Min(maxWidth, _resizeStartFormSize.Width + deltaX));
                            break;
                        case ResizeDirection.TopLeft:
                            var newWidthTL = _resizeStartFormSize.Width - deltaX;
                            var newHeightTL = _resizeStartFormSize.Height - deltaY;
                            if (newWidthTL < minWidth) deltaX = _resizeStartFormSize.Width - minWidth;
                            if (newWidthTL > maxWidth) deltaX = _resizeStartFormSize.Width - maxWidth;
                            if (newHeightTL < minHeight) deltaY = _resizeStartFormSize.Height - minHeight;
                            if (newHeightTL > maxHeight) deltaY = _resizeStartFormSize.Height - maxHeight;
                            this.Width = Math.Max(minWidth, Math.Min(maxWidth, _resizeStartFormSize.Width - deltaX));
                            this.Height = Math.Max(minHeight, Math.Min(maxHeight, _resizeStartFormSize.Height - deltaY));
                            this.Left = _resizeStartLocation.X + deltaX;
                            this.Top = _resizeStartLocation.Y + deltaY;
                            break;
                        // Width grows with a positive deltaX on the right side, so the width
                        // clamps are written the other way round from the left-side cases. Only
                        // Top moves.
                        case ResizeDirection.TopRight:
                            var newWidthTR = _resizeStartFormSize.Width + deltaX;
                            var newHeightTR = _resizeStartFormSize.Height - deltaY;
                            if (newWidthTR < minWidth) deltaX = minWidth - _resizeStartFormSize.Width;
                            if (newWidthTR > maxWidth) deltaX = maxWidth - _resizeStartFormSize.Width;
                            if (newHeightTR < minHeight) deltaY = _resizeStartFormSize.Height - minHeight;
                            if (newHeightTR > maxHeight) deltaY = _resizeStartFormSize.Height - maxHeight;
                            this.Width = Math.Max(minWidth, Math.Min(maxWidth, _resizeStartFormSize.Width + deltaX));
                            this.Height = Math.Max(minHeight, Math.Min(maxHeight, _resizeStartFormSize.Height - deltaY));
                            this.Top = _resizeStartLocation.Y + deltaY;
                            break;
                        // Mirror of TopRight: height grows with a positive deltaY, so the height
                        // clamps are reversed and only Left moves.
                        case ResizeDirection.BottomLeft:
                            var newWidthBL = _resizeStartFormSize.Width - deltaX;
                            var newHeightBL = _resizeStartFormSize.Height + deltaY;
                            if (newWidthBL < minWidth) deltaX = _resizeStartFormSize.Width - minWidth;
                            if (newWidthBL > maxWidth) deltaX = _resizeStartFormSize.Width - maxWidth;
                            if (newHeightBL < minHeight) deltaY = minHeight - _resizeStartFormSize.Height;
                            if (newHeightBL > maxHeight) deltaY = maxHeight - _resizeStartFormSize.Height;
                            this.Width = Math.Max(minWidth, Math.Min(maxWidth, _resizeStartFormSize.Width - deltaX));
                            this.Height = Math.Max(minHeight, Math.Min(maxHeight, _resizeStartFormSize.Height + deltaY));
                            this.Left = _resizeStartLocation.X + deltaX;
                            break;
                        case ResizeDirection.BottomRight:
                            this.Width = Math.Max(minWidth, Math.Min(maxWidth, _resizeStartFormSize.Width + deltaX));
                            this.Height = Math.Max(minHeight, Math.Min(maxHeight, _resizeStartFormSize.Height + deltaY));
                            break;
                    }
                }
                else if (dragging)
                {
                    var currentPos = Cursor.Position;
                    var deltaX = currentPos.X - dragStart.X;
                    var deltaY = currentPos.Y - dragStart.Y;
                    this.Location = new Point(this.Location.X + deltaX, this.Location.Y + deltaY);
                    dragStart = currentPos;
                }
                else
                {
                    // With no button held, the cursor shows the resize arrow that matches the edge
                    // zone under the pointer, and the normal arrow elsewhere.
                    var resizeDir = GetResizeDirection(e.Location);
                    switch (resizeDir)
                    {
                        case ResizeDirection.Top:
                        case ResizeDirection.Bottom:
                            _topBarPanel.Cursor = Cursors.SizeNS;
                            break;
                        case ResizeDirection.Left:
                        case ResizeDirection.Right:
                            _topBarPanel.Cursor = Cursors.SizeWE;
                            break;
                        case ResizeDirection.TopLeft:
                        case ResizeDirection.BottomRight:
                            _topBarPanel.Cursor = Cursors.SizeNWSE;
                            break;
                        case ResizeDirection.TopRight:
                        case ResizeDirection.BottomLeft:
                            _topBarPanel.Cursor = Cursors.SizeNESW;
                            break;
                        default:
                            _topBarPanel.Cursor = Cursors.Default;
                            break;
                    }
                }
            };
            // Releasing the button or leaving the top bar ends both a drag and a resize.
            _topBarPanel.MouseUp += (s, e) => { dragging = false; _resizing = false; };
            _topBarPanel.MouseLeave += (s, e) => { dragging = false; _resizing = false; };
            rightContainer.Controls.Add(_topBarPanel);

            // This bar is added to the sidebar, not the right-hand container. Its 96 px height
            // with 8 px padding leaves two equal rows for the buttons.
            _bottomBarPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 96,
                BackColor = ColorSidebar,
                Padding = new Padding(16, 8, 16, 8)
            };

            var bottomLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
                Padding = new Padding(0)
            };
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottomLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            bottomLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            var folderBtn = CreateBottomButton("folder", "打开下载目录", OpenDownloadFolder);
            folderBtn.Dock = DockStyle.Fill;
            // The bottom margin of 4 here and the top margin of 4 on the next button make an 8 px
            // gap between the two rows.
            folderBtn.Margin = new Padding(0, 0, 0, 4);
            bottomLayout.Controls.Add(folderBtn, 0, 0);

            var uninstallBtn = CreateBottomButton("trash", "软件卸载", () =>
            {
                try
                {
                    // Opens the Windows Programs and Features control panel. A launch failure is
                    // reported in an error dialog instead of being thrown.
                    Process.Start("control.exe", "appwiz.cpl");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"无法打开卸载程序: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
            uninstallBtn.Dock = DockStyle.Fill;
            uninstallBtn.Margin = new Padding(0, 4, 0, 0);
            bottomLayout.Controls.Add(uninstallBtn, 0, 1);

            _bottomBarPanel.Controls.Add(bottomLayout);

            _sidebarPanel.Controls.Add(_bottomBarPanel);

            _statusBarPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = ColorBottomBar
            };

            _statusUpgradeIcon = new UpgradeIconLabel
            {
                Size = new Size(16, 16),
                Location = new Point(6, 12),
                Visible = false
            };
            _statusBarPanel.Controls.Add(_statusUpgradeIcon);

            _statusLabel = new Label
            {
                Text = "就绪",
                Font = new Font("微软雅黑", 9),
                ForeColor = ColorTextSecondary,
                Location = new Point(28, 10),
                AutoSize = true
            };
            _statusBarPanel.Controls.Add(_statusLabel);

            // Hidden until an upgrade is available. It is anchored top-right so it moves with the
            // status bar's right edge after the bar is docked and resized.
            _statusUpgradeBtn = new NoFocusButton
            {
                Text = "立即升级",
                Font = new Font("微软雅黑", 9, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = ColorPrimary,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(86, 26),
                Visible = false,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _statusUpgradeBtn.FlatAppearance.BorderSize = 0;
            _statusUpgradeBtn.FlatAppearance.MouseOverBackColor = ColorPrimaryHover;
            _statusUpgradeBtn.FlatAppearance.MouseDownBackColor = ColorPrimaryHover;
            // Placed from the panel's width at this moment, 86 px for the button plus 16 px from
            // the right. The right anchor then keeps that distance.
            _statusUpgradeBtn.Location = new Point(_statusBarPanel.Width - 86 - 16, 7);
            _statusUpgradeBtn.Click += StatusUpgradeBtn_Click;

            _statusBarPanel.Controls.Add(_statusUpgradeBtn);

            _statusProgressBar = new ProgressBar
            {
                Location = new Point(24, 22),
                Size = new Size(200, 8),
                Visible = false,
                Style = ProgressBarStyle.Continuous
            };
            _statusBarPanel.Controls.Add(_statusProgressBar);

            rightContainer.Controls.Add(_statusBarPanel);

            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                AutoScroll = false
            };
            // Top-down flow with no wrapping makes a single vertical list of rows that scrolls as
            // one unit.
            _softwareFlowPanel = new DoubleBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(24, 16, 24, 24)
            };
            // Both scrolling and the mouse wheel repaint the rows currently in view, so rows that
            // come into view are drawn at once.
            _softwareFlowPanel.Scroll += (s, e) => { RepaintVisibleRows(); };
            _softwareFlowPanel.MouseWheel += (s, e) => { RepaintVisibleRows(); };

            _contentPanel.Controls.Add(_softwareFlowPanel);
            rightContainer.Controls.Add(_contentPanel);
            _contentPanel.BringToFront();

            // Created hidden and placed above the content panel. When ShowLoadingPanel makes it
            // visible, it covers the list.
            _loadingPanel = CreateLoadingPanel();
            rightContainer.Controls.Add(_loadingPanel);
            _loadingPanel.BringToFront();
            // The calls that follow set the final z-order of the bottom and status bars inside
            // their parent containers.
            _bottomBarPanel?.BringToFront();
            _statusBarPanel?.BringToFront();

            // Draws a 1 px separator along the top bar's bottom edge. The bottom bar gets the same
            // line along its top edge.
            _topBarPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(lightBorderColor, 1))
                    e.Graphics.DrawLine(pen, 0, _topBarPanel.Height - 1, _topBarPanel.Width, _topBarPanel.Height - 1);
            };
            _bottomBarPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(lightBorderColor, 1))
                    e.Graphics.DrawLine(pen, 0, 0, _bottomBarPanel.Width, 0);
            };
        }

        #endregion

        #region Category Buttons

        /// <summary>
        /// Rebuilds the sidebar from scratch: a fixed preferred list first, then any extra
        /// configured categories with unused icons, each as a 40 px button on a 42 px pitch. Ends
        /// by selecting the "装机必备" view.
        /// </summary>
        private void BuildCategoryButtons()
        {
            var container = _categoryContainer;
            if (container == null)
            {
                Logger.Error("[BuildCategoryButtons] _categoryContainer 为 null，无法构建分类按钮！");
                return;
            }

            // WM_SETREDRAW 0 stops the container from painting while many controls are removed and
            // added. The finally block always turns drawing back on, even after an exception.
            if (container.IsHandleCreated)
            {
                SendMessage(container.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }

            try
            {
                // The old buttons are disposed, which also removes them from the container.
                foreach (var old in container.Controls.Cast<Control>().ToList()) old.Dispose();
                container.Controls.Clear();
                // Every entry except _recommendButton is dropped from the tracking list, so
                // SelectCategory only sees buttons created in this pass plus that button.
                _categoryButtons.RemoveAll(b => b != _recommendButton);

                // Scrolling is reset and turned off while buttons are placed at absolute y
                // positions. It is turned back on once the final content height is known.
                container.AutoScrollPosition = new Point(0, 0);
                container.AutoScroll = false;

                var yPos = 0;

                var preferredOrder = new List<string> {
                    "常用软件", "全部软件",
                    "系统工具", "影音播放", "办公学习", "网络应用", "图像处理", "安全防护",
                    "AI应用类"
                };

                // Categories that are null, unnamed or named "全部" are skipped. A missing
                // configuration gives an empty list.
                var allCategories = _config?.Categories?.Where(c => c != null && !string.IsNullOrEmpty(c.Name) && c.Name != "全部").ToList()
                                   ?? new List<Category>();

                var ordered = new List<Category>();
                var usedIcons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Each preferred slot is matched to a configured category by icon name, not by
                // display name, ignoring case. Example: if a configured category carries the icon
                // mapped to "影音播放", that category fills the slot under its own name. If nothing
                // matches, a placeholder category with the preferred name and its icon is used.
                foreach (var predefinedName in preferredOrder)
                {
                    var defaultIcon = _categoryIconMap.TryGetValue(predefinedName, out var iconName)
                        ? iconName
                        : "gear";
                    var matched = allCategories.FirstOrDefault(c =>
                        string.Equals(GetCategoryIconName(c), defaultIcon, StringComparison.OrdinalIgnoreCase));
                    ordered.Add(matched ?? new Category { Name = predefinedName, Icon = defaultIcon });
                    usedIcons.Add(defaultIcon);
                }

                // Extra configured categories are appended only if their icon is not yet used.
                // HashSet.Add returns false for a duplicate, so a category that already filled a
                // preferred slot, or that shares an icon with one, is not added again.
                foreach (var cat in allCategories)
                {
                    var icon = GetCategoryIconName(cat);
                    if (usedIcons.Add(icon))
                        ordered.Add(cat);
                }

                if (ordered.Count > 0)
                {
                    // Worked layout: an 8 px top gap, then a 28 px heading, so the first button
                    // sits at y = 38. With the nine preferred entries only, the last button is at
                    // 38 + 8 × 42 = 374 and yPos ends at 416.
                    yPos += 8;
                    var categoryLabel = new Label
                    {
                        Text = "应用分类",
                        AutoSize = false,
                        Size = new Size(220, 28),
                        Location = new Point(0, yPos),
                        Font = new Font("微软雅黑", 10, FontStyle.Bold),
                        ForeColor = ColorTranslator.FromHtml("#374151"),
                        BackColor = ColorSidebar,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Margin = new Padding(0),
                        Padding = new Padding(12, 0, 0, 0),
                        Cursor = Cursors.Default
                    };
                    container.Controls.Add(categoryLabel);
                    yPos += 30;
                }

                foreach (var cat in ordered)
                {
                    var btn = CreateCategoryButton(cat.Name, yPos);
                    container.Controls.Add(btn);
                    _categoryButtons.Add(btn);
                    // The embedded icon is shown at once. The background task may then replace it
                    // with a downloaded one, marshalling back to the UI thread.
                    btn.IconImage = LoadEmbeddedCategoryIcon(GetCategoryIconName(cat));
                    btn.Invalidate();
                    Task.Run(async () => await LoadCategoryIconAsync(btn));
                    yPos += 42;
                }

                // Rebuilding always returns the view to "装机必备", refreshes the title and list, and
                // highlights the recommend button.
                _currentCategory = "装机必备";
                UpdateTitleLabel();
                FilterAndDisplay();
                SyncRecommendButtonSelection();
                // The scroll height is the last yPos plus 8, for example 424 in the nine-entry
                // case above.
                container.AutoScrollMinSize = new Size(0, yPos + 8);
                container.AutoScroll = true;
                container.PerformLayout();
                container.AutoScrollPosition = new Point(0, 0);
            }
            finally
            {
                if (container.IsHandleCreated)
                {
                    SendMessage(container.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    container.PerformLayout();
                    container.Invalidate(true);
                    container.Refresh();
                }
                else
                {
                    container.PerformLayout();
                }
            }
        }

        /// <summary>
        /// The recommend button sits outside the rebuilt list, so its highlight is set here from
        /// _currentCategory directly.
        /// </summary>
        private void SyncRecommendButtonSelection()
        {
            if (_recommendButton == null) return;

            var isSelected = _currentCategory == "装机必备";
            _recommendButton.IsSelected = isSelected;
            _recommendButton.Invalidate();
        }

        /// <summary>
        /// The 50 px left padding leaves room for the icon the button draws. The hot and recommend
        /// flags are looked up by name in their sets.
        /// </summary>
        private CategoryButton CreateCategoryButton(string name, int y)
        {
            var btn = new CategoryButton
            {
                Text = name,
                Size = new Size(220, 40),
                Location = new Point(0, y),
                Font = new Font("微软雅黑", 10.5f, FontStyle.Regular),
                Padding = new Padding(50, 0, 0, 0),
                Margin = new Padding(0),
                Cursor = Cursors.Hand,
                CategoryName = name,
                IsSelected = false,
                IsHot = _hotCategories.Contains(name),
                IsRecommend = _recommendCategories.Contains(name)
            };
            // Clicks count as user actions, so SelectCategory also dismisses the new-version
            // status for this session.
            btn.Click += (s, e) =>
            {
                SelectCategory(btn.CategoryName, true);
            };
            return btn;
        }

        /// <summary>
        /// The icon name is chosen in this order: the category's own Icon, then the name map, then
        /// "gear". A null category also gives "gear".
        /// </summary>
        private string GetCategoryIconName(Category cat)
        {
            if (cat == null) return "gear";
            if (!string.IsNullOrEmpty(cat.Icon)) return cat.Icon;
            return !_categoryIconMap.ContainsKey(cat.Name) ? "gear" : _categoryIconMap[cat.Name];
        }

        #endregion
        #region Loading Panel

        /// <summary>
        /// Builds the loading overlay, hidden by default. Its paint handler draws a box graphic
        /// with a "努力加载中" caption below it, followed by the dots text that the timer in
        /// ShowLoadingPanel changes.
        /// </summary>
        private Panel CreateLoadingPanel()
        {
            var panel = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false
            };

            panel.Paint += (s, e) =>
            {
                try
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    // The graphic is centred 20 px above the panel's middle. Example: in a 600×400
                    // panel cx = 300 and cy = 180, the 48 px box spans y 156–204, and the
                    // caption's top is at 180 + 24 + 18 = 222.
                    int cx = panel.Width / 2;
                    int cy = panel.Height / 2 - 20;
                    int size = 48;

                    DrawLoadingBox(e.Graphics, cx, cy, size);

                    var text = "努力加载中" + _loadingDotsText;
                    using (var font = new Font("微软雅黑", 10.5f, FontStyle.Regular))
                    using (var brush = new SolidBrush(ColorTextSecondary))
                    {
                        var sz = e.Graphics.MeasureString(text, font);
                        e.Graphics.DrawString(text, font, brush, cx - sz.Width / 2, cy + size / 2 + 18);
                    }
                }
                catch { }
            };

            return panel;
        }

        /// <summary>
        /// Draws a box centred on (cx, cy). Example with size 48: lidHeight = 12, the lid trapezoid
        /// runs from y + 12 to y + 16.8, the rounded body is 36 px tall, and the two white lines
        /// sit at y + 28 and y + 36.
        /// </summary>
        private void DrawLoadingBox(Graphics g, int cx, int cy, int size)
        {
            var w = size;
            var h = size;
            var x = cx - w / 2;
            var y = cy - h / 2;
            var lidHeight = h / 4;

            using (var path = new GraphicsPath())
            {
                path.AddPolygon(new PointF[]
                {
                    new PointF(x + w * 0.15f, y + lidHeight),
                    new PointF(x + w * 0.05f, y + lidHeight * 1.4f),
                    new PointF(x + w * 0.95f, y + lidHeight * 1.4f),
                    new PointF(x + w * 0.85f, y + lidHeight)
                });
                using (var lidBrush = new SolidBrush(ColorTranslator.FromHtml("#3B82F6")))
                {
                    g.FillPath(lidBrush, path);
                    using (var bodyBrush = new SolidBrush(ColorTranslator.FromHtml("#3B82F6")))
                    using (var roundedPath = GetRoundedRectPath(new Rectangle(x, y + lidHeight, w, h - lidHeight), 6))
                    {
                        g.FillPath(bodyBrush, roundedPath);
                        using (var linePen = new Pen(Color.White, 2.5f))
                        {
                            linePen.StartCap = LineCap.Round;
                            linePen.EndCap = LineCap.Round;
                            var lineY = y + lidHeight + h / 3;
                            g.DrawLine(linePen, x + w * 0.25f, lineY, x + w * 0.75f, lineY);
                            g.DrawLine(linePen, x + w * 0.25f, lineY + 8, x + w * 0.6f, lineY + 8);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The dots restart empty on every show. The timer is created once and reused, so repeated
        /// calls do not stack Tick handlers.
        /// </summary>
        private void ShowLoadingPanel()
        {
            if (_loadingPanel == null) return;
            _loadingDotsStep = 0;
            _loadingDotsText = "";
            _loadingPanel.Visible = true;
            _loadingPanel.BringToFront();
            if (_loadingDotsTimer == null)
            {
                _loadingDotsTimer = new System.Windows.Forms.Timer { Interval = 500 };
                _loadingDotsTimer.Tick += (s, e) =>
                {
                    // The step cycles 0 → 1 → 2 → 3 → 0 every 500 ms, giving zero to three
                    // trailing dots.
                    _loadingDotsStep = (_loadingDotsStep + 1) % 4;
                    _loadingDotsText = new string('.', _loadingDotsStep);
                    _loadingPanel?.Invalidate();
                };
            }
            _loadingDotsTimer.Start();
        }

        /// <summary>
        /// Stopping the timer first ends the repaint requests. Hiding is skipped when the panel is
        /// missing or already hidden.
        /// </summary>
        private void HideLoadingPanel()
        {
            _loadingDotsTimer?.Stop();
            if (_loadingPanel != null && _loadingPanel.Visible)
            {
                _loadingPanel.Visible = false;
            }
        }

        #endregion
        #region Category Operations

        /// <summary>
        /// Compares names in order, using ordinal comparison, after dropping empty names and "全部"
        /// from both sides. Null inputs count as empty. Example: ["A","B"] against categories B, A
        /// returns false, because reordering counts as a change.
        /// </summary>
        private bool CategoriesEqual(List<string> previous, List<Category> current)
        {
            var prev = (previous ?? new List<string>()).Where(n => !string.IsNullOrEmpty(n) && n != "全部").ToList();
            var curr = (current ?? new List<Category>())
                           .Where(c => c != null && !string.IsNullOrEmpty(c.Name) && c.Name != "全部")
                           .Select(c => c.Name)
                           .ToList();

            if (prev.Count != curr.Count)
                return false;

            for (var i = 0; i < prev.Count; i++)
            {
                if (!string.Equals(prev[i], curr[i], StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Tries the namespace-prefixed resource name first, then the bare name. Returns a 24×24
        /// copy, or null if neither resource exists or loading fails.
        /// </summary>
        private Image LoadEmbeddedCategoryIcon(string iconName)
        {
            if (string.IsNullOrEmpty(iconName)) return null;
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var names = new[] {
                    "SoftwareManager.cat_" + iconName + ".png",
                    "cat_" + iconName + ".png"
                };
                foreach (var name in names)
                {
                    using (var stream = assembly.GetManifestResourceStream(name))
                    {
                        if (stream != null)
                        {
                            using (var img = Image.FromStream(stream))
                            {
                                // A new Bitmap is built from the image so the caller gets an image
                                // that no longer depends on the stream. GDI+ needs the source
                                // stream kept open for the life of an image made by FromStream,
                                // and this stream is disposed when the method returns.
                                return new Bitmap(img, 24, 24);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[图标] 同步加载内嵌图标失败: " + iconName + ", " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Fetches a 24×24 icon for the button and swaps it in, disposing the previous image. Any
        /// error is logged and the current icon stays.
        /// </summary>
        private async Task LoadCategoryIconAsync(CategoryButton btn)
        {
            try
            {
                // If _config is null the base part is null, which string concatenation treats as
                // empty.
                var iconUrl = _config?.IconBaseUrl + "cat_" + btn.CategoryName + ".png";

                // When the cache holds the URL, the bytes are requested and applied, and the
                // method returns. If the request yields null it falls through to the normal
                // download path below.
                if (_config?.CategoryIconCache != null && _config.CategoryIconCache.ContainsKey(iconUrl))
                {
                    var cachedBytes = await _apiService.DownloadFileAsync(iconUrl);
                    if (cachedBytes != null)
                    {
                        using (var ms = new MemoryStream(cachedBytes))
                        {
                            var cachedImg = Image.FromStream(ms);
                            var resizedImg = new Bitmap(cachedImg, 24, 24);
                            cachedImg.Dispose();
                            // Callers on a background thread (the Task.Run in
                            // BuildCategoryButtons) need Invoke, because the button's image may
                            // only be changed on the UI thread.
                            if (btn.InvokeRequired)
                            {
                                btn.Invoke(new Action(() =>
                                {
                                    if (btn.IconImage != null) btn.IconImage.Dispose();
                                    btn.IconImage = resizedImg;
                                    btn.Invalidate();
                                }));
                            }
                            else
                            {
                                if (btn.IconImage != null) btn.IconImage.Dispose();
                                btn.IconImage = resizedImg;
                                btn.Invalidate();
                            }
                            return;
                        }
                    }
                }

                var imgBytes = await _apiService.DownloadFileAsync(iconUrl);
                // A second address is tried only when the first download returns null.
                if (imgBytes == null) imgBytes = await _apiService.DownloadFileAsync("https://cdn.example/soft/softmgr/" + "cat_" + btn.CategoryName + ".png");
                if (imgBytes != null)
                {
                    using (var ms = new MemoryStream(imgBytes))
                    {
                        var origImg = Image.FromStream(ms);
                        var resizedImg = new Bitmap(origImg, 24, 24);
                        origImg.Dispose();
                        if (btn.InvokeRequired)
                        {
                            btn.Invoke(new Action(() =>
                            {
                                if (btn.IconImage != null) btn.IconImage.Dispose();
                                btn.IconImage = resizedImg;
                                btn.Invalidate();
                            }));
                        }
                        else
                        {
                            if (btn.IconImage != null) btn.IconImage.Dispose();
                            btn.IconImage = resizedImg;
                            btn.Invalidate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[图标] 加载分类图标失败: " + btn.CategoryName + ", " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 选择分类并刷新显示
        /// </summary>
        private void SelectCategory(string category, bool isUserAction = false)
        {
            // While the recommended set is installing, only "装机必备" can be selected. Any other
            // choice shows a tip and leaves the state unchanged.
            if (_isInstallingRecommended && category != "装机必备")
            {
                ShowCenteredTip("正在安装装机必备软件，请稍候...\n安装完成后再切换分类。", "提示", MessageBoxIcon.Information, false);
                return;
            }
            _currentCategory = category;
            _currentPage = 1;
            UpdateTitleLabel();

            if (isUserAction)
            {
                DismissNewVersionStatusForSession();
            }

            // The keyword is cleared before the placeholder is restored. The TextChanged handler
            // ignores the placeholder, so the clear does not start a second search, and
            // FilterAndDisplay below uses an empty keyword.
            _searchKeyword = "";
            _searchBox.Text = "搜索软件...";
            _searchBox.ForeColor = ColorTextLight;

            if (_softwareFlowPanel != null)
            {
                // Moving focus to the list takes it away from the search box. The placeholder just
                // set then stays in place.
                this.ActiveControl = _softwareFlowPanel;
            }

            // Every button's highlight is updated, so exactly the buttons whose name equals the
            // category appear selected.
            foreach (var btn in _categoryButtons)
            {
                var isSelected = btn.CategoryName == category;
                btn.IsSelected = isSelected;
                btn.Invalidate();
            }

            FilterAndDisplay();
            var selectedBtn = _categoryButtons.FirstOrDefault(b => b.CategoryName == category);
            if (selectedBtn != null && selectedBtn.IconImage == null)
            {
                // Started without awaiting, for a selected button that still has no image.
                LoadCategoryIconAsync(selectedBtn);
            }
        }

        /// <summary>
        /// 更新标题标签
        /// </summary>
        private void UpdateTitleLabel()
        {
            // Counting happens even when the labels are missing. The status line is only rewritten
            // while no update notice (_latestUpdateInfo) occupies it.
            var count = GetCategoryCount(_currentCategory);

            if (_titleLabel != null)
            {
                _titleLabel.Text = _currentCategory;
            }

            if (_statusLabel != null && _latestUpdateInfo == null)
            {
                // The recommended view shows the stored status text if there is one. Otherwise it
                // shows the size of the Recommended list in place of the category count.
                if (_currentCategory == "装机必备" && _config?.Recommended != null)
                {
                    _statusLabel.Text = string.IsNullOrEmpty(_recommendedStatusText)
                        ? $"装机必备 共 {_config.Recommended.Count} 款软件"
                        : _recommendedStatusText;
                }
                else
                {
                    _statusLabel.Text = $"{_currentCategory} 已加载 {count} 个软件";
                }
                _statusLabel.ForeColor = ColorSuccess;
            }
        }

        /// <summary>
        /// An empty name, or any name containing "全部" or "所有" (such as "全部软件"), counts all
        /// software. Other names count only exact category matches. A null list gives 0.
        /// </summary>
        private int GetCategoryCount(string category)
        {
            if (string.IsNullOrEmpty(category)) return _allSoftware?.Count ?? 0;
            if (_allSoftware == null) return 0;
            if (category.Contains("全部") || category.Contains("所有")) return _allSoftware.Count;
            return _allSoftware.Count(s => s.Category == category);
        }

        #endregion
    }
}
