/*
 * Tests the weighbill services against the in-process backend: list filters over the seeded bills,
 * add, edit and delete reaching the backend store and its change broadcast, the two-weighing flow
 * on the operation page, the recent bills for a plate, and an offline save pushed after reconnect.
 * The list queries go through ListPageAsync, while the operation-page and picker queries use the
 * other PageAsync overloads with named arguments.
 */
extern alias backend;
using backend::JeecgBackend;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using Xunit;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;
using ScadaSyncHub = backend::JeecgBackend.Realtime.ScadaSyncHub;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 磅单：列表筛选与增改删、称重操作页的两次过磅、车牌的近期磅单、离线保存与重连推送（对着本机的 JeecgBoot 替身）
/// </summary>
public class WeightRecordTests
{
    [Fact]
    public async Task List_FiltersSeededBills_AndAddEditDeleteReachTheBackendAndItsChangeMessage()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<IWeightRecordService>();
        var changes = new List<string>();
        host.Resolve<IEventAggregator>().GetEvent<MesXslWeightRecordChangedEvent>().Subscribe(p => { lock (changes) changes.Add(p.Action); });
        host.StartSyncServices();

        // Each filter is a partial text match on one field; the bill number filter "20260110"
        // matches two seeded bills.
        Assert.Equal(2, (await ListPageAsync(service, billNo: "20260110")).Total);
        Assert.Equal("BD202601100002", Assert.Single((await ListPageAsync(service, plate: "E678")).Records).BillNo);
        Assert.Equal(2, (await ListPageAsync(service, direction: "1", driver: "王")).Total);
        Assert.Equal("苏E12345", Assert.Single((await ListPageAsync(service, material: "天然")).Records).PlateNumber);

        // 编辑对话框：新增（毛重、皮重），再改司机，最后删除
        await SyncStartTests.WaitUntilAsync(() => backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);
        Assert.True(await service.AddAsync(new MesXslWeightRecord
        {
            WeighDate = DateTime.Today, InoutDirection = "1", MaterialType = "1", PlateNumber = "苏E20001",
            GrossWeight = 30000, TareWeight = 12000, NetWeight = 18000, DriverName = "赵师傅"
        }));
        var added = Assert.Single((await ListPageAsync(service, plate: "苏E20001")).Records);
        // The bill number is generated on save and starts with "BD" followed by today's date as
        // yyyyMMdd.
        Assert.StartsWith("BD" + DateTime.Today.ToString("yyyyMMdd"), added.BillNo);
        // A bill saved with both gross and tare weight gets bill type "2"; the operation-page test
        // shows a gross-only bill gets "1".
        Assert.Equal("2", added.BillType);
        Assert.NotNull(added.CreateTime);
        await SyncStartTests.WaitUntilAsync(() => { lock (changes) return changes.Contains("add"); });
        lock (changes) Assert.Contains("add", changes);

        added.DriverName = "钱师傅";
        Assert.True(await service.EditAsync(added));
        // The edit is checked on the backend store row, not only locally.
        Assert.Equal("钱师傅", backend.Services.GetRequiredService<JeecgStore>().WeightRecords.Find(added.Id)!.DriverName);

        Assert.True(await service.DeleteAsync(added.Id!));
        Assert.Empty((await ListPageAsync(service, plate: "苏E20001")).Records);
        Assert.Null(backend.Services.GetRequiredService<JeecgStore>().WeightRecords.Find(added.Id));
    }

    [Fact]
    public async Task OperationPage_VehicleMatchedByPlate_GrossThenTare_CompletesTheBillWithNetWeightAndMixerMaterials_ForTheEntryPicker()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<IWeightRecordService>();

        // 车牌匹配车辆档案（操作页 LookupVehicleByPlateAsync 的调用）：供应商车辆带出司机与发货单位
        var vehicle = Assert.Single((await host.Resolve<IVehicleService>().PageAsync(pageNo: 1, pageSize: 1, plateNumber: "苏E12345", vehicleBelong: null, status: null)).Records);
        Assert.Equal(("2", "王师傅", "华盛橡胶"), (vehicle.VehicleBelong, vehicle.DriverName, vehicle.SupplierShortName));

        // 第一次过磅（进厂采毛重），选了两种密炼物料
        Assert.True(await service.AddAsync(new MesXslWeightRecord
        {
            WeighDate = DateTime.Today, InoutDirection = "1", PlateNumber = vehicle.PlateNumber, SenderUnit = vehicle.SupplierShortName, ReceiverUnit = "VELVERO 密炼工厂",
            GrossWeight = 36000.5, DriverName = vehicle.DriverName, MixerMaterialIds = "m1；m2", MixerMaterialNames = "天然橡胶；炭黑N330", MaterialType = "1"
        }));
        // The plate already has seeded bills, so the first weighing is picked out by its gross
        // weight.
        var first = (await service.PageAsync(pageNo: 1, pageSize: 100, orderBy: null, plateNumber: "苏E12345",
            inoutDirection: null, startDate: null, endDate: null)).Records.Single(r => r.GrossWeight == 36000.5);
        Assert.Equal("1", first.BillType);

        // 第二次过磅：带入该单补皮重（操作页自己算净重，服务端以毛重 − 皮重为准）
        Assert.True(await service.EditAsync(new MesXslWeightRecord
        {
            Id = first.Id, BillNo = first.BillNo, WeighDate = first.WeighDate, InoutDirection = "1", PlateNumber = first.PlateNumber, SenderUnit = first.SenderUnit,
            ReceiverUnit = first.ReceiverUnit, GrossWeight = 36000.5, TareWeight = 15000, NetWeight = 21000.5, DriverName = first.DriverName,
            MixerMaterialIds = first.MixerMaterialIds, MixerMaterialNames = first.MixerMaterialNames, MaterialType = "1"
        }));

        // The picker's query by bill number with isDeliveryNo "1"; it finds the completed bill
        // with type "2".
        var picked = Assert.Single((await service.PageAsync(pageNum: 1, pageSize: 200, billNo: first.BillNo, plateNumber: null, isDeliveryNo: "1")).Records);
        Assert.Equal("2", picked.BillType);
        Assert.Equal(21000.5, picked.NetWeight);
        Assert.Equal("天然橡胶；炭黑N330", picked.MixerMaterialNames);
        Assert.Equal("m1；m2", picked.MixerMaterialIds);
        Assert.Equal(("王师傅", "华盛橡胶"), (picked.DriverName, picked.SenderUnit));
    }

    [Fact]
    public async Task RecentRecordsOfAPlate_AreThatPlatesBills_NewestFirst()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<IWeightRecordService>();
        // Adds a new bill with tare only for a plate that already has one seeded bill.
        await service.AddAsync(new MesXslWeightRecord { WeighDate = DateTime.Today, InoutDirection = "2", PlateNumber = "苏E67890", TareWeight = 14000 });

        var recent = (await service.PageAsync(pageNo: 1, pageSize: 100, orderBy: null, plateNumber: "苏E67890",
            inoutDirection: null, startDate: null, endDate: null)).Records;

        // The new tare (14000) comes before the seeded one (14800), so the list is newest first
        // and holds only this plate's bills.
        Assert.Equal(new double?[] { 14000, 14800 }, recent.Select(r => r.TareWeight));
    }

    [Fact]
    public async Task OfflineSave_IsQueuedWithALocalId_AndPushedWhenTheBackendComesBack()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        using var host = new TestHost(settings);
        var service = host.Resolve<IWeightRecordService>();
        host.StartSyncServices();

        // Waits until the monitor reports offline, so the save below is stored locally instead of
        // sent.
        var baseUrl = await host.StopBackendAsync(backend);
        Assert.True(await service.AddAsync(new MesXslWeightRecord { WeighDate = DateTime.Today, InoutDirection = "1", PlateNumber = "苏E40001", GrossWeight = 33000 }));
        // A bill saved offline gets an id starting with "local-" until it is pushed.
        Assert.StartsWith("local-", Assert.Single((await ListPageAsync(service, plate: "苏E40001")).Records).Id);

        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        var store = restarted.Services.GetRequiredService<JeecgStore>();
        // Waits for exactly one backend row for the plate, so a repeated push would fail the
        // check.
        await SyncStartTests.WaitUntilAsync(() => store.WeightRecords.Where(r => r.PlateNumber == "苏E40001").Count == 1);
        var pushed = Assert.Single(store.WeightRecords.Where(r => r.PlateNumber == "苏E40001"));
        // Gross weight only, so the pushed bill has type "1".
        Assert.Equal("1", pushed.BillType);
    }

    /// <summary>磅单列表页的查询（筛选条件均为可空字符串）</summary>
    private static Task<WeightRecordPageResult> ListPageAsync(IWeightRecordService service, string? billNo = null, string? plate = null,
        string? direction = null, string? driver = null, string? material = null)
        => service.PageAsync(1, 20, billNo, plate, direction, driver, material);
}
