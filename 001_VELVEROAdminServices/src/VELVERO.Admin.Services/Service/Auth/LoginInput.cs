/*
 * Carries a login request's username, password, remember-me flag and optional tenant. The strings
 * default to empty, not null.
 */
namespace VELVERO.Admin.Services;

/// <summary>
/// 登录输入
/// </summary>
public class LoginInput
{
    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public bool RememberMe { get; set; }

    /// <summary>登录租户（为空或 0 表示不限）</summary>
    public long? TenantId { get; set; }
}
