/*
 * Contracts for the sync layer: a reachability flag with a change event, a queue of local user
 * creates, updates, status toggles and deletes waiting to be pushed to JeecgBoot, and a pull
 * request queue with its executor for refreshing the Jeecg user mirror. User fields are passed as
 * primitives, with sex and status as ints rather than enums.
 */
namespace VELVERO.Admin.Core.Services;

/// <summary>
/// 网络状态监测（JeecgBoot 后端是否可达）
/// </summary>
public interface INetworkMonitor
{
    bool IsOnline { get; }

    /// <summary>在线状态变化（true=恢复在线）</summary>
    event Action<bool> StatusChanged;
}

/// <summary>
/// 本地用户变更待推送队列（落本地 outbox，后台推送到 JeecgBoot）
/// </summary>
public interface IUserSyncOutbox
{
    Task EnqueueCreateAsync(string id, string username, string? realname, int? sex, DateTime? birthday, string? phone, string? email, int status, string? createBy);

    Task EnqueueUpdateAsync(string id, string username, string? realname, int? sex, DateTime? birthday, string? phone, string? email, int status, string? updateBy);

    Task EnqueueToggleStatusAsync(string id, int status, string? updateBy);

    Task EnqueueDeleteAsync(string id);

    Task EnqueueBatchDeleteAsync(IEnumerable<string> ids);
}

/// <summary>
/// Jeecg 用户镜像拉取请求队列
/// </summary>
public interface IJeecgUserMirrorPullOutbox
{
    Task EnqueuePullAsync(string trigger, string? payloadJson, CancellationToken cancellationToken);
}

/// <summary>
/// Jeecg 用户镜像拉取执行者
/// </summary>
public interface IJeecgUserMirrorPullHandler
{
    Task<bool> ExecutePullAsync(CancellationToken cancellationToken = default);
}
