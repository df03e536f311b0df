/*
 * Drives the main form through browsing by category, paging, card ordering and search, and invokes
 * two MainForm helpers by name to check their results directly. Each test opens its own form and
 * closes it in finally, so a failed assertion still closes the window. Cards are told apart from
 * other controls by a SoftwareInfo in their Tag. Empty states are read from labels placed directly
 * in the list panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SoftwareManager.Models;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>Category lists, paging, ordering and search.</summary>
    public class BrowseTests
    {
        /// <summary>
        /// Only panels whose Tag is a SoftwareInfo count as cards; the null filter drops any other
        /// panel, so the result is the software names in display order.
        /// </summary>
        private static string[] CardNames(MainForm form) => Ui.Run(() =>
            Ui.Get<FlowLayoutPanel>(form, "_softwareFlowPanel").Controls.OfType<Panel>()
                .Select(p => (p.Tag as SoftwareInfo)?.Name).Where(n => n != null).ToArray());

        /// <summary>
        /// Labels sitting directly in the flow panel, where empty-state text such as 暂无软件 appears
        /// instead of cards.
        /// </summary>
        private static string[] EmptyLabels(MainForm form) => Ui.Run(() =>
            Ui.Get<FlowLayoutPanel>(form, "_softwareFlowPanel").Controls.OfType<Label>().Select(l => l.Text).ToArray());

        /// <summary>
        /// Includes the &lt; and &gt; arrows as well as the numbered buttons, in their panel order.
        /// </summary>
        private static Button[] PageButtons(MainForm form) => Ui.Run(() =>
            Ui.Get<FlowLayoutPanel>(form, "_paginationBtnPanel").Controls.OfType<Button>().ToArray());

        [Fact]
        public void Browse_ListsCardsByOrder_TwentyAPage_AndSaysWhenEmpty()
        {
            var form = Ui.Open();
            try
            {
                Ui.SelectCategory(form, "常用软件");
                var card = Ui.Card(form, "FastZip");
                var texts = Ui.Run(() => card.Controls.OfType<Label>().Select(l => l.Text).ToArray());
                // Only the first four labels are compared; the fourth joins size, date and
                // download count with two spaces and a bar.
                Assert.Equal(new[] { "FastZip", "v2.1.0", "快速压缩解压工具，支持多种格式", "1.2 MB  |  2026-11-20  |  下载 52310 次" }, texts.Take(4));
                var icon = Ui.Run(() => card.Controls.OfType<PictureBox>().Single());
                // The icon arrives after the card is built, so the test polls for Image instead of
                // asserting it at once.
                Ui.WaitFor(() => icon.Image != null, "the card's icon");
                // For installed software the fourth label also carries 已安装 with the detected
                // version.
                Assert.Contains("已安装 v1.0.0", Ui.Run(() => Ui.Card(form, "UpTool").Controls.OfType<Label>().ElementAt(3).Text));

                Ui.SelectCategory(form, "系统工具");
                var firstPage = CardNames(form);
                // 22 items at twenty per page: page one holds 20 and page two the remaining 2.
                Assert.Equal(20, firstPage.Length);
                Assert.Equal("SysTool22", firstPage[0]);   // order 1
                Assert.Equal("系统工具 已加载 22 个软件", Ui.Text(Ui.Get<Label>(form, "_statusLabel")));
                // Two pages give two numbered buttons between the arrows.
                Assert.Equal(new[] { "<", "1", "2", ">" }, PageButtons(form).Select(b => b.Text));

                Ui.Click(PageButtons(form).Single(b => b.Text == "2"));
                Assert.Equal(new[] { "SysTool02", "SysTool01" }, CardNames(form));
                Ui.Click(PageButtons(form).Single(b => b.Text == ">"));   // past the last page: nothing changes
                // _currentPage counts from 1, and > on the last page leaves it at 2.
                Assert.Equal(2, Ui.Get<int>(form, "_currentPage"));

                Ui.SelectCategory(form, "AI应用类");
                Assert.Empty(CardNames(form));
                Assert.Contains("暂无软件", EmptyLabels(form));
                // With no items the pagination panel field is null, not merely hidden.
                Assert.Null(Ui.Get<FlowLayoutPanel>(form, "_paginationBtnPanel"));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void Search_MatchesNameOrDescriptionInAnyCase_AndRecommendedByName()
        {
            var form = Ui.Open();
            try
            {
                var search = Ui.Get<TextBox>(form, "_searchBox");
                Ui.SelectCategory(form, "常用软件");
                // Setting Text alone is enough to refilter the list, and the match ignores case.
                Ui.Run(() => search.Text = "FASTZIP");
                Assert.Equal(new[] { "FastZip" }, CardNames(form));
                Ui.Run(() => search.Text = "便签");
                // 便签 is not in PortaNote's name, so the match must come from another field.
                Assert.Equal(new[] { "PortaNote" }, CardNames(form));
                Ui.Run(() => search.Text = "no such thing");
                Assert.Contains("暂无软件", EmptyLabels(form));

                Ui.SelectCategory(form, "装机必备");
                Ui.Run(() => search.Text = "NOTE");
                // On 装机必备 the search filters the recommended grid instead of the list.
                var grid = Ui.Get<Panel>(form, "_recommendedGridPanel");
                Assert.Equal(1, Ui.Run(() => grid.Controls.Count));
                Assert.Contains("NotePlus", Ui.Run(() => grid.Controls[0].Controls.OfType<Label>().First().Text));
                Ui.Run(() => search.Text = "播放器");             // only in MediaBox's description
                // The description-only match 播放器 finds nothing here, so this page matches by name
                // only and shows 暂无装机必备软件.
                Assert.Contains("暂无装机必备软件", EmptyLabels(form));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void Order_ItemsWithOrderFirst_ThenTheRestInSourceOrder()
        {
            var form = Ui.Open();
            try
            {
                Ui.Run(() =>
                {
                    // The catalogue is replaced before choosing category X, which only these four
                    // items use.
                    Ui.Set(form, "_allSoftware", new List<SoftwareInfo>
                    {
                        new SoftwareInfo { Name = "C", Category = "X" },
                        new SoftwareInfo { Name = "B", Category = "X", Order = 2 },
                        new SoftwareInfo { Name = "D", Category = "X" },
                        new SoftwareInfo { Name = "A", Category = "X", Order = 1 }
                    });
                });
                Ui.SelectCategory(form, "X");
                // A and B carry Order 1 and 2 and lead; C and D have none and keep their list
                // order behind them.
                Assert.Equal(new[] { "A", "B", "C", "D" }, CardNames(form));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Theory]
        [InlineData(6, 100, new[] { 1, 0, 4, 5, 6, 7, 8, 0, 100 })]
        [InlineData(3, 5, new[] { 1, 2, 3, 4, 5 })]
        [InlineData(2, 10, new[] { 1, 2, 3, 4, 0, 10 })]
        [InlineData(9, 10, new[] { 1, 0, 7, 8, 9, 10 })]
        public void PageNumbers_ShowEllipsesAroundTheCurrentWindow(int current, int total, int[] expected)
        {
            var form = Ui.Open();
            try
            {
                // Page 1 and the last page are always expected, plus current±2 kept within them,
                // with 0 wherever pages are skipped: for 6 of 100, the window 4..8 gives
                // 1,0,4..8,0,100; for 2 of 10, the window reaches 4 and touches 1, so only one gap
                // precedes 10.
                Assert.Equal(expected, (List<int>)Ui.Call(form, "GetPageNumbers", current, total));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Theory]
        [InlineData("", "未知错误")]
        [InlineData("Access is denied.", "需要管理员权限")]
        [InlineData("用户已取消，连接已断开", "已取消下载")]
        [InlineData("Request timeout", "操作超时")]
        [InlineData("Unable to connect to the remote server", "网络连接失败")]
        [InlineData("第一句很长很长很长很长很长很长很长很长很长很长很长很长很长很长很长很长。第二句", "第一句很长很长很长很长很长很长很长很长很长很长很长很长很长很…")]
        public void ShortErrorMessage_KeepsTheCoreReason(string raw, string expected)
        {
            // Called on the type without a form. Empty input gives 未知错误, known phrases map to
            // short reasons, and otherwise the first sentence is kept and a long one cut off with
            // ….
            Assert.Equal(expected, Ui.Call(typeof(MainForm), "GetShortErrorMessage", raw));
        }
    }
}
