/*
 * Keeps local mixer material data in step with the remote source by running
 * IMixerMaterialService.SyncFromRemoteAsync on four triggers. These are construction, each
 * SyncPollManager poll, the network coming back online, and a remote command whose cmd is
 * MIXER_MATERIAL_CHANGED. After the poll, reconnect and command syncs it publishes
 * MixerMaterialChangedEvent, tagged with action "poll", "reconnect" or the command's own action
 * and id. The startup sync publishes nothing. Event handlers run on background threads and hand
 * the sync off to a separate task, so they return before the sync finishes.
 */
using System.Text.Json;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.MixerMaterial
{
    /// <summary>
    /// 密炼物料推送协调器。
    ///
    /// 依赖：
    ///   - 监听 RemoteCommandReceivedEvent（STOMP /user/queue/mixerMaterial），用 cmd 判断类型，
    ///     不依赖连接 status，STOMP CONNECTED 后才会收到消息，天然可靠
    ///
    /// 启动时立即做一次拉取，
    /// 之后靠 STOMP 命令触发补拉。STOMP 断线期间不会有数据（消息队列为空）。
    /// </summary>
    public class MixerMaterialSyncCoordinator : ISingletonDependency
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IMixerMaterialService _mixerMaterialService;
        private readonly ILoggerService _logger;

        public MixerMaterialSyncCoordinator(
            IEventAggregator eventAggregator,
            IMixerMaterialService mixerMaterialService,
            SyncPollManager pollManager,
            ILoggerService logger)
        {
            _eventAggregator       = eventAggregator;
            _mixerMaterialService  = mixerMaterialService;
            _logger                = logger;

            // 监听 STOMP /user/queue/mixerMaterial 推送
            _eventAggregator.GetEvent<RemoteCommandReceivedEvent>()
                            .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

            // 监听网络状态：断线后 STOMP 重连成功补拉，避免断线期间的变更被永久错过
            _eventAggregator.GetEvent<NetworkStatusChangedEvent>()
                            .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

            // 轮询兜底（由 SyncPollManager 统一调度）
            pollManager.Register("密炼物料", async () =>
            {
                // The sync is awaited before publishing, so listeners get the event only after the
                // sync completes, even when nothing changed.
                await _mixerMaterialService.SyncFromRemoteAsync().ConfigureAwait(false);
                // 无论新增还是更新都推送事件，让前端保持最新
                _eventAggregator.GetEvent<MixerMaterialChangedEvent>()
                                .Publish(new MixerMaterialChangedPayload { Action = "poll" });
            });

            // The startup sync that follows is started without being awaited and, unlike the other
            // triggers, publishes no change event.
            _logger.Information("[密炼物料推送] MixerMaterialSyncCoordinator 已启动");

            // 启动时立即触发一次拉取
            _ = _mixerMaterialService.SyncFromRemoteAsync();
        }

        private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
        {
            // Only a switch to online triggers a sync; offline notifications are ignored.
            if (!payload.IsOnline) return;

            // Task.Run keeps the event thread free, and the handler returns before the sync
            // completes.
            _ = Task.Run(async () =>
            {
                await _mixerMaterialService.SyncFromRemoteAsync().ConfigureAwait(false);
                _eventAggregator.GetEvent<MixerMaterialChangedEvent>()
                                .Publish(new MixerMaterialChangedPayload { Action = "reconnect" });
            });
        }

        /// <summary>
        /// 处理 STOMP 推送（/user/queue/mixerMaterial）。
        /// 消息体含 cmd 字段，cmd=MIXER_MATERIAL_CHANGED 才处理。
        /// STOMP 连上后才开始消费队列消息，天然避免了建联前的时序问题。
        /// </summary>
        private void OnRemoteCommand(RemoteCommandPayload payload)
        {
            try
            {
                // Null command text is treated like empty text, and blank text is dropped before
                // parsing.
                var json = payload.CommandJson ?? string.Empty;
                if (string.IsNullOrWhiteSpace(json)) return;

                // Malformed JSON throws here and is logged as a warning by the catch below.
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("cmd", out var cmdEl)) return;

                var cmd = cmdEl.GetString();
                // The match is case-insensitive, so "mixer_material_changed" is also accepted; any
                // other command on this event is ignored.
                if (!cmd!.Equals("MIXER_MATERIAL_CHANGED", StringComparison.OrdinalIgnoreCase))
                    return;

                string action = string.Empty;
                string? mixerMaterialId = null;

                // The action and the id are optional and are read only when they are JSON strings,
                // so a numeric id, for example, leaves mixerMaterialId null.
                if (doc.RootElement.TryGetProperty("action", out var actionEl) && actionEl.ValueKind == JsonValueKind.String)
                    action = actionEl.GetString() ?? string.Empty;
                // mixerMaterialId takes precedence, and id is read only when mixerMaterialId is
                // not a string.
                if (doc.RootElement.TryGetProperty("mixerMaterialId", out var mixerMaterialIdEl)
                    && mixerMaterialIdEl.ValueKind == JsonValueKind.String)
                    mixerMaterialId = mixerMaterialIdEl.GetString();
                else if (doc.RootElement.TryGetProperty("id", out var fallbackIdEl)
                         && fallbackIdEl.ValueKind == JsonValueKind.String)
                    mixerMaterialId = fallbackIdEl.GetString();

                // The payload is built before the task starts because doc is disposed when this
                // method returns.
                var changed = new MixerMaterialChangedPayload { Action = action, MixerMaterialId = mixerMaterialId };
                // The catch below only sees errors raised before this point; the sync and publish
                // run on their own task after the method has returned.
                _ = Task.Run(async () =>
                {
                    await _mixerMaterialService.SyncFromRemoteAsync().ConfigureAwait(false);
                    _eventAggregator.GetEvent<MixerMaterialChangedEvent>().Publish(changed);
                });
            }
            catch (Exception ex)
            {
                _logger.Warning($"[密炼物料推送] 处理STOMP命令失败：{ex.Message}");
            }
        }
    }
}
