namespace VELVERO.Admin.Services.User.Dto;

/// <summary>
/// 命名空间占位：SysUserService、SysUserRoleService 引用了本命名空间
/// </summary>
public static class NamespaceDoc
{
}
