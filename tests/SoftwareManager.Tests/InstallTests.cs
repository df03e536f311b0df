/*
 * Clicks the action button on list cards and waits for its text to reach an end state, checking
 * the result both on the form's SoftwareInfo and in Stub's record of installed versions.
 * Stub.SetEngine picks the download engine for forms opened after it, and every test that changes
 * it sets http back in finally so later tests get the default. Tests that set up installs or
 * portable records before opening a form pass reset: false.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SoftwareManager.Models;
using SoftwareManager.Services;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>The list card's button with each engine, cancel, portable, reinstall, upgrade.</summary>
    public class InstallTests
    {
        /// <summary>
        /// Opens a form and switches category; the caller must close the form.
        /// </summary>
        private static MainForm OpenCategory(string category)
        {
            var form = Ui.Open();
            Ui.SelectCategory(form, category);
            return form;
        }

        /// <summary>
        /// The button is fetched once and then polled, so the card must keep the same button object
        /// while its text changes.
        /// </summary>
        private static void ClickAndWait(MainForm form, string name, string expectedButton)
        {
            var button = Ui.ActionButton(Ui.Card(form, name));
            Ui.Click(button);
            Ui.WaitFor(() => button.Text == expectedButton, name + " " + expectedButton);
        }

        /// <summary>
        /// A card's last label carries its status text.
        /// </summary>
        private static string StatusText(MainForm form, string name) =>
            Ui.Run(() => Ui.Card(form, name).Controls.OfType<Label>().Last().Text);

        [Theory]
        [InlineData("http", typeof(HttpClientDownloader))]
        [InlineData("aria2", typeof(Aria2Downloader))]
        public void Install_FromListCard_EndsInstalledWithDetectedVersion(string engine, Type downloader)
        {
            Stub.SetEngine(engine);
            var form = OpenCategory("常用软件");
            try
            {
                // _downloadManager holds the engine SetEngine chose.
                Assert.IsType(downloader, Ui.Get<IDownloader>(form, "_downloadManager"));
                // 安装 is the label on a card not yet installed.
                Assert.Equal("安装", Ui.Text(Ui.ActionButton(Ui.Card(form, "FastZip"))));
                ClickAndWait(form, "FastZip", "已安装 ▼");
                Assert.Equal("2.1.0", Ui.Software(form, "FastZip").InstalledVersion);
                // The form and Stub both report 2.1.0.
                Assert.Equal("2.1.0", Stub.InstalledVersion("FastZip"));
            }
            finally
            {
                Ui.Close(form);
                Stub.SetEngine("http");
            }
        }

        [Fact]
        public void Install_WithThunder_HandsTheLinkToThunder()
        {
            Stub.SetEngine("thunder");
            var form = OpenCategory("常用软件");
            try
            {
                // The shell here cannot open a thunder:// link: the hand-over fails and says so.
                ClickAndWait(form, "NotePlus", "重试下载");
                // The failed hand-over leaves 重试下载 on the button and its reason in the status
                // label.
                Assert.Equal("无法调用迅雷下载", StatusText(form, "NotePlus"));
                // Nothing was installed.
                Assert.Null(Stub.InstalledVersion("NotePlus"));
            }
            finally
            {
                Ui.Close(form);
                Stub.SetEngine("http");
            }
        }

        [Fact]
        public void Cancel_DuringDownload_OffersReinstall()
        {
            var form = OpenCategory("影音播放");
            try
            {
                var button = Ui.ActionButton(Ui.Card(form, "MediaBox"));
                Ui.Click(button);
                // Both must hold before the next click, so that click lands while the button means
                // cancel.
                Ui.WaitFor(() => Ui.Software(form, "MediaBox").Status == SoftwareStatus.Downloading && button.Text == "取消", "downloading");
                // The second click on the same button cancels the download.
                Ui.Click(button);
                Ui.WaitFor(() => button.Text == "重新安装", "重新安装");
                // The card goes back to NotInstalled, offering 重新安装.
                Assert.Equal(SoftwareStatus.NotInstalled, Ui.Software(form, "MediaBox").Status);
                Assert.Null(Stub.InstalledVersion("MediaBox"));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void Portable_DownloadsStartsAndRecords_ThenRunsAgainAfterRestart()
        {
            var form = OpenCategory("常用软件");
            try
            {
                // A portable item ends on 运行 rather than 已安装 ▼.
                ClickAndWait(form, "PortaNote", "运行");
                Assert.True(PortableStateService.IsRecorded("PortaNote"));
                // The start of the program shows up in Stub's record as version 1.0.
                Ui.WaitFor(() => Stub.InstalledVersion("PortaNote") == "1.0", "the portable program started");
            }
            finally
            {
                Ui.Close(form);
            }

            // After a restart the card still says 运行, and 运行 starts the program again.
            Stub.Uninstall("PortaNote");
            // The entry was removed before reopening, so a later 1.0 can only come from the second
            // start; reset: false keeps the portable record.
            form = Ui.Open(reset: false);
            try
            {
                Ui.SelectCategory(form, "常用软件");
                var button = Ui.ActionButton(Ui.Card(form, "PortaNote"));
                // The portable record alone brings back 运行 after the restart.
                Assert.Equal("运行", Ui.Text(button));
                Ui.Click(button);
                Ui.WaitFor(() => Stub.InstalledVersion("PortaNote") == "1.0", "the portable program started again");
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void Reinstall_PopupReinstalls_AndAClickElsewhereClosesIt()
        {
            var form = OpenCategory("常用软件");
            try
            {
                ClickAndWait(form, "FastZip", "已安装 ▼");
                var button = Ui.ActionButton(Ui.Card(form, "FastZip"));

                Ui.Click(button);
                // _reinstallPopup is set while the popup is open and becomes null once it closes.
                var popup = Ui.Get<Form>(form, "_reinstallPopup");
                Assert.True(Ui.Run(() => popup.Visible));
                var title = Ui.Get<Label>(form, "_titleLabel");
                // A screen click outside the popup, over the title label, closes it.
                Ui.ClickScreen(Ui.Run(() => title.PointToScreen(new System.Drawing.Point(5, 5))));
                Ui.WaitFor(() => Ui.Get<Form>(form, "_reinstallPopup") == null, "popup closed");

                Ui.Click(button);
                popup = Ui.Get<Form>(form, "_reinstallPopup");
                // Removing the install lets the wait below see the reinstall put 2.1.0 back.
                Stub.Uninstall("FastZip");
                // The popup's single label is the reinstall action; its OnClick is invoked
                // directly.
                Ui.Call(Ui.Run(() => popup.Controls.OfType<Label>().Single()), "OnClick", EventArgs.Empty);
                Ui.WaitFor(() => button.Text == "已安装 ▼" && Stub.InstalledVersion("FastZip") == "2.1.0", "reinstalled");
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Theory]
        [InlineData("常用软件", "UpTool", "1.0.0", "2.0.0")]
        [InlineData("系统工具", "SysTool10", "1.1", "1.10")]   // 1.10 is another version than 1.1
        public void Upgrade_InstalledOlderVersion_InstallsTheNewOne(string category, string name, string installed, string offered)
        {
            // The old version is installed before the form opens, so detection finds it at start.
            Stub.ResetInstalls();
            Stub.Install(name + "_" + installed);
            var form = Ui.Open(reset: false);
            try
            {
                Ui.SelectCategory(form, category);
                Assert.Equal(installed, Ui.Software(form, name).InstalledVersion);
                // An older installed version turns the button into 升级.
                Assert.Equal("升级", Ui.Text(Ui.ActionButton(Ui.Card(form, name))));
                ClickAndWait(form, name, "已安装 ▼");
                // After the upgrade the detected version is the offered one, here 1.10 replacing
                // 1.1 in the second case.
                Assert.Equal(offered, Ui.Software(form, name).InstalledVersion);
            }
            finally
            {
                Ui.Close(form);
            }
        }
    }
}
