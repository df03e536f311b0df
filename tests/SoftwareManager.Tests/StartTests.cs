/*
 * Opens the main form and checks its start state from the mirror catalogue, the offline panel when
 * the server is down, the desktop shortcut attempt recorded in the log, the bottom bar's two
 * buttons, and dragging, resizing and closing the window through its top bar. The assembly
 * attribute makes xUnit run every test in this assembly one after another; the suites share the
 * served mirror, Stub's install records, files on disk, Environment.CurrentDirectory and the
 * screen cursor. Descendants walks nested controls where buttons sit deeper than one level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SoftwareManager.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftwareManager.Tests
{
    /// <summary>The start, offline mode, the sidebar's bottom buttons, the window.</summary>
    public class StartTests
    {
        [Fact]
        public void Start_LoadsCatalogueFromMirrorAndLandsOnRecommended()
        {
            var form = Ui.Open();
            try
            {
                Assert.Equal("演示软件管家", Ui.Text(Ui.Get<Label>(form, "_sidebarTitle")));
                // Start lands on 装机必备 as the current category.
                Assert.Equal("装机必备", Ui.Get<string>(form, "_currentCategory"));
                var names = Ui.Run(() => Ui.Get<List<MainForm.CategoryButton>>(form, "_categoryButtons").Select(b => b.CategoryName).ToArray());
                // Sidebar buttons in this exact order.
                Assert.Equal(new[] { "装机必备", "常用软件", "全部软件", "系统工具", "影音播放", "办公学习", "网络应用", "图像处理", "安全防护", "AI应用类" }, names);
                // Six cards in the recommended grid.
                Assert.Equal(6, Ui.Run(() => Ui.Get<Panel>(form, "_recommendedGridPanel").Controls.Count));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void Offline_ShowsDefaultConfigAndReconnectSaysFailedWhileDown()
        {
            // Everything runs inside the callback while Stub keeps the server down.
            Stub.WithServerDown(() =>
            {
                var form = Ui.Open();
                try
                {
                    // The title comes from the built-in offline config.
                    Assert.Equal("示例软件管家", Ui.Text(Ui.Get<Label>(form, "_sidebarTitle")));
                    var offline = Ui.Get<Panel>(form, "_offlinePanel");
                    Assert.True(Ui.Run(() => offline.Visible));
                    // The retry button is nested inside the offline panel, hence Descendants; it
                    // is the only StyledButton there.
                    var retry = Ui.Run(() => Descendants(offline).OfType<MainForm.StyledButton>().Single());
                    Assert.Equal("重新连接", Ui.Text(retry));

                    // Each try, the first and the one after it, says 连接失败.
                    for (int i = 0; i < 2; i++)
                    {
                        Ui.Click(retry);
                        Ui.WaitFor(() => Ui.Dialog("连接失败") != null, "连接失败");
                        // Each dialog is closed so the next round waits for a new one.
                        Ui.CloseDialog(Ui.Dialog("连接失败"));
                    }
                }
                finally
                {
                    Ui.Close(form);
                }
            });
        }

        [Fact]
        public void Shortcut_IsAttemptedAfterTheCatalogueLoads()
        {
            // The log's length before the start, so only lines written after it are read.
            long before = File.Exists(Logger.LogFilePath) ? new FileInfo(Logger.LogFilePath).Length : 0;
            var form = Ui.Open();
            Ui.Close(form);
            // FileShare.ReadWrite lets the file be opened while the logger may still hold it open
            // for writing.
            using (var stream = new FileStream(Logger.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(before, SeekOrigin.Begin);
                // WScript.Shell is the host's door here: the attempt is made and its failure logged.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The failure entry carries the desktop folder path in brackets.
                Assert.Contains("[快捷方式] 创建失败 [" + desktop + "]", new StreamReader(stream).ReadToEnd());
            }
        }

        [Theory]
        [InlineData("打开下载目录", "explorer.exe ")]
        [InlineData("软件卸载", "control.exe appwiz.cpl")]
        public void BottomButtons_OpenExplorerAndProgramsAndFeatures(string button, string opened)
        {
            // opened.log in Stub.Work receives the launched command line; deleting it first keeps
            // a file from the other case from satisfying the wait.
            string log = Path.Combine(Stub.Work, "opened.log");
            File.Delete(log);
            // Sets the process-wide current directory, one reason these tests must not run in
            // parallel.
            Environment.CurrentDirectory = Stub.Work;
            var form = Ui.Open();
            try
            {
                var btn = Ui.Run(() => Descendants(Ui.Get<Panel>(form, "_bottomBarPanel")).OfType<Button>().Single(b => b.Text == button));
                Ui.Click(btn);
                Ui.WaitFor(() => File.Exists(log), "the stand-in to be started");
                // For explorer the download directory follows the trailing space; the control.exe
                // line must appear as given.
                string expected = opened.StartsWith("explorer") ? opened + DownloadUtils.GetDownloadDir() : opened;
                Ui.WaitFor(() => File.ReadAllText(log).Contains(expected), expected);
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void Window_DragsResizesAndCloses()
        {
            var form = Ui.Open();
            var topBar = Ui.Get<Panel>(form, "_topBarPanel");
            Point start = Ui.Run(() => form.Location);
            Size size = Ui.Run(() => form.Size);

            // Drag from the middle of the top bar.
            Ui.Run(() => Cursor.Position = new Point(start.X + 400, start.Y + 30));
            Thread.Sleep(300);                 // the pointer's enter and leave events from the warp
            Ui.Run(Application.DoEvents);
            // Press at (300,30) in top bar coordinates and move to (270,10), an offset of
            // (-30,-20), the same as the cursor moving from start plus (400,30) to start plus
            // (370,10).
            Ui.Call(topBar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 30, 0));
            Ui.Run(() => Cursor.Position = new Point(start.X + 370, start.Y + 10));
            Ui.Call(topBar, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 270, 10, 0));
            Ui.Call(topBar, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 270, 10, 0));
            // The window moves by that same (-30,-20).
            Ui.WaitFor(() => form.Location == new Point(start.X - 30, start.Y - 20), "the window dragged");

            // Resize from the right edge: narrower, never below the minimum width. The pointer
            // moves along the top bar above its children (y = 10), away from its edges.
            int right = Ui.Run(() => topBar.Width - 2);
            // The press at x = Width - 2 falls within the right edge, while y = 10 keeps it on the
            // top bar itself.
            Point middle = Ui.Run(() => topBar.PointToScreen(new Point(500, 10)));
            Ui.Run(() => Cursor.Position = middle);
            Thread.Sleep(300);                 // the pointer's enter and leave events from the drag
            Ui.Run(Application.DoEvents);
            Ui.Call(topBar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, right, 10, 0));
            // The cursor moves 60 px left, so the width should drop by 60.
            Ui.Run(() => Cursor.Position = new Point(middle.X - 60, middle.Y));
            Ui.Call(topBar, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 440, 10, 0));
            // Under Mono the X server's resize notices come after Width is set: each result is
            // read once it has settled.
            Ui.WaitFor(() => form.Width == size.Width - 60, "the window narrower");
            // A further 400 px left would go below the minimum, so the width stops at 1000.
            Ui.Run(() => Cursor.Position = new Point(middle.X - 400, middle.Y));
            Ui.Call(topBar, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 100, 10, 0));
            Ui.Call(topBar, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 100, 10, 0));
            Ui.WaitFor(() => form.Width == 1000, "the minimum width");

            // ✕ closes the window (— asks the window manager to minimise it, and Xvfb has none).
            var close = Ui.Run(() => topBar.Controls.OfType<Button>().OrderBy(b => b.Left).Last());
            Ui.Call(close, "OnClick", EventArgs.Empty);
            Ui.WaitFor(() => form.IsDisposed || !form.Visible, "window closed");
            Ui.Close(form);
        }

        /// <summary>
        /// Depth-first: each child comes before its own children, recursing to any depth.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in Descendants(c)) yield return d;
            }
        }
    }
}
