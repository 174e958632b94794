/*
 * Keeps dictionary data in step with a remote source and tells the rest of the app after each
 * refresh. Refreshes come from four triggers: one at construction, each poll from the poll
 * manager, the network coming back online, and a remote command whose cmd is SYS_DICT_CHANGED.
 * Every trigger ends in SyncAndPublishAsync, which runs the sync service and then publishes
 * DictChangedEvent carrying the trigger's action label. Triggers run on background threads and
 * nothing here serializes them, so refreshes can run at the same time.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Services.Service.Dict
{
    public class DictSyncCoordinator : ISingletonDependency
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IJeecgDictSyncService _dictSyncService;
        private readonly ILoggerService _logger;

        public DictSyncCoordinator(
            IEventAggregator eventAggregator,
            IJeecgDictSyncService dictSyncService,
            SyncPollManager pollManager,
            ILoggerService logger)
        {
            _eventAggregator = eventAggregator;
            _dictSyncService = dictSyncService;
            _logger = logger;

            _eventAggregator.GetEvent<RemoteCommandReceivedEvent>()
                .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);
            _eventAggregator.GetEvent<NetworkStatusChangedEvent>()
                .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

            pollManager.Register("数据字典", () => SyncAndPublishAsync("poll"));

            _logger.Information("[数据字典] DictSyncCoordinator 已启动");
            // Fire-and-forget, so construction does not wait on the network; errors are logged
            // inside SyncAndPublishAsync instead of thrown.
            _ = Task.Run(() => SyncAndPublishAsync("startup"));
        }

        private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
        {
            // Only a change to online starts a refresh; going offline does nothing.
            if (!payload.IsOnline) return;
            _logger.Information("[数据字典] 网络恢复，触发补偿刷新");
            _ = Task.Run(() => SyncAndPublishAsync("reconnect"));
        }

        private void OnRemoteCommand(RemoteCommandPayload payload)
        {
            try
            {
                var raw = payload.CommandJson ?? string.Empty;
                if (string.IsNullOrWhiteSpace(raw)) return;
                // Malformed JSON throws here, and a non-string cmd makes GetString throw below;
                // the catch logs both.
                using var doc = JsonDocument.Parse(raw);
                if (!doc.RootElement.TryGetProperty("cmd", out var cmdEl)) return;
                if (!cmdEl.GetString()!.Equals("SYS_DICT_CHANGED", StringComparison.OrdinalIgnoreCase)) return;

                doc.RootElement.TryGetProperty("action", out var actionEl);
                doc.RootElement.TryGetProperty("dictId", out var dictIdEl);
                // A missing or non-string action becomes empty and dictId becomes null, so
                // {"cmd":"sys_dict_changed","action":"edit"} gives action "edit" and dictId null.
                var action = actionEl.ValueKind == JsonValueKind.String ? actionEl.GetString() ?? string.Empty : string.Empty;
                var dictId = dictIdEl.ValueKind == JsonValueKind.String ? dictIdEl.GetString() : null;

                _logger.Information("[数据字典] 收到变更信号 action=" + action);
                _ = Task.Run(() => SyncAndPublishAsync(action, dictId));
            }
            catch (Exception ex)
            {
                _logger.Warning("[数据字典] 处理STOMP命令失败：" + ex.Message);
            }
        }

        private async Task SyncAndPublishAsync(string action, string? dictId = null)
        {
            try
            {
                int count = await _dictSyncService.SyncFromJeecgAsync().ConfigureAwait(false);
                if (count > 0) _logger.Information($"[数据字典] 同步完成，共处理 {count} 条");
                // Publishes even when count is zero; only an exception skips the event.
                _eventAggregator.GetEvent<DictChangedEvent>()
                    .Publish(new DictChangedPayload { Action = action, DictId = dictId });
            }
            catch (Exception ex)
            {
                _logger.Warning("[数据字典] 同步失败：" + ex.Message);
            }
        }
    }
}
