/*
 * Runs each download engine, HttpClientDownloader and Aria2Downloader, against catalogue entries
 * from the mirror, collecting ProgressChanged events in a ConcurrentQueue because they can arrive
 * from other threads. Most cases run once per engine through Engine, and assertions check the
 * statuses and messages in the order raised. The last tests cover DownloadUtils' save-path,
 * completeness and speed helpers and ThunderDownloader's link. The constructor resets installs
 * before each test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SoftwareManager.Models;
using SoftwareManager.Services;
using SoftwareManager.Utils;
using Xunit;

namespace SoftwareManager.Tests
{
    /// <summary>The download engines' rules: MD5, backup URL, empty URL, cancel; and their helpers.</summary>
    public class DownloaderTests
    {
        public DownloaderTests()
        {
            Stub.ResetInstalls();
        }

        /// <summary>
        /// Reloads the whole catalogue on every call; Single throws if the name is missing or
        /// repeated.
        /// </summary>
        private static SoftwareInfo Catalogue(string name) =>
            new ConfigService().LoadConfigAsync().Result.Software.Single(s => s.Name == name);

        /// <summary>
        /// Any value other than aria2 gives the HTTP engine.
        /// </summary>
        private static IDownloader Engine(string engine) =>
            engine == "aria2" ? new Aria2Downloader() : (IDownloader)new HttpClientDownloader();

        /// <summary>Downloads without installing; returns the events that the engine raised.</summary>
        private static DownloadProgressEventArgs[] Download(IDownloader downloader, SoftwareInfo software)
        {
            var events = new ConcurrentQueue<DownloadProgressEventArgs>();
            downloader.ProgressChanged += (s, e) => events.Enqueue(e);
            // A cancelled download surfaces as an AggregateException wrapping
            // OperationCanceledException; it is swallowed so the events can be checked, while any
            // other failure still fails the test.
            try { downloader.DownloadAsync(software, false).Wait(); }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException) { }
            return events.ToArray();
        }

        [Theory]
        [InlineData("http")]
        [InlineData("aria2")]
        public void Md5Mismatch_FailsTheDownload(string engine)
        {
            var software = Catalogue("BadHash");
            var events = Download(Engine(engine), software);
            Assert.DoesNotContain(events, e => e.Status == SoftwareStatus.Downloaded);
            // The last event, not just any, must be Failed.
            Assert.Equal(SoftwareStatus.Failed, events.Last().Status);
        }

        [Theory]
        [InlineData("http")]
        [InlineData("aria2")]
        public void FailingMainUrl_FallsBackToTheBackupUrl(string engine)
        {
            var software = Catalogue("MirrorTool");
            var downloader = Engine(engine);
            var events = Download(downloader, software);
            Assert.Contains(events, e => e.Status == SoftwareStatus.Downloaded);
            // The file lands at the path GetLocalSavePath computes from the engine's
            // DownloadDirectory.
            Assert.True(File.Exists(DownloadUtils.GetLocalSavePath(downloader.DownloadDirectory, software)));
        }

        [Theory]
        [InlineData("http")]
        [InlineData("aria2")]
        public void EmptyUrl_SaysSo(string engine)
        {
            var events = Download(Engine(engine), Catalogue("NoLink"));
            // Exactly one event is raised, carrying 下载地址为空.
            Assert.Equal("下载地址为空", events.Single().Message);
        }

        [Theory]
        [InlineData("http")]
        [InlineData("aria2")]
        public void CancelDuringDownload_EndsCancelled(string engine)
        {
            var software = Catalogue("MediaBox");
            var downloader = Engine(engine);
            var events = new ConcurrentQueue<DownloadProgressEventArgs>();
            downloader.ProgressChanged += (s, e) => events.Enqueue(e);
            Task download = Task.Run(() => downloader.DownloadAsync(software, false));
            // Cancel only after real progress, so it hits a running transfer; the spin gives up
            // after 20 seconds.
            SpinWait.SpinUntil(() => events.Any(e => e.Status == SoftwareStatus.Downloading && e.Progress > 0), 20000);
            downloader.CancelDownload(software.Name);
            // Wait with a timeout returns false rather than throwing when time runs out, hence the
            // separate IsCompleted check.
            try { download.Wait(20000); }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException) { }
            Assert.True(download.IsCompleted);
            Assert.Contains(events, e => e.IsCancelled);
            Assert.DoesNotContain(events, e => e.Status == SoftwareStatus.Downloaded);
        }

        [Fact]
        public void CancelBeforeDownload_CancelsAtOnce_UntilCleared()
        {
            var software = Catalogue("FastZip");
            var downloader = new HttpClientDownloader();
            // Cancelling a name before its download starts leaves a pending cancel, so the next
            // download ends with a single cancelled event.
            downloader.CancelDownload(software.Name);
            Assert.True(Download(downloader, software).Single().IsCancelled);

            downloader.CancelDownload(software.Name);
            // ClearPreCancel drops the pending cancel, so the following download runs through to
            // Downloaded.
            downloader.ClearPreCancel(software.Name);
            Assert.Contains(Download(downloader, software), e => e.Status == SoftwareStatus.Downloaded);
        }

        [Fact]
        public void CompleteLocalFile_IsInstalledWithoutDownloadingAgain()
        {
            var software = Catalogue("NotePlus");
            var downloader = new HttpClientDownloader();
            string path = DownloadUtils.GetLocalSavePath(downloader.DownloadDirectory, software);
            // The file fails the completeness check before the first download.
            Assert.False(DownloadUtils.IsLocalFileComplete(path, software.DownloadUrl));
            Download(downloader, software);
            Assert.True(DownloadUtils.IsLocalFileComplete(path, software.DownloadUrl));
            // The second download finds the complete file and raises one event instead of
            // downloading.
            Assert.Equal("文件已存在，直接安装", Download(downloader, software).Single().Message);

            // Appending bytes makes the same file fail the check again.
            File.AppendAllText(path, "more");
            Assert.False(DownloadUtils.IsLocalFileComplete(path, software.DownloadUrl));
        }

        [Theory]
        [InlineData("a.exe", "http://h/x/b.exe", "a.exe")]
        [InlineData(null, "http://h/x/b.exe?v=1", "b.exe")]
        [InlineData(null, "not a url", "名字.exe")]
        public void LocalSavePath_FileNameThenUrlThenName(string fileName, string url, string expected)
        {
            var software = new SoftwareInfo { Name = "名字", FileName = fileName, DownloadUrl = url };
            // FileName wins; else the URL's last segment without its query; else, for text that is
            // not a URL, Name plus .exe.
            Assert.Equal(Path.Combine("d", expected), DownloadUtils.GetLocalSavePath("d", software));
        }

        [Theory]
        [InlineData(1.5 * 1024 * 1024, "1.5 MB/s")]
        [InlineData(320 * 1024, "320 KB/s")]
        [InlineData(12, "12 B/s")]
        public void FormatSpeed(double bytesPerSecond, string expected)
        {
            // Units step by 1024: 1572864 B/s is 1.5 MB/s, 327680 is 320 KB/s, and 12 stays in
            // B/s.
            Assert.Equal(expected, DownloadUtils.FormatSpeed(bytesPerSecond));
        }

        [Fact]
        public void ThunderLink_IsBase64OfTheWrappedUrl()
        {
            string link = ThunderDownloader.ToThunderLink("http://h/a.exe");
            Assert.StartsWith("thunder://", link);
            Assert.Equal("AAhttp://h/a.exeZZ", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(link.Substring(10))));
        }
    }
}
