namespace VELVERO.Admin.Core.Service.User.Params;

/// <summary>
/// 命名空间占位：SysUserService、SysUserRoleService 引用了本命名空间（用户参数）
/// </summary>
public static class NamespaceDoc
{
}
