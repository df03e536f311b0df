using System;
using System.Diagnostics;
using System.IO;
using SoftwareManager.Utils;

namespace SoftwareManager.Services
{
    public static class SilentInstallHelper
    {
        /// <summary>
        /// 以静默参数启动安装程序（未配置时用 /S），返回进程；没能启动返回 null
        /// </summary>
        public static Process StartInstallProcess(string filePath, string silentParams)
        {
            // A null or empty setting falls back to /S. A configured value replaces /S rather than
            // being added to it.
            string args = string.IsNullOrEmpty(silentParams) ? "/S" : silentParams;
            try
            {
                // The working directory is the installer's own folder, so files the installer
                // expects beside itself can be found.
                return Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(filePath)
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"[静默安装] 启动失败: {filePath} {args}", ex);
                return null;
            }
        }
    }
}
