/*
 * Customer master data backed by the shared MesMasterDataService base, configured for the
 * mesXslCustomer resource with push-on-reconnect enabled. PageAsync turns the four optional
 * filters into one predicate and hands paging to PageCoreAsync. It wraps the records and total in
 * a CustomerPageResult that carries the requested page number and size. Change notices go out as
 * CustomerChangedEvent, whether from the base class through PublishChanged or from a remote
 * MES_CUSTOMER_CHANGED command. Those remote commands only republish the event; they do not fetch
 * data here.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.MasterData;

namespace VELVERO.Admin.Services.Service.Customer;

/// <summary>
/// 客户服务（/xslmes/mesXslCustomer）：远端优先 + 本地缓存 + 离线待推送队列，网络恢复后自行推送。
/// 客户没有同步协调器，远程命令 MES_CUSTOMER_CHANGED 由本服务转发为 CustomerChangedEvent。
/// </summary>
public class CustomerService : MesMasterDataService<MesXslCustomer>, ICustomerService, ISingletonDependency
{
    private readonly ILoggerService _logger;

    public CustomerService(IHttpClientFactory httpClientFactory, IConfiguration configuration, INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator, ILoggerService logger)
        : base(httpClientFactory, configuration, networkMonitor, eventAggregator, logger, "mesXslCustomer", "客户", "customer", pushOnReconnect: true)
    {
        _logger = logger;
        // Handled on a background thread so the publisher is not blocked.
        eventAggregator.GetEvent<RemoteCommandReceivedEvent>().Subscribe(OnRemoteCommand, ThreadOption.BackgroundThread);
    }

    public async Task<CustomerPageResult> PageAsync(int pageNo, int pageSize, string? customerCode = null, string? customerName = null,
        string? status = null, string? customerRegion = null, CancellationToken ct = default)
    {
        // A record matches only when all four conditions hold.
        var (records, total) = await PageCoreAsync(pageNo, pageSize, v => Like(v.CustomerCode, customerCode) && Like(v.CustomerName, customerName)
            && Is(v.Status, status) && Is(v.CustomerRegion, customerRegion), ct).ConfigureAwait(false);
        // The page number and size echo the request; the total comes from PageCoreAsync.
        return new CustomerPageResult(records, total, pageNo, pageSize);
    }

    /// <summary>
    /// Routes the base class's change notices to the customer-specific event type.
    /// </summary>
    protected override void PublishChanged(string action, string? id)
        => EventAggregator.GetEvent<CustomerChangedEvent>().Publish(new CustomerChangedPayload { Action = action, CustomerId = id });

    private void OnRemoteCommand(RemoteCommandPayload payload)
    {
        try
        {
            // Empty commands are dropped before parsing.
            if (string.IsNullOrWhiteSpace(payload.CommandJson)) return;
            using var doc = JsonDocument.Parse(payload.CommandJson);
            // A missing cmd or a different command name ends handling; the match is
            // case-insensitive.
            if (!doc.RootElement.TryGetProperty("cmd", out var cmdElement)
                || !string.Equals(cmdElement.GetString(), "MES_CUSTOMER_CHANGED", StringComparison.OrdinalIgnoreCase)) return;

            doc.RootElement.TryGetProperty("action", out var actionElement);
            doc.RootElement.TryGetProperty("customerId", out var customerIdElement);
            var action = actionElement.ValueKind == JsonValueKind.String ? actionElement.GetString() ?? string.Empty : string.Empty;
            // A missing or non-string customerId becomes null; the action falls back to an empty
            // string.
            var customerId = customerIdElement.ValueKind == JsonValueKind.String ? customerIdElement.GetString() : null;
            _logger.Information($"收到客户变更信号: action={action}, customerId={customerId}");
            // This only republishes the change; any refresh is left to the event's subscribers.
            PublishChanged(action, customerId);
        }
        catch (Exception ex)
        {
            // Parse errors are logged and swallowed, so the subscription stays alive.
            _logger.Warning($"处理客户变更信号失败: {ex.Message}");
        }
    }
}
