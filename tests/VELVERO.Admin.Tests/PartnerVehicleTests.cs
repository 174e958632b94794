/*
 * Drives the supplier, customer and vehicle services the way the view models call them, against a
 * backend host that TestHost.StartBackendAsync starts in process and whose address it places in
 * the returned settings. The CRUD tests page with filters, add, edit, change status and delete in
 * sequence, each step reading back what the one before wrote. The remaining tests cover version
 * checks on vehicle edits, offline queuing with a push once the backend returns, queued supplier
 * changes surviving a pull, and backend changes reaching the Prism changed events through the sync
 * services that StartSyncServices starts.
 */
extern alias backend;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using Xunit;
using JeecgBackendHost = backend::JeecgBackend.JeecgBackendHost;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;
using ScadaSyncHub = backend::JeecgBackend.Realtime.ScadaSyncHub;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 供应商、客户、车辆：服务按视图模型的调用方式对着 JeecgBoot 替身（增删改查、离线推送、变更事件、车辆版本）
/// </summary>
public class PartnerVehicleTests
{
    [Fact]
    public async Task Suppliers_PageWithFilters_Add_Edit_ToggleStatus_Delete()
    {
        // Returns the running backend and the configuration that points the client at it; the host
        // must be built from these settings.
        var (backend, settings) = await TestHost.StartBackendAsync();
        // The discard variable still disposes the backend when the test ends.
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<ISupplierService>();

        // With the other filters null, the last argument alone narrows the seeded suppliers to
        // two.
        Assert.Equal(2, (await service.PageAsync(1, 20, null, null, null, null, "0")).Total);
        Assert.True(await service.AddAsync(new MesXslSupplier { SupplierCode = "GYS100", SupplierName = "测试供应商", Status = "0" }));
        // Filtering by the new code finds exactly the added row, which now carries the Id that the
        // later calls need.
        var added = Assert.Single((await service.PageAsync(1, 20, "GYS100", null, null, null, null)).Records);
        added.SupplierShortName = "测试";
        Assert.True(await service.EditAsync(added));
        Assert.True(await service.UpdateStatusAsync(added.Id!, "1"));
        var saved = await service.GetByIdAsync(added.Id!);
        // Comparing a tuple checks the edited short name and the new status in one assert.
        Assert.Equal(("测试", "1"), (saved!.SupplierShortName, saved.Status));
        Assert.True(await service.DeleteAsync(added.Id!));
        // After the delete the same code filter returns a total of zero.
        Assert.Equal(0, (await service.PageAsync(1, 20, "GYS100", null, null, null, null)).Total);
    }

    [Fact]
    public async Task Customers_PageWithFilters_Add_Edit_ToggleStatus_Delete()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<ICustomerService>();

        // The last two filter arguments together leave a single seeded customer.
        Assert.Equal("KH002", Assert.Single((await service.PageAsync(1, 20, null, null, "0", "2")).Records).CustomerCode);
        Assert.True(await service.AddAsync(new MesXslCustomer { CustomerCode = "KH100", CustomerName = "测试客户", Status = "0" }));
        var added = Assert.Single((await service.PageAsync(1, 200, null, "测试客户", null, null)).Records);
        added.CustomerRegion = "1";
        Assert.True(await service.EditAsync(added));
        Assert.True(await service.UpdateStatusAsync(added.Id!, "1"));
        var saved = await service.GetByIdAsync(added.Id!);
        Assert.Equal(("1", "1"), (saved!.CustomerRegion, saved.Status));
        Assert.True(await service.DeleteAsync(added.Id!));
        // A deleted customer reads back as null rather than throwing.
        Assert.Null(await service.GetByIdAsync(added.Id!));
    }

    [Fact]
    public async Task Vehicles_PageWithFilters_Add_Edit_ToggleStatus_Delete()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<IVehicleService>();

        // The partial plate plus the belong and status filters match one seeded vehicle.
        Assert.Equal("苏E12345", Assert.Single((await service.PageAsync(1, 20, "苏E", "2", "0")).Records).PlateNumber);
        Assert.True(await service.AddAsync(new MesXslVehicle { PlateNumber = "苏B99999", VehicleBelong = "1", Status = "0" }));
        var added = Assert.Single((await service.PageAsync(pageNo: 1, pageSize: 1, plateNumber: "苏B99999", vehicleBelong: null, status: null)).Records);
        // The service fills VehicleBelongText from the VehicleBelong code "1" set on add.
        Assert.Equal("客户", added.VehicleBelongText);
        added.DriverName = "孙师傅";
        Assert.True(await service.EditAsync(added));
        Assert.True(await service.UpdateStatusAsync(added.Id!, "1"));
        var saved = await service.GetByIdAsync(added.Id!);
        Assert.Equal(("孙师傅", "1"), (saved!.DriverName, saved.Status));
        Assert.True(await service.DeleteAsync(added.Id!));
        Assert.Equal(0, (await service.PageAsync(1, 20, "苏B99999", null, null)).Total);
    }

    [Fact]
    public async Task VehicleEdit_WithStaleVersion_IsRefused()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var service = host.Resolve<IVehicleService>();
        // A seeded vehicle; the object read here keeps the version it had at read time.
        var vehicle = (await service.GetByIdAsync("1500000000000000201"))!;

        vehicle.DriverName = "第一次";
        // The first edit succeeds and moves the backend's version on.
        Assert.True(await service.EditAsync(vehicle));
        vehicle.DriverName = "第二次";
        // The same object still holds the old version, so the second edit is refused as stale.
        Assert.False(await service.EditAsync(vehicle));
        // The refused edit left the first value in place.
        Assert.Equal("第一次", (await service.GetByIdAsync(vehicle.Id!))!.DriverName);
    }

    [Fact]
    public async Task OfflineChanges_AreQueued_AndPushedOnReconnect()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // A one-second probe lets the client notice the restarted backend quickly.
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        // The backend is not disposed by a using here because the test stops it itself.
        using var host = new TestHost(settings);
        var pushed = new List<string>();
        // Subscribed before sync starts so no report is missed; the handler runs off the test
        // thread, hence the lock.
        host.Resolve<IEventAggregator>().GetEvent<SyncConflictEvent>().Subscribe(p => { lock (pushed) pushed.Add(p.EntityName); });
        host.StartSyncServices();
        var suppliers = host.Resolve<ISupplierService>();
        var customers = host.Resolve<ICustomerService>();
        var vehicles = host.Resolve<IVehicleService>();
        // Read while online so the later edit carries the version seen before going offline.
        var vehicle = (await vehicles.GetByIdAsync("1500000000000000201"))!;

        // Returns the base URL so the backend can be restarted at the same address.
        var baseUrl = await host.StopBackendAsync(backend);
        // While offline each call still reports success because the change is queued.
        Assert.True(await suppliers.AddAsync(new MesXslSupplier { SupplierCode = "GYS900", SupplierName = "离线供应商" }));
        Assert.True(await customers.UpdateStatusAsync("1500000000000000101", "1"));
        vehicle.DriverName = "离线司机";
        Assert.True(await vehicles.EditAsync(vehicle));
        // The queued supplier is already visible to local paging before any push.
        Assert.Equal(1, (await suppliers.PageAsync(1, 20, "GYS900", null, null, null, null)).Total);

        // Same address as before, so the probe finds the backend again and the queue is pushed.
        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        // One report per entity is expected, so the wait is on three distinct names.
        await SyncStartTests.WaitUntilAsync(() => { lock (pushed) return pushed.Distinct().Count() == 3; });
        var store = restarted.Services.GetRequiredService<JeecgStore>();
        Assert.Single(store.Suppliers.Where(s => s.SupplierCode == "GYS900"));
        Assert.Equal("1", store.Customers.Find("1500000000000000101")!.Status);
        // The offline driver name arrived and the version is 2, showing the queued edit was
        // applied once.
        Assert.Equal(("离线司机", 2), (store.Vehicles.Find(vehicle.Id)!.DriverName, store.Vehicles.Find(vehicle.Id)!.Version));
        // Ordinal ordering makes the comparison independent of the order the pushes finished in.
        lock (pushed) Assert.Equal(new[] { "供应商", "客户", "车辆" }, pushed.Distinct().Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task SupplierChangesQueuedOffline_SurviveAnOnlinePull_AndReplayWithoutFalseConflicts()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        // A one-hour probe keeps the monitor reporting online for the whole test, so the failures
        // below come from the requests themselves.
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "3600";
        using var host = new TestHost(settings);
        var store = backend.Services.GetRequiredService<JeecgStore>();
        // Gives both seeded suppliers a fixed UpdateTime before the client pulls them.
        foreach (var id in new[] { "1500000000000000001", "1500000000000000002" })
            store.Suppliers.Update(id, s => s with { UpdateTime = new DateTime(2026, 1, 8, 9, 0, 0) });
        // The subscription goes in before the service is resolved so the first "pull" event cannot
        // be missed; the wait gives up after ten seconds.
        var pulled = new TaskCompletionSource();
        host.Resolve<IEventAggregator>().GetEvent<SupplierChangedEvent>().Subscribe(p => { if (p.Action == "pull") pulled.TrySetResult(); });
        var suppliers = host.Resolve<ISupplierService>();
        await pulled.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // 网络监测仍算在线，请求失败转离线入队
        var config = host.Resolve<IConfiguration>();
        var baseUrl = config["JeecgIntegration:BaseUrl"];
        // Requests made after this change fail against this loopback port while the monitor still
        // reports online, so each change is queued.
        config["JeecgIntegration:BaseUrl"] = "http://127.0.0.1:9/jeecg-boot";
        Assert.True(await suppliers.AddAsync(new MesXslSupplier { SupplierCode = "GYS900", SupplierName = "离线供应商" }));
        Assert.True(await suppliers.UpdateStatusAsync("1500000000000000001", "1"));
        var first = (await suppliers.GetByIdAsync("1500000000000000001"))!;
        first.SupplierShortName = "离线简称";
        Assert.True(await suppliers.EditAsync(first));
        var second = (await suppliers.GetByIdAsync("1500000000000000002"))!;
        second.SupplierShortName = "改后删除";
        Assert.True(await suppliers.EditAsync(second));
        // The second supplier is edited and then deleted while queued; only the delete should
        // survive the replay.
        Assert.True(await suppliers.DeleteAsync(second.Id!));

        // Restoring the URL lets the next calls reach the backend again, while the queue is still
        // unpushed.
        config["JeecgIntegration:BaseUrl"] = baseUrl;
        var added = Assert.Single((await suppliers.PageAsync(1, 20, "GYS900", null, null, null, null)).Records);
        // Changing the status of the still-queued added supplier online must not be lost when the
        // queue replays.
        Assert.True(await suppliers.UpdateStatusAsync(added.Id!, "1"));
        Assert.Equal("1", (await suppliers.GetByIdAsync(added.Id!))!.Status);

        // Replays the queue explicitly instead of waiting for the monitor.
        await suppliers.PushPendingOnReconnectAsync();
        var edited = store.Suppliers.Find("1500000000000000001")!;
        // The status change and the offline edit of the same supplier both landed.
        Assert.Equal(("1", "离线简称"), (edited.Status, edited.SupplierShortName));
        Assert.Null(store.Suppliers.Find("1500000000000000002"));
        // The added supplier exists once and keeps the status set after reconnecting.
        Assert.Equal("1", Assert.Single(store.Suppliers.Where(s => s.SupplierCode == "GYS900")).Status);
    }

    [Fact]
    public async Task BackendChange_ReachesEachListThroughItsChangedEvent()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var events = new List<string>();
        // Handlers may run off the test thread, so every write is locked.
        void Record(string e) { lock (events) events.Add(e); }
        var ea = host.Resolve<IEventAggregator>();
        // Each event is recorded as "action:id" so one list can hold all three kinds.
        ea.GetEvent<SupplierChangedEvent>().Subscribe(p => Record($"{p.Action}:{p.SupplierId}"));
        ea.GetEvent<CustomerChangedEvent>().Subscribe(p => Record($"{p.Action}:{p.CustomerId}"));
        ea.GetEvent<VehicleChangedEvent>().Subscribe(p => Record($"{p.Action}:{p.VehicleId}"));
        host.StartSyncServices();
        var customers = host.Resolve<ICustomerService>();
        // Backend changes reach the client only after it has joined the hub, so the test waits for
        // a connection.
        await SyncStartTests.WaitUntilAsync(() => backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);

        var store = backend.Services.GetRequiredService<JeecgStore>();
        // Editing the backend store directly should produce an "edit" event for each entity.
        store.Suppliers.Update("1500000000000000001", s => s with { SupplierShortName = "华盛" });
        store.Customers.Update("1500000000000000101", c => c with { CustomerShortName = "苏轮" });
        store.Vehicles.Update("1500000000000000201", v => v with { DriverName = "赵师傅" });
        // A remote command carries only the supplier id, so its event has an empty action and is
        // recorded as ":id".
        ea.GetEvent<RemoteCommandReceivedEvent>().Publish(new RemoteCommandPayload { CommandJson = "{\"cmd\":\"MES_SUPPLIER_CHANGED\",\"supplierId\":\"1500000000000000002\"}" });
        var expected = new[] { "edit:1500000000000000001", "edit:1500000000000000101", "edit:1500000000000000201", ":1500000000000000002" };
        await SyncStartTests.WaitUntilAsync(() => { lock (events) return expected.All(events.Contains); });
        // Assert.Subset takes the superset first: every expected entry must have occurred, and
        // extra events are allowed.
        lock (events) Assert.Subset(events.ToHashSet(), expected.ToHashSet());
        // The customer read afterwards returns the backend's new short name.
        Assert.Equal("苏轮", (await customers.GetByIdAsync("1500000000000000101"))!.CustomerShortName);
    }
}
