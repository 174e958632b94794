/*
 * Display helper that returns an enum value's [Description] text or else its name; e.g.
 * StatusEnum.Enable gives "启用", and an undefined (StatusEnum)5 gives "5".
 */
using System.ComponentModel;
using System.Reflection;

namespace VELVERO.Admin.Core.Extension;

/// <summary>
/// 枚举扩展
/// </summary>
public static class EnumExtension
{
    /// <summary>
    /// 读取枚举值的 [Description]，没有时返回名称
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        var name = value.ToString();
        var field = value.GetType().GetField(name);
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }
}
