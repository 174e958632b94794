/*
 * Turns three triggers (the network coming back online, a remote command, and a periodic poll)
 * into SupplierChangedEvent publications so that listeners reload supplier data. The constructor
 * wires up all three triggers. On reconnect, pending local changes are pushed first, a "reconnect"
 * change is then always published, and a SyncConflictEvent follows only when the push reported
 * activity.
 */
using System.Text.Json;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Supplier;

/// <summary>
/// 供应商离线同步协调器（单例）。
///
///   1. 网络恢复 → SupplierService.PushPendingOnReconnectAsync → 发 SupplierChangedEvent("reconnect")
///      → ViewModel 自动拉一次最新
///   2. 远程命令 MES_SUPPLIER_CHANGED → 同上
///   3. SyncPollManager 轮询兜底
/// </summary>
public class SupplierSyncCoordinator : ISingletonDependency
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ISupplierService _supplierService;
    private readonly ILoggerService _logger;

    public SupplierSyncCoordinator(
        IEventAggregator eventAggregator,
        ISupplierService supplierService,
        SyncPollManager pollManager,
        ILoggerService logger)
    {
        _eventAggregator = eventAggregator;
        _supplierService = supplierService;
        _logger = logger;

        // Both handlers run on a background thread, not the publisher's thread.
        _eventAggregator.GetEvent<RemoteCommandReceivedEvent>()
            .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

        _eventAggregator.GetEvent<NetworkStatusChangedEvent>()
            .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

        // The poll callback does no I/O itself; it only publishes a "poll" change and returns an
        // already completed task.
        pollManager.Register("供应商", () =>
        {
            _eventAggregator.GetEvent<SupplierChangedEvent>().Publish(new SupplierChangedPayload
            {
                Action = "poll"
            });
            return Task.CompletedTask;
        });
    }

    private async void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
    {
        // Going offline is ignored; only the transition to online triggers a push.
        if (!payload.IsOnline) return;
        PushPendingResult result;
        try
        {
            result = await _supplierService.PushPendingOnReconnectAsync();
        }
        catch (Exception ex)
        {
            _logger.Warning($"[供应商同步] 重连推送异常：{ex.Message}");
            // On failure, zero counts still let the refresh below go out but suppress the conflict
            // event.
            result = new PushPendingResult(0, 0, 0);
        }
        _eventAggregator.GetEvent<SupplierChangedEvent>().Publish(new SupplierChangedPayload
        {
            Action = "reconnect"
        });
        // For example, a result of (0, 0, 0) publishes nothing more, while (2, 0, 0) publishes a
        // SyncConflictEvent with PushedCount 2.
        bool hasActivity = result.PushedCount > 0
            || result.ConflictCount > 0
            || result.NewRecordsPushed > 0;
        if (hasActivity)
        {
            _eventAggregator.GetEvent<SyncConflictEvent>().Publish(new SyncConflictPayload
            {
                EntityName = "供应商",
                PushedCount = result.PushedCount,
                ConflictCount = result.ConflictCount,
                NewRecordsPushed = result.NewRecordsPushed
            });
        }
    }

    private void OnRemoteCommand(RemoteCommandPayload payload)
    {
        try
        {
            var json = payload.CommandJson ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("cmd", out var cmdProp)) return;
            if (!cmdProp.GetString().Equals("MES_SUPPLIER_CHANGED", StringComparison.OrdinalIgnoreCase)) return;

            // A missing property leaves a default JsonElement whose ValueKind is Undefined, so the
            // checks below give an empty action and a null id.
            doc.RootElement.TryGetProperty("action", out var actionProp);
            doc.RootElement.TryGetProperty("supplierId", out var idProp);

            _eventAggregator.GetEvent<SupplierChangedEvent>().Publish(new SupplierChangedPayload
            {
                Action = actionProp.ValueKind == JsonValueKind.String ? actionProp.GetString() ?? string.Empty : string.Empty,
                SupplierId = idProp.ValueKind == JsonValueKind.String ? idProp.GetString() : null
            });
        }
        catch (Exception ex)
        {
            // A parse error or any other exception is only logged, and no event is published.
            _logger.Warning($"[供应商推送] 处理失败：{ex.Message}");
        }
    }
}
