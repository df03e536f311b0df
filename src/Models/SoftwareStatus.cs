namespace SoftwareManager.Models
{
    /// <summary>
    /// 软件在列表中的状态
    /// </summary>
    public enum SoftwareStatus
    {
        NotInstalled,
        Preparing,
        Downloading,
        Downloaded,
        Installing,
        Installed,
        Failed
    }
}
