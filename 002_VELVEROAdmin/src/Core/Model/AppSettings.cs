using HandyControl.Data;

namespace VELVERO.Admin.Core.Model;

/// <summary>
/// 用户的系统设置（保存为 AppSettings\{账号}\appsettings.json，与 AppSettingsViewModel 互相映射）
/// </summary>
public class AppSettings
{
    /// <summary>皮肤</summary>
    public SkinType? SkinType { get; set; }

    /// <summary>是否与系统主题同步</summary>
    public bool SyncWithSystem { get; set; }

    /// <summary>是否显示标签页</summary>
    public bool IsTabControlVisible { get; set; } = true;
}
