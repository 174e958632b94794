/*
 * Enum codes shared by the admin services; each member carries a Chinese [Description] that
 * EnumExtension.GetDescription returns for display. StatusEnum and GenderEnum use Jeecg's numeric
 * codes. Other names are added as C# extension static properties rather than duplicate members, so
 * Enum.GetValues lists each value once; e.g. StatusEnum.正常 and StatusEnum.启用 both return Enable
 * (1).
 */
using System.ComponentModel;

namespace VELVERO.Admin.Core;

/// <summary>
/// 通用状态（与 Jeecg 一致：1=正常，2=冻结）
/// </summary>
public enum StatusEnum
{
    /// <summary>
    /// No member has the value 0, so an unset StatusEnum field holds 0 and GetDescription returns
    /// "0".
    /// </summary>
    [Description("启用")]
    Enable = 1,

    [Description("禁用")]
    Disable = 2,
}

/// <summary>
/// 性别（与 Jeecg 一致：1=男，2=女）
/// </summary>
public enum GenderEnum
{
    [Description("男")]
    男 = 1,

    [Description("女")]
    女 = 2,

    [Description("未知")]
    未知 = 3,
}

/// <summary>
/// 账号类型
/// </summary>
public enum AccountTypeEnum
{
    [Description("超级管理员")]
    SuperAdmin = 999,

    [Description("系统管理员")]
    SysAdmin = 888,

    [Description("普通账号")]
    NormalUser = 777,
}

/// <summary>
/// 菜单类型
/// </summary>
public enum MenuTypeEnum
{
    [Description("目录")]
    Directory = 1,

    [Description("菜单")]
    Page = 2,

    [Description("按钮")]
    Btn = 3,
}

/// <summary>
/// 租户类型
/// </summary>
public enum TenantTypeEnum
{
    /// <summary>
    /// Id is 0, so a default-initialized TenantTypeEnum reads as Id isolation.
    /// </summary>
    [Description("Id隔离")]
    Id = 0,

    [Description("库隔离")]
    Db = 1,
}

/// <summary>
/// 是否
/// </summary>
public enum YesNoEnum
{
    [Description("是")]
    Y = 1,

    [Description("否")]
    N = 2,
}

/// <summary>
/// 角色数据范围
/// </summary>
public enum DataScopeEnum
{
    [Description("全部数据")]
    All = 1,
}

/// <summary>
/// 密码加密方式
/// </summary>
public enum CryptogramEnum
{
    /// <summary>
    /// MD5 is 0, so it is also the default value of a CryptogramEnum field.
    /// </summary>
    [Description("MD5")]
    MD5 = 0,
}

/// <summary>
/// 枚举的另一套名称（同值别名，不作为枚举成员，故 Enum.GetValues 每个值只出现一次）
/// </summary>
public static class EnumAliases
{
    /// <summary>
    /// An extension block adds static members to the enum type itself, so callers can write
    /// StatusEnum.禁用 as if it were a member.
    /// </summary>
    extension(StatusEnum)
    {
        public static StatusEnum 启用 => StatusEnum.Enable;
        public static StatusEnum 禁用 => StatusEnum.Disable;
        public static StatusEnum 正常 => StatusEnum.Enable;
    }

    extension(GenderEnum)
    {
        public static GenderEnum Male => GenderEnum.男;
        public static GenderEnum Female => GenderEnum.女;
        public static GenderEnum Secrecy => GenderEnum.未知;
    }

    extension(AccountTypeEnum)
    {
        public static AccountTypeEnum 成员 => AccountTypeEnum.NormalUser;
    }

    extension(MenuTypeEnum)
    {
        public static MenuTypeEnum 目录 => MenuTypeEnum.Directory;
        public static MenuTypeEnum 菜单 => MenuTypeEnum.Page;
    }
}

/// <summary>
/// 菜单类型常量（SysMenuService 使用的名称）
/// </summary>
public static class MenuType
{
    /// <summary>
    /// Allowed as a const because enum values are compile-time constants; it equals
    /// MenuTypeEnum.Btn (3).
    /// </summary>
    public const MenuTypeEnum Button = MenuTypeEnum.Btn;
}

/// <summary>
/// 默认状态常量（SysMenuService 使用的名称）
/// </summary>
public static class DefStatus
{
    public const StatusEnum Enable = StatusEnum.Enable;
}
