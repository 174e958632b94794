/*
 * Adds the supplier list's paged, filtered query and its change event on top of the shared
 * master-data service. That service handles the remote calls, the local cache and the offline
 * queue. Passing pushOnReconnect false leaves pending offline changes for an outside caller to
 * push. PageAsync combines the optional search fields into one record filter and wraps the page it
 * gets back with the paging inputs.
 */
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.MasterData;

namespace VELVERO.Admin.Services.Service.Supplier;

/// <summary>
/// 供应商服务（/xslmes/mesXslSupplier）：远端优先 + 本地缓存 + 离线待推送队列。
/// 网络恢复后的推送由 SupplierSyncCoordinator 调用 PushPendingOnReconnectAsync，本服务不自行推送。
/// </summary>
public class SupplierService : MesMasterDataService<MesXslSupplier>, ISupplierService, ISingletonDependency
{
    public SupplierService(IHttpClientFactory httpClientFactory, IConfiguration configuration, INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator, ILoggerService logger)
        : base(httpClientFactory, configuration, networkMonitor, eventAggregator, logger, "mesXslSupplier", "供应商", "supplier", pushOnReconnect: false)
    {
    }

    public async Task<SupplierPageResult> PageAsync(int pageNo, int pageSize, string? supplierCode = null, string? supplierName = null,
        string? supplierShortName = null, string? erpCode = null, string? status = null, CancellationToken ct = default)
    {
        // A record is kept only when all five conditions hold. Code, name, short name and ERP code
        // use Like, while status uses Is.
        var (records, total) = await PageCoreAsync(pageNo, pageSize, v => Like(v.SupplierCode, supplierCode) && Like(v.SupplierName, supplierName)
            && Like(v.SupplierShortName, supplierShortName) && Like(v.ErpCode, erpCode) && Is(v.Status, status), ct).ConfigureAwait(false);
        // pageNo and pageSize are echoed as passed, next to the records and total that
        // PageCoreAsync returns.
        return new SupplierPageResult(records, total, pageNo, pageSize);
    }

    /// <summary>
    /// Maps the base class's change notification onto the supplier event, passing the action and id
    /// through unchanged.
    /// </summary>
    protected override void PublishChanged(string action, string? id)
        => EventAggregator.GetEvent<SupplierChangedEvent>().Publish(new SupplierChangedPayload { Action = action, SupplierId = id });
}
