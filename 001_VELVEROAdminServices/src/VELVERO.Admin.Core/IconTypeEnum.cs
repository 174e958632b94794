using System.ComponentModel;

namespace VELVERO.Admin.Core;

/// <summary>
/// 图标类型
/// </summary>
public enum IconTypeEnum
{
    /// <summary>按名称的图标（如 "FileTreeOutline"）</summary>
    [Description("名称")]
    None = 0,

    /// <summary>图标字体字符（如 "\ue7a3"）</summary>
    [Description("字体字符")]
    Unicode = 1,
}
