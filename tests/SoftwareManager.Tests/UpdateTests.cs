using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>Jobs 13 to 15: check for updates, self-update, about.</summary>
    public class UpdateTests
    {
        private static string Status(MainForm form) => Ui.Text(Ui.Get<Label>(form, "_statusLabel"));

        private static void CheckForUpdates(MainForm form, string expectedStatusStart)
        {
            // The start's installed-software scan ends by rewriting the status line, which may
            // land just after the check's answer: then the check is made again.
            for (int attempt = 1; ; attempt++)
            {
                Ui.Call(form, "CheckForUpdates");
                try
                {
                    Ui.WaitFor(() => Status(form).StartsWith(expectedStatusStart), expectedStatusStart, 10);
                    return;
                }
                catch (TimeoutException) when (attempt < 3)
                {
                }
            }
        }

        [Fact]
        public void CheckForUpdates_NewerVersion_OffersTheUpgradeButton()
        {
            var form = Ui.Open();
            try
            {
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
                Stub.WithServedFile("update.json", "{\"version\": \"1.0.0.0\", \"downloadUrl\": \"\"}",
                    () => CheckForUpdates(form, "当前已是最新版本(v1.0.0.0)"));
                Assert.False(Ui.Run(() => Ui.Get<Button>(form, "_statusUpgradeBtn").Visible));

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
            File.Delete(downloaded);
            File.Delete(bat);
            var form = Ui.Open();
            try
            {
                CheckForUpdates(form, "发现新版本 v9.9.0");
                Ui.Click(Ui.Get<Button>(form, "_statusUpgradeBtn"));
                Assert.True(Ui.Run(() => Ui.Get<ProgressBar>(form, "_statusProgressBar").Visible));

                // cmd.exe is the host's door here: update.bat is written and cannot be started.
                Ui.WaitFor(() => Ui.Dialog("下载完成") != null, "the hand-over to update.bat");
                Ui.CloseDialog(Ui.Dialog("下载完成"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Stub.Mirror, "files", "SoftwareManager_9.9.0.exe")), File.ReadAllBytes(downloaded));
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
                var menu = Ui.Get<Button>(form, "_menuBtn");
                Ui.Call(menu, "OnClick", EventArgs.Empty);
                // The menu opens under ☰: 检查更新, then 关于.
                Ui.ClickScreen(Ui.Run(() => menu.PointToScreen(new Point(30, menu.Height + 34))));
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
