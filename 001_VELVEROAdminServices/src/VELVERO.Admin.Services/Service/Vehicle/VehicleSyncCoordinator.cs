/*
 * Merges three sources into one VehicleChangedEvent stream: remote commands whose JSON cmd is
 * MES_VEHICLE_CHANGED, network status reports that say online, and periodic poll calls. The
 * constructor makes both subscriptions and the poll registration, so all three paths are active as
 * soon as the instance is built. The payload's Action shows the source: the remote action value,
 * "reconnect" or "poll".
 */
using System.Text.Json;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Services.Service.Vehicle;

/// <summary>
/// 车辆数据同步协调器（Singleton）
/// 职责：
/// 1) 监听 STOMP 信号（MES_VEHICLE_CHANGED）→ 刷新车辆
/// 2) 监听网络恢复事件 → 触发补偿刷新车辆
/// 3) 作为轮询的执行者之一（车辆）
/// </summary>
public class VehicleSyncCoordinator : ISingletonDependency
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerService _logger;
    private SubscriptionToken? _remoteCommandToken;
    private SubscriptionToken? _networkStatusToken;

    public VehicleSyncCoordinator(
        IEventAggregator eventAggregator,
        SyncPollManager pollManager,
        ILoggerService logger)
    {
        _eventAggregator = eventAggregator;
        _logger = logger;

        // 1) 监听 STOMP 信号
        _remoteCommandToken = _eventAggregator.GetEvent<RemoteCommandReceivedEvent>()
            .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

        // 2) 监听网络恢复
        _networkStatusToken = _eventAggregator.GetEvent<NetworkStatusChangedEvent>()
            .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

        // 3) 注册到轮询
        pollManager.Register("车辆", () =>
        {
            // The poll callback only publishes and returns a completed task at once; any actual
            // refresh runs in the subscribers of VehicleChangedEvent.
            _eventAggregator.GetEvent<VehicleChangedEvent>().Publish(
                new VehicleChangedPayload { Action = "poll" });
            return Task.CompletedTask;
        });

        _logger.Information("[车辆推送] VehicleSyncCoordinator 已启动");
    }

    /// <summary>
    /// 网络从断开恢复在线时触发全量补偿刷新
    /// </summary>
    private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
    {
        // Payloads reporting offline are ignored; only online reports publish a refresh.
        if (!payload.IsOnline) return;

        _logger.Information("[车辆推送] 网络恢复，触发补偿刷新");
        _eventAggregator.GetEvent<VehicleChangedEvent>().Publish(
            new VehicleChangedPayload { Action = "reconnect" });
    }

    private void OnRemoteCommand(RemoteCommandPayload payload)
    {
        try
        {
            // A null CommandJson is treated like blank text, so it is logged and ignored before
            // parsing.
            var json = payload.CommandJson ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                _logger.Information("[车辆推送] 收到空命令，忽略");
                return;
            }

            // Malformed JSON, or a cmd value that is not a string, throws and ends in the catch,
            // which logs a warning instead of letting the exception escape.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("cmd", out var cmdElement))
            {
                _logger.Information("[车辆推送] 命令无cmd字段，忽略");
                return;
            }

            var cmd = cmdElement.GetString() ?? string.Empty;
            // The comparison ignores case, so "mes_vehicle_changed" also passes.
            if (!cmd.Equals("MES_VEHICLE_CHANGED", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Information($"[车辆推送] 非车辆命令 cmd={cmd}，忽略");
                return;
            }

            // Results are unchecked: a missing property leaves ValueKind Undefined, so the checks
            // below give an empty action or a null vehicleId, as does a numeric vehicleId like 42.
            doc.RootElement.TryGetProperty("action", out var actionElement);
            doc.RootElement.TryGetProperty("vehicleId", out var vehicleIdElement);

            var signal = new VehicleChangedPayload
            {
                Action = actionElement.ValueKind == JsonValueKind.String ? actionElement.GetString() ?? string.Empty : string.Empty,
                VehicleId = vehicleIdElement.ValueKind == JsonValueKind.String ? vehicleIdElement.GetString() : null
            };

            _logger.Information($"收到车辆变更信号: action={signal.Action}, vehicleId={signal.VehicleId}");
            _eventAggregator.GetEvent<VehicleChangedEvent>().Publish(signal);
        }
        catch (Exception ex)
        {
            _logger.Warning($"处理 STOMP 车辆变更信号失败: {ex.Message}");
        }
    }
}
