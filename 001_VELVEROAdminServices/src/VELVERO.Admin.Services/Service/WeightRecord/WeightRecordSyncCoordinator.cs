/*
 * Turns three triggers into one MesXslWeightRecordChangedEvent: a matching remote command, the
 * network coming back online, and a poll callback registered with SyncPollManager. Each trigger
 * publishes on the shared event aggregator, with Action set to the command's action, "reconnect"
 * or "poll", so subscribers to that event handle every case alike.
 */
namespace VELVERO.Admin.Services.Service.WeightRecord;

using System.Text.Json;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.ISyncService;

/// <summary>
/// 磅单数据实时推送协调器（自动启动，非页面）。
/// 1. 收到 STOMP 推送 → 发布 MesXslWeightRecordChangedPayload
/// 2. 网络恢复 → 发布同样的 payload
/// 3. 定时轮询 → 发布同样的 payload
/// </summary>
public class WeightRecordSyncCoordinator : ISingletonDependency
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    private SubscriptionToken? _remoteCommandToken;
    private SubscriptionToken? _networkStatusToken;

    /// <summary>
    /// The subscriptions and the poll registration are made here, so they take effect as soon as
    /// the instance is constructed.
    /// </summary>
    public WeightRecordSyncCoordinator(
        IEventAggregator eventAggregator,
        SyncPollManager pollManager,
        ILoggerService logger)
    {
        _eventAggregator = eventAggregator;
        _logger = logger;

        // 监听 STOMP 远程控制命令
        _remoteCommandToken = _eventAggregator
            .GetEvent<RemoteCommandReceivedEvent>()
            .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

        // 监听网络恢复 → 自动刷新一次
        _networkStatusToken = _eventAggregator
            .GetEvent<NetworkStatusChangedEvent>()
            .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

        // 注册定时轮询
        pollManager.Register("磅单", () =>
        {
            // The poll payload carries no WeightRecordId, only Action "poll".
            _eventAggregator.GetEvent<MesXslWeightRecordChangedEvent>()
                .Publish(new MesXslWeightRecordChangedPayload { Action = "poll" });
            return Task.CompletedTask;
        });

        _logger.Information("[磅单推送] WeightRecordSyncCoordinator 已启动");
    }

    private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
    {
        // Going offline is ignored; only a change to online triggers a refresh.
        if (!payload.IsOnline) return;
        _logger.Information("[磅单推送] 网络恢复，触发补偿刷新");
        _eventAggregator.GetEvent<MesXslWeightRecordChangedEvent>()
            .Publish(new MesXslWeightRecordChangedPayload { Action = "reconnect" });
    }

    private void OnRemoteCommand(RemoteCommandPayload payload)
    {
        try
        {
            var json = payload.CommandJson ?? string.Empty;
            // A null or blank command is dropped without parsing or logging.
            if (string.IsNullOrWhiteSpace(json)) return;

            // Malformed JSON throws here and ends in the warning below instead of escaping the
            // background handler.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("cmd", out var cmdProp)) return;

            var cmd = cmdProp.GetString() ?? string.Empty;
            if (!cmd.Equals("MES_WEIGHT_RECORD_CHANGED", StringComparison.OrdinalIgnoreCase))
                return;

            // A missing property leaves a default element whose ValueKind is Undefined, so Action
            // falls back to empty and WeightRecordId to null.
            doc.RootElement.TryGetProperty("action", out var actionProp);
            doc.RootElement.TryGetProperty("weightRecordId", out var idProp);

            var changed = new MesXslWeightRecordChangedPayload
            {
                Action           = actionProp.ValueKind == JsonValueKind.String
                                        ? actionProp.GetString() ?? string.Empty : string.Empty,
                WeightRecordId   = idProp.ValueKind == JsonValueKind.String
                                        ? idProp.GetString() : null,
            };

            _logger.Information($"[磅单推送] 收到变更信号 action={changed.Action}, id={changed.WeightRecordId}");

            _eventAggregator
                .GetEvent<MesXslWeightRecordChangedEvent>()
                .Publish(changed);
        }
        catch (Exception ex)
        {
            _logger.Warning($"[磅单推送] 处理 STOMP 信号失败: {ex.Message}");
        }
    }
}
