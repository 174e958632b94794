/*
 * Offers three PageAsync overloads for weight records. They differ only in the filter they build
 * and in whether they pass a sort field, and all of them go through QueryAsync into the shared
 * master-data paging. QueryAsync turns an optional property name into a reflection-based sort key.
 * The class also sets pushOnReconnect to true, turns on the empty-anchor check and publishes its
 * own change event.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.MasterData;

namespace VELVERO.Admin.Services.Service.WeightRecord;

/// <summary>
/// 磅单服务（/xslmes/mesXslWeightRecord）：远端优先 + 本地缓存 + 离线待推送队列，网络恢复后自行推送。
/// 保存成功后以服务端返回的磅单（正式 Id、单号）更新缓存。PageAsync 的三种形式共用一个查询
/// </summary>
public class WeightRecordService : MesMasterDataService<MesXslWeightRecord>, IWeightRecordService, ISingletonDependency
{
    public WeightRecordService(IHttpClientFactory httpClientFactory, IConfiguration configuration, INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator, ILoggerService logger)
        : base(httpClientFactory, configuration, networkMonitor, eventAggregator, logger, "mesXslWeightRecord", "磅单", "weight-record", pushOnReconnect: true)
    {
    }

    /// <summary>磅单新增后 updateTime 为空（第二次过磅即修改这样的单），空锚点也要比对</summary>
    protected override bool CheckEmptyAnchor => true;

    public Task<WeightRecordPageResult> PageAsync(int pageNo, int pageSize, string? billNo, string? plateNumber,
        string? inoutDirection, string? driverName, string? mixerMaterialName, CancellationToken ct = default)
        => QueryAsync(pageNo, pageSize, r => Like(r.BillNo, billNo) && Like(r.PlateNumber, plateNumber) && Is(r.InoutDirection, inoutDirection)
            && Like(r.DriverName, driverName) && Like(r.MixerMaterialNames, mixerMaterialName), null, ct);

    public Task<WeightRecordPageResult> PageAsync(int pageNo, int pageSize, string? orderBy, string? plateNumber,
        string? inoutDirection, DateTime? startDate, DateTime? endDate, CancellationToken ct = default)
        => QueryAsync(pageNo, pageSize, r => Like(r.PlateNumber, plateNumber) && Is(r.InoutDirection, inoutDirection)
            && (startDate == null || r.WeighDate?.Date >= startDate.Value.Date)
            && (endDate == null || r.WeighDate?.Date <= endDate.Value.Date), orderBy, ct);

    public Task<WeightRecordPageResult> PageAsync(int pageNum, int pageSize, string? billNo, string? plateNumber,
        string? isDeliveryNo, CancellationToken ct = default)
        => QueryAsync(pageNum, pageSize, r => Like(r.BillNo, billNo) && Like(r.PlateNumber, plateNumber)
            && (isDeliveryNo != "1" || (r.InoutDirection == "1" && r.BillType == "2" && !string.IsNullOrWhiteSpace(r.BillNo))), null, ct);

    /// <param name="orderBy">排序字段（属性名，倒序）；为空或不存在时按创建时间倒序</param>
    private async Task<WeightRecordPageResult> QueryAsync(int pageNo, int pageSize, Func<MesXslWeightRecord, bool> filter, string? orderBy, CancellationToken ct)
    {
        // The name is matched case-insensitively among public instance properties, so "weighdate"
        // finds WeighDate. An unknown or blank name leaves the sort key null.
        var property = string.IsNullOrWhiteSpace(orderBy) ? null
            : typeof(MesXslWeightRecord).GetProperty(orderBy.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        // The lambda captures the PropertyInfo and reads the value by reflection for each record
        // that PageCoreAsync orders.
        var (records, total) = await PageCoreAsync(pageNo, pageSize, filter, ct, property == null ? null : r => property.GetValue(r)).ConfigureAwait(false);
        return new WeightRecordPageResult(records, total, pageNo, pageSize);
    }

    /// <summary>
    /// Forwards the action and id unchanged to the weight record change event.
    /// </summary>
    protected override void PublishChanged(string action, string? id)
        => EventAggregator.GetEvent<MesXslWeightRecordChangedEvent>().Publish(new MesXslWeightRecordChangedPayload { Action = action, WeightRecordId = id });
}
