/*
 * Turns three triggers into WarehouseAreaChangedEvent publications: a periodic callback registered
 * with SyncPollManager, the network coming back online, and remote command JSON whose cmd names a
 * warehouse-area change. All wiring happens in the constructor, so the subscriptions and poll
 * registration exist as soon as the singleton is built. Both event handlers run on background
 * threads.
 */
using System.Text.Json;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Services.Service.WarehouseArea;

/// <summary>
/// 库区启动协调器：确保库区实时推送与 SyncPollManager 注册可靠启动。
/// </summary>
public class WarehouseAreaSyncCoordinator : ISingletonDependency
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    private SubscriptionToken _remoteCommandToken;
    private SubscriptionToken _networkStatusToken;

    public WarehouseAreaSyncCoordinator(
        IEventAggregator eventAggregator,
        SyncPollManager pollManager,
        ILoggerService logger)
    {
        _eventAggregator = eventAggregator;
        _logger = logger;

        _remoteCommandToken = _eventAggregator.GetEvent<RemoteCommandReceivedEvent>()
            .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

        _networkStatusToken = _eventAggregator.GetEvent<NetworkStatusChangedEvent>()
            .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

        // The poll callback does no loading itself; it publishes a signal with Action "poll" and
        // returns an already completed task.
        pollManager.Register("库区", () =>
        {
            _eventAggregator.GetEvent<WarehouseAreaChangedEvent>().Publish(
                new WarehouseAreaChangedPayload { Action = "poll" });
            return Task.CompletedTask;
        });

        _logger.Information("[库区推送] WarehouseAreaSyncCoordinator 已启动");
    }

    private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
    {
        // Going offline is ignored; only a transition to online publishes a "reconnect" signal.
        if (!payload.IsOnline) return;
        _logger.Information("[库区推送] 网络恢复，触发补偿刷新");
        _eventAggregator.GetEvent<WarehouseAreaChangedEvent>().Publish(
            new WarehouseAreaChangedPayload { Action = "reconnect" });
    }

    private void OnRemoteCommand(RemoteCommandPayload payload)
    {
        try
        {
            var commandJson = payload.CommandJson ?? string.Empty;
            // Null or whitespace text returns before parsing, so JsonDocument.Parse never sees
            // empty input.
            if (string.IsNullOrWhiteSpace(commandJson)) return;

            using var doc = JsonDocument.Parse(commandJson);
            if (!doc.RootElement.TryGetProperty("cmd", out var cmdElement)) return;

            var cmd = cmdElement.GetString() ?? string.Empty;
            // The match ignores case, so "mes_warehouse_area_changed" is accepted as well.
            if (!cmd.Equals("MES_WAREHOUSE_AREA_CHANGED", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Information($"[库区推送] 非库区命令 cmd={cmd}，忽略");
                return;
            }

            // A missing property leaves a default element whose ValueKind is Undefined, so the
            // checks below yield an empty Action and a null WarehouseAreaId; a non-string value,
            // such as a numeric id 5, also becomes null.
            doc.RootElement.TryGetProperty("action", out var actionElement);
            doc.RootElement.TryGetProperty("warehouseAreaId", out var warehouseAreaIdElement);

            var signalPayload = new WarehouseAreaChangedPayload
            {
                Action = actionElement.ValueKind == JsonValueKind.String
                    ? actionElement.GetString() ?? string.Empty : string.Empty,
                WarehouseAreaId = warehouseAreaIdElement.ValueKind == JsonValueKind.String
                    ? warehouseAreaIdElement.GetString() : null
            };

            _logger.Information($"收到库区变更信号: action={signalPayload.Action}, warehouseAreaId={signalPayload.WarehouseAreaId}");
            _eventAggregator.GetEvent<WarehouseAreaChangedEvent>().Publish(signalPayload);
        }
        catch (Exception ex)
        {
            // Malformed JSON, or a cmd that is not a string (GetString then throws), lands here
            // and is logged instead of escaping the background handler.
            _logger.Warning($"处理 STOMP 库区变更信号失败: {ex.Message}");
        }
    }
}
