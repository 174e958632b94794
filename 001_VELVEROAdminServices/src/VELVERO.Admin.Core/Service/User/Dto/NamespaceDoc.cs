namespace VELVERO.Admin.Core.Service.User.Dto;

/// <summary>
/// 命名空间占位：SysUserService、SysUserRoleService 引用了本命名空间（用户 DTO）
/// </summary>
public static class NamespaceDoc
{
}
