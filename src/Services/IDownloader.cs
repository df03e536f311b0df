using System;
using System.Threading.Tasks;
using SoftwareManager.Models;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 下载组件（内置 HTTP、Aria2、迅雷）的共同接口
    /// </summary>
    public interface IDownloader : IDisposable
    {
        string Name { get; }

        string DownloadDirectory { get; set; }

        event EventHandler<DownloadProgressEventArgs> ProgressChanged;

        Task DownloadAsync(SoftwareInfo software);

        Task DownloadAsync(SoftwareInfo software, bool autoRunInstaller);

        void CancelDownload(string softwareName);

        void OpenDownloadDir();

        void RunInstaller(SoftwareInfo software, string filePath);
    }
}
