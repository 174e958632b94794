/*
 * Adds the vehicle list's paged, filtered query and its change event on top of the shared
 * master-data service. pushOnReconnect is true, so the base service is asked to push queued
 * offline changes itself. PageAsync combines the optional plate, owner and status filters into one
 * record predicate.
 */
using Microsoft.Extensions.Configuration;
using Prism.Events;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.MasterData;

namespace VELVERO.Admin.Services.Service.Vehicle;

/// <summary>
/// 车辆服务（/xslmes/mesXslVehicle）：远端优先 + 本地缓存 + 离线待推送队列，网络恢复后自行推送。
/// 编辑原样带回 version，服务端版本不一致时拒绝（“已被他人修改”）。
/// </summary>
public class VehicleService : MesMasterDataService<MesXslVehicle>, IVehicleService, ISingletonDependency
{
    public VehicleService(IHttpClientFactory httpClientFactory, IConfiguration configuration, INetworkMonitor networkMonitor,
        IEventAggregator eventAggregator, ILoggerService logger)
        : base(httpClientFactory, configuration, networkMonitor, eventAggregator, logger, "mesXslVehicle", "车辆", "vehicle", pushOnReconnect: true)
    {
    }

    public async Task<VehiclePageResult> PageAsync(int pageNo, int pageSize, string? plateNumber = null, string? vehicleBelong = null,
        string? status = null, CancellationToken ct = default)
    {
        // Plate number goes through Like, while owner and status go through Is. All three
        // conditions must hold.
        var (records, total) = await PageCoreAsync(pageNo, pageSize,
            v => Like(v.PlateNumber, plateNumber) && Is(v.VehicleBelong, vehicleBelong) && Is(v.Status, status), ct).ConfigureAwait(false);
        return new VehiclePageResult(records, total, pageNo, pageSize);
    }

    /// <summary>
    /// Forwards the action and id unchanged to the vehicle change event.
    /// </summary>
    protected override void PublishChanged(string action, string? id)
        => EventAggregator.GetEvent<VehicleChangedEvent>().Publish(new VehicleChangedPayload { Action = action, VehicleId = id });
}
