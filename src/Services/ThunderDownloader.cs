using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using SoftwareManager.Models;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 迅雷下载：把下载地址转成 thunder:// 链接交给本机的迅雷客户端；安装沿用内置下载的 RunInstaller
    /// </summary>
    public class ThunderDownloader : IDownloader
    {
        /// <summary>
        /// Never downloads anything. It supplies the download directory and the installer runner,
        /// and relays the installer's progress events.
        /// </summary>
        private readonly HttpClientDownloader _installer = new HttpClientDownloader();

        public string Name => "迅雷下载";

        public string DownloadDirectory
        {
            get => _installer.DownloadDirectory;
            set => _installer.DownloadDirectory = value;
        }

        public event EventHandler<DownloadProgressEventArgs> ProgressChanged;

        public ThunderDownloader()
        {
            // Events from the inner downloader are raised again with this engine as the sender.
            _installer.ProgressChanged += (s, e) => OnProgress(e);
        }

        /// <summary>thunder:// + Base64("AA" + url + "ZZ")</summary>
        public static string ToThunderLink(string url)
        {
            return "thunder://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("AA" + url + "ZZ"));
        }

        public Task DownloadAsync(SoftwareInfo software)
        {
            return DownloadAsync(software, true);
        }

        public Task DownloadAsync(SoftwareInfo software, bool autoRunInstaller)
        {
            // An empty URL ends at once with one Failed event; software.Status is left unchanged.
            if (string.IsNullOrEmpty(software.DownloadUrl))
            {
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "下载地址为空"
                });
                return Task.CompletedTask;
            }

            AppLogger.LogDownload(software.Name, Name, software.DownloadUrl, software.FileName);
            try
            {
                // 迅雷接管下载后由它自己保存文件，这里无法再自动安装
                Process.Start(new ProcessStartInfo { FileName = ToThunderLink(software.DownloadUrl), UseShellExecute = true });
                // NotInstalled rather than Downloaded: no file exists here yet, and
                // autoRunInstaller has no effect on this path.
                software.Status = SoftwareStatus.NotInstalled;
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.NotInstalled,
                    Message = "已交给迅雷下载"
                });
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[迅雷下载] {software.Name} 调用迅雷失败: {ex.Message}");
                software.Status = SoftwareStatus.Failed;
                OnProgress(new DownloadProgressEventArgs
                {
                    SoftwareName = software.Name,
                    Status = SoftwareStatus.Failed,
                    Message = "无法调用迅雷下载"
                });
            }
            // The task is already complete, so callers awaiting it do not wait for the transfer.
            return Task.CompletedTask;
        }

        /// <summary>下载已交给迅雷，这里只把卡片恢复为已取消</summary>
        public void CancelDownload(string softwareName)
        {
            // Reported as Failed with IsCancelled set, so the card shows its retry text. The
            // transfer already handed to the client is not affected.
            OnProgress(new DownloadProgressEventArgs
            {
                SoftwareName = softwareName,
                Status = SoftwareStatus.Failed,
                Message = "已取消下载，可重新点击「重新安装」按钮进行安装",
                IsCancelled = true
            });
        }

        public void OpenDownloadDir()
        {
            _installer.OpenDownloadDir();
        }

        public void RunInstaller(SoftwareInfo software, string filePath)
        {
            _installer.RunInstaller(software, filePath);
        }

        private void OnProgress(DownloadProgressEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The inner downloader is owned by this instance and is disposed with it.
        /// </summary>
        public void Dispose()
        {
            _installer.Dispose();
        }
    }
}
