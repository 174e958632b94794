using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Print;

/// <summary>
/// 业务打印模板绑定服务：远端优先（/xslmes/printBizTemplateBind），本地缓存供离线查看；
/// 收到 PRINT_BIZ_TEMPLATE_BIND_CHANGED 推送时发布 PrintBizTemplateBindChangedEvent。
/// 本地缓存路径：{LocalAppData}/VELVERO.Admin/sync-cache/print-biz-template-bind-cache.json
/// </summary>
public class PrintBizTemplateBindService : PrintRemoteCache<PrintBizTemplateBind>, IPrintBizTemplateBindService, ISingletonDependency
{
    private readonly IEventAggregator _eventAggregator;

    public PrintBizTemplateBindService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator,
        ILoggerService logger)
        : base(httpClientFactory, configuration, networkMonitor, logger, "printBizTemplateBind", "print-biz-template-bind-cache.json", "业务打印绑定")
    {
        _eventAggregator = eventAggregator;
        // OnRemoteCommand runs on a background thread, not on the thread that published the remote
        // command.
        _eventAggregator.GetEvent<RemoteCommandReceivedEvent>().Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);
    }

    public IReadOnlyList<PrintBizTemplateBind> GetCached() => CachedSnapshot();

    public async Task<IReadOnlyList<PrintBizTemplateBind>> RefreshCacheAsync() => await RefreshFromRemoteAsync().ConfigureAwait(false);

    /// <summary>
    /// If the remote lookup yields null, the cached entry with exactly the same id is returned
    /// instead.
    /// </summary>
    public async Task<PrintBizTemplateBind?> GetByIdAsync(string id)
        => await QueryRemoteByIdAsync(id).ConfigureAwait(false)
           ?? CachedSnapshot().FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Only a cmd equal to PRINT_BIZ_TEMPLATE_BIND_CHANGED, ignoring case, becomes an event;
    /// anything else returns silently. Errors are logged and swallowed, including a non-string cmd,
    /// which makes GetString throw.
    /// </summary>
    private void OnRemoteCommand(RemoteCommandPayload payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload.CommandJson ?? "{}");
            var root = doc.RootElement;
            if (!root.TryGetProperty("cmd", out var cmd)
                || !string.Equals(cmd.GetString(), "PRINT_BIZ_TEMPLATE_BIND_CHANGED", StringComparison.OrdinalIgnoreCase))
                return;

            var signal = new PrintBizTemplateBindChangedPayload
            {
                Action = root.TryGetProperty("action", out var actionEl) && actionEl.ValueKind == JsonValueKind.String ? actionEl.GetString() ?? string.Empty : string.Empty,
                BindId = root.TryGetProperty("bindId", out var bindIdEl) && bindIdEl.ValueKind == JsonValueKind.String ? bindIdEl.GetString() : null
            };
            _logger.Information($"收到业务打印绑定变更信号: action={signal.Action}, bindId={signal.BindId}");
            _eventAggregator.GetEvent<PrintBizTemplateBindChangedEvent>().Publish(signal);
        }
        catch (Exception ex)
        {
            _logger.Warning($"处理业务打印绑定变更信号失败: {ex.Message}");
        }
    }
}
