/*
 * Process-wide static holder for the logged-in user, shared by every caller; it stays null until
 * something assigns it.
 */
namespace VELVERO.Admin.Core.Session;

/// <summary>
/// 应用会话：当前登录用户
/// </summary>
public static class AppSession
{
    public static SysUser? CurrentUser { get; set; }
}
