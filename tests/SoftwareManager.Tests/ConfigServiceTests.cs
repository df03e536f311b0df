/*
 * Loads the catalogue through ConfigService from the mirrors that Stub serves, checking which
 * mirror wins, how relative file and icon paths become absolute, the offline fallback and category
 * cleanup, plus the version comparison on SoftwareInfo. The constructor resets installs before
 * every test, since xUnit builds a new instance for each one.
 */
using System.Linq;
using SoftwareManager.Models;
using SoftwareManager.Services;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>Loading the catalogue from the mirrors, and its version rules.</summary>
    public class ConfigServiceTests
    {
        public ConfigServiceTests()
        {
            Stub.ResetInstalls();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // 重新连接: the slower retry, one mirror after the other
        public void Load_FirstValidMirrorWins_AndMakesUrlsAbsolute(bool manualRetry)
        {
            var service = new ConfigService();
            // .Result blocks until loading ends; with manualRetry true the retry path runs, and
            // both cases must land on the same mirror.
            AppConfig config = service.LoadConfigAsync(null, manualRetry).Result;

            Assert.False(config.IsOfflineMode);
            // The chosen server ends with a slash, and the catalogue's relative paths are joined
            // onto it.
            Assert.Equal("http://soft.mirror-b.example/rjgj/", service.CurrentServer);
            var fastZip = config.Software.Single(s => s.Name == "FastZip");
            Assert.Equal("http://soft.mirror-b.example/rjgj/files/FastZip_2.1.0.exe", fastZip.DownloadUrl);
            Assert.Equal("http://soft.mirror-b.example/rjgj/ico/blank.png", fastZip.IconUrl);
            Assert.Equal("http://soft.mirror-b.example/rjgj/ico/png/", config.IconBaseUrl);
            // 全部 is put first among the categories.
            Assert.Equal("全部", config.Categories[0].Name);
        }

        [Fact]
        public void Load_NoValidJsonOnAnyMirror_GivesTheDefaultOfflineConfig()
        {
            Stub.WithServedFile("config.json", "<html>maintenance</html>", () =>
            {
                AppConfig config = new ConfigService().LoadConfigAsync().Result;
                Assert.True(config.IsOfflineMode);
                Assert.Equal("示例软件管家", config.Title);
                // A body that is not valid JSON on every mirror falls back to the built-in config
                // with ten categories.
                Assert.Equal(10, config.Categories.Count);
            });
        }

        [Fact]
        public void Load_AddsAllCategory_AndDropsRepeatedCategories()
        {
            string json = "{\"title\": \"T\", \"categories\": [{\"name\": \"甲\"}, {\"name\": \"乙\"}, {\"name\": \"甲\"}], \"software\": []}";
            Stub.WithServedFile("config.json", json, () =>
            {
                AppConfig config = new ConfigService().LoadConfigAsync().Result;
                // The repeated 甲 is dropped, its first position kept, and 全部 goes in front.
                Assert.Equal(new[] { "全部", "甲", "乙" }, config.Categories.Select(c => c.Name));
            });
        }

        [Theory]
        [InlineData("2.0", "2.0.0", false)]
        [InlineData("v1.10", "1.9", false)]
        [InlineData("1.9.9", "1.10", true)]
        [InlineData(null, "1.0", false)]
        public void IsUpgrade_WhenTheInstalledVersionIsOlder(string installed, string offered, bool expected)
        {
            // Versions compare part by part as numbers after a leading v: 2.0 equals 2.0.0, 1.10
            // is newer than 1.9, 1.9.9 is older than 1.10, and no installed version is never an
            // upgrade.
            Assert.Equal(expected, new SoftwareInfo { InstalledVersion = installed, Version = offered }.IsUpgrade);
        }
    }
}
