using VELVERO.Admin.Module;

namespace VELVERO.Admin.ViewModels.Control;

/// <summary>
/// 主窗口左侧导航项
/// </summary>
public class NavItem : TabSource
{
    /// <summary>
    /// 是否放在底部（操作按钮区）
    /// </summary>
    public bool AlignBottom { get; set; }

    /// <summary>
    /// 点击后是否保持选中（操作按钮为 false：只执行命令）
    /// </summary>
    public bool IsActive { get; set; } = true;
}
