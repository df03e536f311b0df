/*
 * Works on the 装机必备 grid, where each card keeps its selection CheckBox in Tag and a NoFocusButton
 * as its install button, while the footer and status label follow the selection. Tests start
 * single installs, the one-click batch and cancels, then wait on button and label texts. The last
 * test serves a changed config.json with lower concurrency limits, so a second card has to queue
 * behind the first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SoftwareManager.Models;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>The 装机必备 grid, its silent installs, one-click install and cancel.</summary>
    public class RecommendedTests
    {
        /// <summary>
        /// Card looks the grid up again on every call, so later searches cannot leave it holding an
        /// old card.
        /// </summary>
        private static Panel Grid(MainForm form) => Ui.Get<Panel>(form, "_recommendedGridPanel");

        /// <summary>
        /// A card is found by its first label, the software name; Single throws if none or several
        /// match.
        /// </summary>
        private static Panel Card(MainForm form, string name) => Ui.Run(() =>
            Grid(form).Controls.OfType<Panel>().Single(c => c.Controls.OfType<Label>().First().Text == name));

        /// <summary>
        /// Here Tag holds the card's CheckBox, not a SoftwareInfo as on list cards.
        /// </summary>
        private static CheckBox Box(Panel card) => (CheckBox)card.Tag;

        /// <summary>
        /// The install button is the card's only NoFocusButton.
        /// </summary>
        private static Button InstallButton(Panel card) => Ui.Run(() => card.Controls.OfType<MainForm.NoFocusButton>().Single());

        private static Button InstallAll(MainForm form) => Ui.Get<Button>(form, "_installAllBtn");

        [Fact]
        public void OneClickInstall_InstallsEveryTickedCard()
        {
            var form = Ui.Open();
            try
            {
                var ticked = new[] { "FastZip", "NotePlus", "DocWriter" };
                // The cards ticked by default, in grid order.
                Assert.Equal(ticked, Ui.Run(() => Grid(form).Controls.OfType<Panel>().Where(c => Box(c).Checked)
                    .Select(c => c.Controls.OfType<Label>().First().Text).ToArray()));
                Assert.False(Ui.Run(() => Box(Card(form, "UpTool")).Checked));   // installed: never ticked
                Assert.Equal("装机必备 共 6 款软件, 已选 3 款", Ui.Text(Ui.Get<Label>(form, "_statusLabel")));

                Ui.Click(InstallAll(form));
                // While the batch runs the same button reads 一键取消(C).
                Assert.Equal("一键取消(C)", Ui.Text(InstallAll(form)));
                Ui.WaitFor(() => ticked.All(n => InstallButton(Card(form, n)).Text == "已安装 ▼"), "all installed");
                // It returns to 一键安装(K) only after the batch ends.
                Ui.WaitFor(() => InstallAll(form).Text == "一键安装(K)", "一键安装(K) again");
                Assert.All(ticked, n => Assert.NotNull(Stub.InstalledVersion(n)));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void SelectAll_CountsTheSelectionOnTheStatusLine()
        {
            var form = Ui.Open();
            try
            {
                // The footer is found by Name among the form's direct children.
                var footer = Ui.Run(() => form.Controls.OfType<Panel>().Single(p => p.Name == "_recommendedFooter"));
                var selectAll = Ui.Run(() => footer.Controls.OfType<CheckBox>().Single());
                // Ticking select-all ticks all six cards, and the status line updates without a
                // click.
                Ui.Run(() => selectAll.Checked = true);
                Assert.Equal("装机必备 共 6 款软件, 已选 6 款", Ui.Text(Ui.Get<Label>(form, "_statusLabel")));
                Ui.Run(() => Box(Card(form, "FastZip")).Checked = false);
                // Unticking one card lowers the count by one.
                Assert.Equal("装机必备 共 6 款软件, 已选 5 款", Ui.Text(Ui.Get<Label>(form, "_statusLabel")));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void SilentInstall_OfOneCard_DownloadsThenInstalls()
        {
            var form = Ui.Open();
            try
            {
                var card = Card(form, "SafeGuard");
                Ui.Click(InstallButton(card));
                Ui.WaitFor(() => InstallButton(card).Text == "已安装 ▼", "SafeGuard installed");
                // The second label shows version and state.
                Assert.Equal("v6.0  已安装", Ui.Run(() => card.Controls.OfType<Label>().ElementAt(1).Text));
                // The status label names the item and the outcome.
                Assert.Equal("安装详情: SafeGuard 安装成功", Ui.Text(Ui.Get<Label>(form, "_statusLabel")));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void CancelAll_StopsTheBatch_AndQueuedCardsCancelAlone()
        {
            // One download at a time on this page, so a second card waits in the queue.
            var config = JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(Stub.Mirror, "config.json")));
            // The recommended download limit drops to 1 so the second card must wait; the category
            // install limit is set to 2.
            config["maxConcurrentDownloadsRecommended"] = 1;
            config["maxConcurrentInstallsCategory"] = 2;
            Stub.WithServedFile("config.json", config.ToString(), () =>
            {
                var form = Ui.Open();
                try
                {
                    // Before anything runs, each CurrentCount equals its limit: 1 and 1 on this
                    // page, 3 and 2 for categories.
                    Assert.Equal(1, Ui.Get<SemaphoreSlim>(form, "_downloadSemaphoreRecommended").CurrentCount);
                    Assert.Equal(1, Ui.Get<SemaphoreSlim>(form, "_installSemaphoreRecommended").CurrentCount);
                    Assert.Equal(3, Ui.Get<SemaphoreSlim>(form, "_downloadSemaphoreCategory").CurrentCount);
                    Assert.Equal(2, Ui.Get<SemaphoreSlim>(form, "_installSemaphoreCategory").CurrentCount);

                    var media = Card(form, "MediaBox");
                    var doc = Card(form, "DocWriter");
                    Ui.Click(InstallButton(media));
                    // MediaBox must hold the only download slot before DocWriter is clicked.
                    Ui.WaitFor(() => Ui.Software(form, "MediaBox").Status == SoftwareStatus.Downloading, "MediaBox downloading");
                    Ui.Click(InstallButton(doc));
                    // DocWriter waits for the slot and says so.
                    Assert.Equal("排队下载中...", Ui.Run(() => doc.Controls.OfType<Label>().ElementAt(1).Text));
                    // A second click on a queued card cancels only that card.
                    Ui.Click(InstallButton(doc));
                    Ui.WaitFor(() => InstallButton(doc).Text == "重新安装", "queued card cancelled");
                    Assert.Equal("下载未完成，已取消", Ui.Run(() => doc.Controls.OfType<Label>().ElementAt(1).Text));

                    // Shown again by a search while it downloads, MediaBox keeps its state.
                    Ui.Run(() => Ui.Get<TextBox>(form, "_searchBox").Text = "MediaBox");
                    // Fetched again after the search instead of reusing the earlier card.
                    media = Card(form, "MediaBox");
                    Assert.Equal(SoftwareStatus.Downloading, Ui.Software(form, "MediaBox").Status);
                    Assert.StartsWith("v4.2  下载中 ", Ui.Run(() => media.Controls.OfType<Label>().ElementAt(1).Text));

                    // The one-click button reads 一键取消(C) while a single card's download runs,
                    // though the batch did not start it.
                    Assert.Equal("一键取消(C)", Ui.Text(InstallAll(form)));
                    Ui.Click(InstallAll(form));
                    Ui.WaitFor(() => InstallButton(media).Text == "重新安装", "MediaBox cancelled");
                    Assert.Equal("一键安装(K)", Ui.Text(InstallAll(form)));
                    // Neither MediaBox nor DocWriter was installed.
                    Assert.Null(Stub.InstalledVersion("MediaBox"));
                    Assert.Null(Stub.InstalledVersion("DocWriter"));
                }
                finally
                {
                    Ui.Close(form);
                }
            });
        }
    }
}
