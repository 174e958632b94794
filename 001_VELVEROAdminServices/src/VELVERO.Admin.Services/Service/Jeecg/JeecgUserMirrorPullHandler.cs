/*
 * Fulfils IJeecgUserMirrorPullHandler by passing the token straight to
 * ISysAuthService.TryBackgroundSyncJeecgUsersAsync and returning its result unchanged; it keeps no
 * state of its own.
 */
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.Auth;

namespace VELVERO.Admin.Services.Service.Jeecg;

/// <summary>
/// Jeecg 用户镜像拉取实现，委托 SysAuthService 执行后台用户同步。
/// </summary>
public class JeecgUserMirrorPullHandler : IJeecgUserMirrorPullHandler, ISingletonDependency
{
    private readonly ISysAuthService _authService;

    public JeecgUserMirrorPullHandler(ISysAuthService authService)
    {
        _authService = authService;
    }

    public Task<bool> ExecutePullAsync(CancellationToken cancellationToken = default)
        => _authService.TryBackgroundSyncJeecgUsersAsync(cancellationToken);
}
