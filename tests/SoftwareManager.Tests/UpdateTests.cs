/*
 * Drives the ☰ menu of a freshly opened MainForm to test update checking, self-update and the
 * about box against the local server. ChooseFromMenu adds a message filter on the UI thread to
 * catch the popup menu, which no field holds, then clicks the chosen item with a real screen
 * click. Each test then waits on the status label, a button or a message box found by caption.
 * Every test closes its form in finally, and changes to what is served are undone by Stub's scoped
 * helpers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>Check for updates, self-update, about.</summary>
    public class UpdateTests
    {
        /// <summary>
        /// The text is read on the UI thread through Ui.Text, so it can be polled from the test
        /// thread.
        /// </summary>
        private static string Status(MainForm form) => Ui.Text(Ui.Get<Label>(form, "_statusLabel"));

        /// <summary>Opens the ☰ menu and, once it is shown, clicks one of its items on the screen.</summary>
        private static void ChooseFromMenu(MainForm form, string item)
        {
            var spy = new MenuSpy();
            // A message filter acts on the thread that adds it, so it is added and removed through
            // Ui.Run on the UI thread that pumps the menu's messages.
            Ui.Run(() => Application.AddMessageFilter(spy));
            try
            {
                // Once the menu opens, the messages of its window pass through the filter, which
                // records it.
                Ui.Call(Ui.Get<Button>(form, "_menuBtn"), "OnClick", EventArgs.Empty);
                Ui.WaitFor(() => spy.Menu != null && spy.Menu.Visible, "the ☰ menu");
                Ui.ClickScreen(Ui.Run(() =>
                {
                    // Single throws when no item, or more than one, carries this text. Bounds are
                    // relative to the menu: X 2, Y 26, width 100 and height 22 give the centre
                    // (52, 37) before conversion to screen coordinates.
                    Rectangle bounds = spy.Menu.Items.Cast<ToolStripItem>().Single(i => i.Text == item).Bounds;
                    return spy.Menu.PointToScreen(new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
                }));
            }
            finally
            {
                // Removed in finally, so a failed wait does not leave the filter looking at
                // messages during later tests.
                Ui.Run(() => Application.RemoveMessageFilter(spy));
            }
        }

        /// <summary>Finds the ☰ menu, which MainForm keeps nowhere, by the messages of its window.</summary>
        private class MenuSpy : IMessageFilter
        {
            public ContextMenuStrip Menu;

            public bool PreFilterMessage(ref Message m)
            {
                // Keeps the first ContextMenuStrip that gets a message, so messages to other
                // windows never replace it. This write and the reads inside WaitFor both run on
                // the UI thread.
                Menu = Menu ?? Control.FromHandle(m.HWnd) as ContextMenuStrip;
                // Returning false lets every message go on to its window.
                return false;
            }
        }

        private static void CheckForUpdates(MainForm form, string expectedStatusStart)
        {
            ChooseFromMenu(form, "检查更新");
            // Only the start of the status is compared, and the wait gives up after WaitFor's
            // default of 40 seconds.
            Ui.WaitFor(() => Status(form).StartsWith(expectedStatusStart), expectedStatusStart);
        }

        [Fact]
        public void CheckForUpdates_NewerVersion_OffersTheUpgradeButton()
        {
            var form = Ui.Open();
            try
            {
                // The update.json laid out in the mirror announces version 9.9.0.
                CheckForUpdates(form, "发现新版本 v9.9.0");
                var upgrade = Ui.Get<Button>(form, "_statusUpgradeBtn");
                Assert.True(Ui.Run(() => upgrade.Visible));
                Assert.Equal("升级 v9.9.0", Ui.Text(upgrade));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void CheckForUpdates_SameVersionIsLatest_AndNoAnswerFails()
        {
            var form = Ui.Open();
            try
            {
                // The served update.json is replaced only for this check and restored afterwards,
                // so later tests see 9.9.0 again.
                Stub.WithServedFile("update.json", "{\"version\": \"1.0.0.0\", \"downloadUrl\": \"\"}",
                    () => CheckForUpdates(form, "当前已是最新版本(v1.0.0.0)"));
                Assert.False(Ui.Run(() => Ui.Get<Button>(form, "_statusUpgradeBtn").Visible));

                // The proxy still names the stopped server's port, so the check fails. The error
                // box is closed inside the action, before the server starts again.
                Stub.WithServerDown(() =>
                {
                    CheckForUpdates(form, "检查更新失败");
                    Ui.WaitFor(() => Ui.Dialog("检查更新") != null, "检查更新 message");
                    Ui.CloseDialog(Ui.Dialog("检查更新"));
                });
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void SelfUpdate_DownloadsTheNewProgram_AndHandsItToUpdateBat()
        {
            string downloaded = Path.Combine(Path.GetTempPath(), "SoftwareManager_Update_9.9.0.exe");
            string bat = Path.Combine(Path.GetTempPath(), "SoftwareManager_Update", "update.bat");
            // Earlier output is deleted first, so the assertions below can only pass on files
            // written during this run.
            File.Delete(downloaded);
            File.Delete(bat);
            var form = Ui.Open();
            try
            {
                CheckForUpdates(form, "发现新版本 v9.9.0");
                Ui.Click(Ui.Get<Button>(form, "_statusUpgradeBtn"));
                var progress = Ui.Get<ProgressBar>(form, "_statusProgressBar");
                // Requiring a value above zero shows that the download has reported progress, not
                // just that the bar became visible.
                Ui.WaitFor(() => Status(form).StartsWith("正在下载更新... ") && progress.Visible && progress.Value > 0, "download progress");

                // cmd.exe is the host's door here: update.bat is written and cannot be started.
                Ui.WaitFor(() => Ui.Dialog("下载完成") != null, "the hand-over to update.bat");
                Ui.CloseDialog(Ui.Dialog("下载完成"));
                // The downloaded program must match the mirror's file byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(Stub.Mirror, "files", "SoftwareManager_9.9.0.exe")), File.ReadAllBytes(downloaded));
                // update.bat must copy from the exact downloaded path, in quotes.
                Assert.Contains($"copy /Y \"{downloaded}\"", File.ReadAllText(bat));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void About_FromTheMenu()
        {
            var form = Ui.Open();
            try
            {
                ChooseFromMenu(form, "关于");
                // The about box is found by its caption and closed, so it does not stay open into
                // the next test.
                Ui.WaitFor(() => Ui.Dialog("关于") != null, "关于");
                Ui.CloseDialog(Ui.Dialog("关于"));
            }
            finally
            {
                Ui.Close(form);
            }
        }
    }
}
