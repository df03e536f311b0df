using System;
using System.Threading;
using System.Threading.Tasks;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    /// <summary>
    /// 下载引擎预热：程序启动时在后台释放内嵌的 aria2c，下载时不必再等
    /// </summary>
    public static class EnginePreloader
    {
        /// <summary>释放好的 aria2c 路径；失败时为 null</summary>
        public static string Aria2Path { get; private set; }

        /// <summary>预热结束（无论成败）后置位</summary>
        public static readonly ManualResetEventSlim Ready = new ManualResetEventSlim(false);

        public static void Start()
        {
            Task.Run(() =>
            {
                try
                {
                    Aria2Path = EmbeddedResourceHelper.Extract("SoftwareManager.aria2cx86.exe", "aria2cx86.exe");
                    Logger.Info("[引擎预热] aria2c 已就绪: " + Aria2Path);
                }
                catch (Exception ex)
                {
                    Logger.Error("[引擎预热] 释放 aria2c 失败", ex);
                }
                finally
                {
                    Ready.Set();
                }
            });
        }
    }
}
