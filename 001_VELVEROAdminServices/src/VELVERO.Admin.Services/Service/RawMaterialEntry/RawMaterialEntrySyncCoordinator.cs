/*
 * Turns three kinds of signal into RawMaterialEntryChangedEvent publications so subscribers can
 * refresh: a timer callback registered with the poll manager, the network coming back online, and
 * a matching remote command. The constructor wires all three up, so creating the instance starts
 * them. The payload's Action tells the sources apart: "poll", "reconnect", or the action taken
 * from the command.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Services.Service.RawMaterialEntry
{
    /// <summary>
    /// 原料入场同步协调器。
    /// 订阅远程指令事件，解析变更信号并发布全局事件，触发 ViewModel 刷新。
    /// </summary>
    public class RawMaterialEntrySyncCoordinator : ISingletonDependency
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        private SubscriptionToken _remoteCommandToken;
        private SubscriptionToken _networkStatusToken;

        public RawMaterialEntrySyncCoordinator(
            IEventAggregator eventAggregator,
            SyncPollManager pollManager,
            ILoggerService logger)
        {
            _eventAggregator = eventAggregator;
            _logger = logger;

            // Both handlers are subscribed with ThreadOption.BackgroundThread, so they run on a
            // background thread rather than on the publisher's thread.
            _remoteCommandToken = _eventAggregator.GetEvent<RemoteCommandReceivedEvent>().Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);
            _networkStatusToken = _eventAggregator.GetEvent<NetworkStatusChangedEvent>().Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

            // Each poll tick publishes synchronously with no EntryId and then returns an already
            // completed task.
            pollManager.Register("原料入场", () =>
            {
                _eventAggregator.GetEvent<RawMaterialEntryChangedEvent>().Publish(new RawMaterialEntryChangedPayload
                {
                    Action = "poll"
                });
                return Task.CompletedTask;
            });

            _logger.Information("[原料入场] RawMaterialEntrySyncCoordinator 已启动");
        }

        /// <summary>
        /// 网络恢复时发布刷新事件（补偿断线期间漏掉的信号）。
        /// </summary>
        private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
        {
            // Going offline publishes nothing; only a report that the network is online triggers a
            // refresh.
            if (!payload.IsOnline)
                return;

            _logger.Information("[原料入场] 网络恢复，触发补偿刷新");
            _eventAggregator.GetEvent<RawMaterialEntryChangedEvent>().Publish(new RawMaterialEntryChangedPayload
            {
                Action = "reconnect"
            });
        }

        /// <summary>
        /// 解析 JSON 并匹配 <code>MES_RAW_MATERIAL_ENTRY_CHANGED</code> 指令。
        /// 匹配成功后发布 <see cref="RawMaterialEntryChangedEvent"/>。
        /// </summary>
        /// <param name="payload">远程指令载荷，包含原始 JSON 字符串。</param>
        private void OnRemoteCommand(RemoteCommandPayload payload)
        {
            try
            {
                // Null is turned into an empty string, so both null and whitespace-only input
                // return before parsing.
                var json = payload.CommandJson ?? string.Empty;
                if (string.IsNullOrWhiteSpace(json))
                    return;

                // Malformed JSON throws here and is caught below, where it is logged as a warning
                // instead of leaving the background handler.
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("cmd", out var cmdEl))
                    return;

                // A "cmd" that is neither a string nor null makes GetString throw, which is also
                // caught below.
                var cmd = cmdEl.GetString() ?? string.Empty;
                if (!cmd.Equals("MES_RAW_MATERIAL_ENTRY_CHANGED", StringComparison.OrdinalIgnoreCase))
                    return;

                // The return values are ignored because a missing property leaves a default
                // element whose ValueKind is Undefined, so the checks below give an empty Action
                // and a null EntryId. For example,
                // {"cmd":"mes_raw_material_entry_changed","entryId":42} still matches, because the
                // comparison ignores case, but it gives a null EntryId because 42 is a number.
                doc.RootElement.TryGetProperty("action", out var actionEl);
                doc.RootElement.TryGetProperty("entryId", out var idEl);

                var evt = new RawMaterialEntryChangedPayload
                {
                    Action = actionEl.ValueKind == JsonValueKind.String ? actionEl.GetString() ?? string.Empty : string.Empty,
                    EntryId = idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null
                };

                _logger.Information($"收到原料入场变更信号: action={evt.Action}, entryId={evt.EntryId}");
                _eventAggregator.GetEvent<RawMaterialEntryChangedEvent>().Publish(evt);
            }
            catch (Exception ex)
            {
                _logger.Warning("处理 STOMP 原料入场变更信号失败: " + ex.Message);
            }
        }

    }
}
