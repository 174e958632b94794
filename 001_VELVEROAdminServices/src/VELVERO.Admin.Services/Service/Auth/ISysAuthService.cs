using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Auth;

/// <summary>
/// CurrentUser and UserChanged use SysUser, the same type that maps the local sys_user table.
/// </summary>
public interface ISysAuthService
{
    Task<LoginOutput> LoginAsync(LoginInput request);
    void Logout();
    Task<bool> IsAuthenticatedAsync();
    bool ValidateToken(string accessToken);
    Task RefreshToken(string accessToken);
    SysUser CurrentUser { get; }
    event EventHandler<SysUser> UserChanged;
    Task UpdateUserLoginInfoAsync(SysUser sysUser);
    Task<bool> TryBackgroundSyncJeecgUsersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 仅在登录页显示后由用户点击「下载用户」触发：从 JeecgBoot 全量同步身份并支持后续登录与身份展示。
    /// </summary>
    Task<(bool ok, string message)> SyncJeecgUsersToLocalFromLoginScreenAsync(CancellationToken cancellationToken = default);
}
