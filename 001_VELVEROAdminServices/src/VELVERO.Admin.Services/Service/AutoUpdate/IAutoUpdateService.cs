namespace VELVERO.Admin.Services.Service.AutoUpdate;

public interface IAutoUpdateService
{
    /// <summary>
    /// 检查是否有新版本
    /// </summary>
    /// <returns>true 如果有新版本</returns>
    Task<bool> CheckForUpdatesAsync();

    /// <summary>
    /// 开始更新（下载或打开浏览器）
    /// </summary>
    /// <param name="downloadUrl">下载地址</param>
    void StartUpdate(string downloadUrl);

    /// <summary>
    /// 获取当前最新版本信息
    /// </summary>
    Task<VersionInfo?> GetVersionInfo();

    /// <summary>
    /// 获取当前应用程序版本
    /// </summary>
    string GetCurrentVersion();
}
