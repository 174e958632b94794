/*
 * Keeps the local category tree in step with Jeecg by running a full pull through
 * IJeecgCategorySyncService. Four things trigger it: construction, a network-online event, each
 * poll tick, and a remote SYS_CATEGORY_CHANGED command. Every trigger ends in SyncAndPublishAsync,
 * which runs under a one-slot semaphore, so pulls happen one at a time. After a pull succeeds it
 * publishes CategoryChangedEvent, with the trigger or remote action as Action. A failed pull is
 * logged and publishes nothing.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Events;

namespace VELVERO.Admin.Services.Service.Category
{
    /// <summary>
    /// 分类字典同步协调器：启动、网络恢复、轮询与 SYS_CATEGORY_CHANGED 信号时全量拉取分类树，完成后发布 CategoryChangedEvent
    /// </summary>
    public class CategorySyncCoordinator : ISingletonDependency
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IJeecgCategorySyncService _categorySyncService;
        private readonly ILoggerService _logger;
        // 依次执行：分类同步先查后插，并发拉取会重复插入同一行
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        public CategorySyncCoordinator(
            IEventAggregator eventAggregator,
            IJeecgCategorySyncService categorySyncService,
            SyncPollManager pollManager,
            ILoggerService logger)
        {
            _eventAggregator = eventAggregator;
            _categorySyncService = categorySyncService;
            _logger = logger;

            // Both handlers run on background threads and only start work with Task.Run, so the
            // publisher is not held up.
            _eventAggregator.GetEvent<RemoteCommandReceivedEvent>()
                .Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);
            _eventAggregator.GetEvent<NetworkStatusChangedEvent>()
                .Subscribe(OnNetworkStatusChanged, ThreadOption.BackgroundThread);

            // Poll ticks pass "poll" as the action, so subscribers can tell timer refreshes from
            // remote changes.
            pollManager.Register("分类字典", () => SyncAndPublishAsync("poll"));

            _logger.Information("[分类字典] CategorySyncCoordinator 已启动");
            // The first sync starts at construction, without waiting for the first poll interval.
            _ = Task.Run(() => SyncAndPublishAsync("startup"));
        }

        private void OnNetworkStatusChanged(NetworkStatusChangedPayload payload)
        {
            if (!payload.IsOnline) return;
            _logger.Information("[分类字典] 网络恢复，触发补偿刷新");
            _ = Task.Run(() => SyncAndPublishAsync("reconnect"));
        }

        private void OnRemoteCommand(RemoteCommandPayload payload)
        {
            try
            {
                var raw = payload.CommandJson ?? string.Empty;
                // Empty or whitespace commands are ignored before parsing.
                if (string.IsNullOrWhiteSpace(raw)) return;
                using var doc = JsonDocument.Parse(raw);
                if (!doc.RootElement.TryGetProperty("cmd", out var cmdEl)) return;
                // The name is matched case-insensitively; other commands are left for other
                // subscribers.
                if (!cmdEl.GetString()!.Equals("SYS_CATEGORY_CHANGED", StringComparison.OrdinalIgnoreCase)) return;

                // A missing property leaves the element at its default (Undefined), which the
                // checks below turn into "" and null.
                doc.RootElement.TryGetProperty("action", out var actionEl);
                doc.RootElement.TryGetProperty("categoryId", out var categoryIdEl);
                var action = actionEl.ValueKind == JsonValueKind.String ? actionEl.GetString() ?? string.Empty : string.Empty;
                var categoryId = categoryIdEl.ValueKind == JsonValueKind.String ? categoryIdEl.GetString() : null;

                _logger.Information("[分类字典] 收到变更信号 action=" + action);
                // The remote action and categoryId are passed through to the published event; the
                // pull itself still covers the whole tree.
                _ = Task.Run(() => SyncAndPublishAsync(action, categoryId));
            }
            catch (Exception ex)
            {
                // Malformed JSON and other parse errors are logged, so a bad message can't break
                // the event subscription.
                _logger.Warning("[分类字典] 处理STOMP命令失败：" + ex.Message);
            }
        }

        private async Task SyncAndPublishAsync(string action, string? categoryId = null)
        {
            // Later triggers wait here, so a pull never overlaps another one.
            await _syncLock.WaitAsync().ConfigureAwait(false);
            try
            {
                int count = await _categorySyncService.SyncFromJeecgAsync().ConfigureAwait(false);
                // Logging is skipped when nothing changed, but the event below is still published.
                if (count > 0) _logger.Information($"[分类字典] 同步完成，共处理 {count} 条");
                _eventAggregator.GetEvent<CategoryChangedEvent>()
                    .Publish(new CategoryChangedPayload { Action = action, CategoryId = categoryId });
            }
            catch (Exception ex)
            {
                // On failure no event is published, so subscribers keep their current view.
                _logger.Warning("[分类字典] 同步失败：" + ex.Message);
            }
            finally
            {
                _syncLock.Release();
            }
        }
    }
}
