/*
 * Turns three kinds of change signal into RawMaterialCardChangedEvent publications: pushed remote
 * commands, the network coming back online, and a registered poll callback. All of it is wired in
 * the constructor, so the subscriptions and the poll registration are active as soon as the
 * instance exists, and both handlers run on background threads. Each payload's Action tells
 * listeners why the refresh fired: "poll", "reconnect" or the pushed action, with a card id only
 * for pushed signals.
 */
using System;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Services.Service.RawMaterialCard
{
    public class RawMaterialCardSyncCoordinator : ISingletonDependency
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        private SubscriptionToken? _remoteCommandToken;
        private SubscriptionToken? _networkStatusToken;

        public RawMaterialCardSyncCoordinator(
            IEventAggregator eventAggregator,
            SyncPollManager pollManager,
            ILoggerService logger)
        {
            _eventAggregator = eventAggregator;
            _logger = logger;

            // 订阅 STOMP 推送 → 发 RawMaterialCardChangedEvent
            _remoteCommandToken = _eventAggregator
                .GetEvent<RemoteCommandReceivedEvent>()
                .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);

            // 订阅网络状态变化 → 补偿刷新
            _networkStatusToken = _eventAggregator
                .GetEvent<NetworkStatusChangedEvent>()
                .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

            // 注册轮询控制器
            pollManager.Register("原材料卡片", () =>
            {
                // The poll callback only publishes synchronously and returns a completed task; any
                // actual reloading is left to subscribers of the event.
                _eventAggregator.GetEvent<RawMaterialCardChangedEvent>().Publish(
                    new RawMaterialCardChangedPayload { Action = "poll" });
                return System.Threading.Tasks.Task.CompletedTask;
            });

            _logger.Information("[原材料卡片推送] RawMaterialCardSyncCoordinator 已启动");
        }

        // ─── 刷新逻辑 ────────────────────────────────────────────────────────

        private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
        {
            // Offline notifications are ignored; only a transition reported as online triggers a
            // catch-up refresh.
            if (!payload.IsOnline) return;
            _logger.Information("[原材料卡片推送] 网络恢复，触发补偿刷新");
            _eventAggregator.GetEvent<RawMaterialCardChangedEvent>().Publish(
                new RawMaterialCardChangedPayload { Action = "reconnect" });
        }

        private void OnRemoteCommand(RemoteCommandPayload payload)
        {
            try
            {
                var json = payload.CommandJson ?? string.Empty;
                if (string.IsNullOrWhiteSpace(json)) return;

                // Malformed JSON throws here, as does a non-object root at TryGetProperty, and
                // both land in the catch below.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("cmd", out var cmdElem)) return;

                var cmd = cmdElem.GetString() ?? string.Empty;
                // The comparison ignores case, so "raw_material_card_changed" is accepted too.
                if (!cmd.Equals("RAW_MATERIAL_CARD_CHANGED", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Information($"[原材料卡片推送] 非原材料卡片命令 cmd={cmd}，忽略");
                    return;
                }

                // Return values are ignored because a missing property leaves a default element
                // whose ValueKind is Undefined, e.g.
                // {"cmd":"RAW_MATERIAL_CARD_CHANGED","cardId":42} yields an empty action and a
                // null cardId, since a numeric id is not a String.
                doc.RootElement.TryGetProperty("action", out var actionElem);
                doc.RootElement.TryGetProperty("cardId", out var cardIdElem);

                var action = actionElem.ValueKind == System.Text.Json.JsonValueKind.String
                    ? actionElem.GetString() ?? string.Empty
                    : string.Empty;
                var cardId = cardIdElem.ValueKind == System.Text.Json.JsonValueKind.String
                    ? cardIdElem.GetString()
                    : null;

                _logger.Information($"[原材料卡片推送] 收到变更信号: action={action}, cardId={cardId}");

                _eventAggregator.GetEvent<RawMaterialCardChangedEvent>().Publish(
                    new RawMaterialCardChangedPayload { Action = action, CardId = cardId });
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so a bad payload
                // never escapes the background handler.
                _logger.Warning($"[原材料卡片推送] 处理 STOMP 信号失败: {ex.Message}");
            }
        }
    }
}
