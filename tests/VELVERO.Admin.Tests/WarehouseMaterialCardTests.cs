/*
 * Tests warehouse areas, warehouse options, mixer materials and raw material cards by calling the
 * services the way the view models do, against the in-process backend. Online tests check paging
 * filters, code checks, add, edit, status and delete against the backend store and the change
 * events broadcast back. The offline tests make changes while the backend is down, restart it at
 * the same address, and check the SyncConflictEvent report and the final backend rows: edits to
 * the same record are merged, records added and deleted offline never reach the backend, and a
 * newer backend copy wins a conflict.
 */
extern alias backend;
using System.Text.Json.Nodes;
using backend::JeecgBackend;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.Category;
using Xunit;
using static VELVERO.Admin.Tests.SyncStartTests;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;
using ScadaSyncHub = backend::JeecgBackend.Realtime.ScadaSyncHub;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 库区、仓库选项、密炼物料、原材料卡片：按视图模型的调用方式对着 JeecgBoot 替身
/// </summary>
public class WarehouseMaterialCardTests
{
    /// <summary>
    /// The warehouse id used as the warehouse filter when paging areas.
    /// </summary>
    private const string RawWarehouseId = "1800000000000000001";

    [Fact]
    public async Task WarehouseAreas_FilterAddWithCodeCheckEditToggleDelete_ReachTheBackend_AndComeBackAsChangeCommands()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var changes = new List<WarehouseAreaChangedPayload>();
        host.Resolve<IEventAggregator>().GetEvent<WarehouseAreaChangedEvent>().Subscribe(p => { lock (changes) changes.Add(p); });
        host.StartSyncServices();
        // The change commands are broadcast over the realtime hub, so the client must be connected
        // before the first change or its event is lost.
        await WaitUntilAsync(() => backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);
        var areas = host.Resolve<IWarehouseAreaService>();
        var rows = backend.Services.GetRequiredService<JeecgStore>().WarehouseAreas;

        // Arguments are page, size, area code, area name, warehouse id and status; the enabled
        // areas of that warehouse come back as A02 then A01, in that order.
        var enabledRaw = await areas.PageAsync(1, 20, null, null, RawWarehouseId, "0");
        Assert.Equal(new[] { "A02", "A01" }, enabledRaw.Records.Select(a => a.AreaCode));
        // The code filter "B0" combined with status "0" matches nothing, so the two filters are
        // applied together.
        Assert.Empty((await areas.PageAsync(pageNum: 1, pageSize: 500, areaCode: "B0", areaName: null, warehouseId: null, status: "0")).Records);

        // The check returns true when the code is free; "a01" is reported taken by A01, so the
        // comparison ignores case.
        Assert.False(await areas.CheckAreaCodeAsync("a01", null));
        Assert.True(await areas.CheckAreaCodeAsync("C01", null));
        Assert.True(await areas.AddAsync(new MesXslWarehouseArea { AreaCode = "C01", AreaName = "C01", Status = "0" }));
        var added = Assert.Single((await areas.PageAsync(1, 20, "C01")).Records);
        // Passing the area's own id excludes it, so its own code counts as free when editing.
        Assert.True(await areas.CheckAreaCodeAsync("C01", added.Id));
        added.AreaName = "C区";
        Assert.True(await areas.EditAsync(added));
        // The tenant id on the backend row comes from the DefaultTenantId setting in the test
        // settings.
        Assert.Equal(("C区", 1002), (rows.Find(added.Id)!.AreaName, rows.Find(added.Id)!.TenantId));
        Assert.True(await areas.UpdateStatusAsync(added.Id!, "1"));
        Assert.Equal("1", rows.Find(added.Id)!.Status);
        Assert.True(await areas.DeleteAsync(added.Id!));
        Assert.Null(rows.Find(added.Id));

        // Collects only the actions for the added area, so broadcasts for other areas do not
        // affect the count.
        string[] Actions() { lock (changes) return changes.Where(c => c.WarehouseAreaId == added.Id).Select(c => c.Action).ToArray(); }
        // Add, edit, status and delete each produce one broadcast, four in all.
        await WaitUntilAsync(() => Actions().Length == 4);
        // 广播各自异步发出，只比较集合
        Assert.Equal(new[] { "add", "delete", "edit", "status" }, Actions().Order());
    }

    [Fact]
    public async Task WarehouseAreas_EditedOfflineAfterRestart_PushOnReconnect_AndAConflictKeepsTheNewerBackendCopy()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // A one-second probe interval makes the host notice that the backend is down and later
        // back within the wait limit.
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        var baseUrl = JeecgBackendHost.BaseUrlOf(backend);
        const string cacheFile = "VELVERO.Admin/sync-cache/warehouse-area-cache.json";
        string savedCache;
        // The first host only lists the areas so that its cache is written to disk; it is disposed
        // before the second host is built because the container is global.
        using (var before = new TestHost(settings))
        {
            await before.Resolve<IWarehouseAreaService>().PageAsync(1, 20);
            savedCache = Path.Combine(before.Folder, cacheFile);
        }

        // From here the backend is gone, so the second host starts offline.
        await backend.DisposeAsync();

        // 离线重启：库区缓存从磁盘读回（更新时间不能丢掉时分秒，否则未改动的记录也会判成冲突）
        using var host = new TestHost(settings);
        // Each host has its own GUID folder, so the saved cache is copied into the new host's
        // folder to act as the data read back after restart.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(host.Folder, cacheFile))!);
        File.Copy(savedCache, Path.Combine(host.Folder, cacheFile));
        var monitor = host.Resolve<INetworkMonitor>();
        await WaitUntilAsync(() => !monitor.IsOnline);
        var reports = new List<SyncConflictPayload>();
        host.Resolve<IEventAggregator>().GetEvent<SyncConflictEvent>().Subscribe(p => { lock (reports) reports.Add(p); });
        var areas = host.Resolve<IWarehouseAreaService>();
        // Read from the restored cache while offline; these records keep the backend ids and
        // update times.
        var cached = (await areas.PageAsync(1, 20)).Records;
        // The code check also works offline, against the cached areas.
        Assert.True(await areas.CheckAreaCodeAsync("C01", null));
        Assert.True(await areas.AddAsync(new MesXslWarehouseArea { AreaCode = "C01", AreaName = "C01", Status = "0" }));
        // Ordering by code makes the edits run A01, A02, B01, so the queued changes are built in a
        // fixed order.
        foreach (var area in cached.Where(a => a.AreaCode is "A01" or "A02" or "B01").OrderBy(a => a.AreaCode))
        {
            area.AreaName += "（改）";
            Assert.True(await areas.EditAsync(area));
        }

        // 新增的 C01 停用、误建的 C02 删掉、A01 再改一次、改过的 B01 删掉：都不能变成冲突或把临时 ID 推给后端
        Assert.True(await areas.UpdateStatusAsync(Assert.Single((await areas.PageAsync(1, 20, "C01")).Records).Id!, "1"));
        // C02 is added and deleted offline, so nothing for it should reach the backend.
        Assert.True(await areas.AddAsync(new MesXslWarehouseArea { AreaCode = "C02", AreaName = "C02", Status = "0" }));
        Assert.True(await areas.DeleteAsync(Assert.Single((await areas.PageAsync(1, 20, "C02")).Records).Id!));
        var a01 = cached.Single(a => a.AreaCode == "A01");
        a01.Remark = "再改";
        Assert.True(await areas.EditAsync(a01));
        Assert.True(await areas.DeleteAsync(cached.Single(a => a.AreaCode == "B01").Id!));

        // 后端恢复时 A02 已被别人改过
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        seed["warehouseAreas"]![1]!["updateTime"] = "2026-02-01 08:00:00";
        var seedPath = Path.Combine(host.Folder, "seed.json");
        File.WriteAllText(seedPath, seed.ToJsonString());
        // The restarted backend uses the same address and the changed seed, so the running monitor
        // reconnects and starts the push.
        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl, seedPath);
        // The push ends with one SyncConflictEvent report, so its arrival marks the end of the
        // push.
        await WaitUntilAsync(() => { lock (reports) return reports.Count > 0; });

        var report = Assert.Single(reports);
        // Net offline changes: A01 edited twice, A02 edited but newer on the backend, B01 edited
        // then deleted, C01 added then disabled, and C02 gone; the report expects 2 pushed, 1
        // conflict (A02) and 1 new record (C01).
        Assert.Equal(("库区", 2, 1, 1), (report.EntityName, report.PushedCount, report.ConflictCount, report.NewRecordsPushed));
        var rows = restarted.Services.GetRequiredService<JeecgStore>().WarehouseAreas;
        // A01 keeps both the name edit and the later remark, so the two offline edits reached the
        // backend as one record.
        Assert.Equal(("原料仓A区（改）", "再改"), (rows.Find("1810000000000000001")!.AreaName, rows.Find("1810000000000000001")!.Remark));
        // The conflict kept the backend's A02 name rather than the offline edit.
        Assert.Equal("原料仓B区", rows.Find("1810000000000000002")!.AreaName);
        Assert.Equal("1", rows.FirstOrDefault(a => a.AreaCode == "C01")?.Status);
        Assert.Null(rows.Find("1810000000000000003"));
        // Three seeded areas minus B01 plus C01 leaves 3 rows.
        Assert.Equal(3, rows.Count);
    }

    [Fact]
    public async Task WarehouseOptions_ComeFromTheBackendList()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);

        var warehouses = await host.Resolve<IWarehouseService>().GetAllAsync();

        // Sorted by id before comparing, so the order the backend returns does not matter.
        Assert.Equal(new[] { "原料仓", "成品仓" }, warehouses.OrderBy(w => w.Id).Select(w => w.WarehouseName));
    }

    [Fact]
    public async Task MixerMaterials_FilterTheSameRemotelyAndFromTheCache_UnderTheCategoryTree()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        // The mixer material category tree is read from the local category copy, which is empty
        // until this sync.
        await host.Resolve<IJeecgCategorySyncService>().SyncFromJeecgAsync();
        var mixer = host.Resolve<IMixerMaterialService>();

        var tree = await mixer.GetMaterialCategoryTreeAsync();
        Assert.Equal(new[] { "原材料", "母胶", "终炼胶" }, tree.Select(n => n.Name));
        Assert.Equal(new[] { "天然橡胶", "炭黑", "化工助剂" }, tree[0].Children.Select(n => n.Name));

        // 本地缓存为空时按服务端过滤分页，同步后按本地缓存：结果一致
        foreach (var sync in new[] { false, true })
        {
            if (sync) await mixer.SyncFromRemoteAsync();
            // "n3" matches N330 regardless of case, within the first major category.
            Assert.Equal("炭黑 N330", Assert.Single((await mixer.PageAsync(1, 20, "n3", null, null, tree[0].Id, null)).Records).MaterialName);
            var second = await mixer.PageAsync(2, 2, null, null, null, tree[0].Id, null);
            // That category holds 3 materials, so page 2 of size 2 holds one record while Total
            // stays 3.
            Assert.Equal((3L, 1), (second.Total, second.Records.Count));
            // Filters by material name and the first child of the second major category together.
            Assert.Equal("MB-01", Assert.Single((await mixer.PageAsync(1, 20, null, "母胶", null, null, tree[1].Children[0].Id)).Records).MaterialCode);
        }
    }

    [Fact]
    public async Task RawMaterialCards_FilterAddEditPriorityDelete_AndDeleteBySplitDetailIdsAfterADryRun()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var cards = host.Resolve<IRawMaterialCardService>();
        var rows = backend.Services.GetRequiredService<JeecgStore>().RawMaterialCards;

        // Barcode, name, origin and status filters are combined; two seeded cards match all of
        // them.
        Assert.Equal(2, (await cards.PageAsync(1, 20, null, "SMR20-20260110", "橡胶", "海南", "1")).Total);

        Assert.True(await cards.AddAsync(new MesXslRawMaterialCard { Barcode = "ZNO-1", MaterialName = "氧化锌", Status = "1", TestResult = "0", PriorityPickup = "0" }));
        var added = Assert.Single((await cards.PageAsync(1, 20, "ZNO-1")).Records);
        added.RemainingWeight = 20;
        Assert.True(await cards.EditAsync(added));
        // The edit is checked on the backend row itself, not on the local list.
        Assert.Equal(20, rows.Find(added.Id)!.RemainingWeight);
        Assert.True(await cards.UpdatePriorityAsync(added.Id!, "1"));
        Assert.Equal("1", rows.Find(added.Id)!.PriorityPickup);
        Assert.True(await cards.DeleteAsync(added.Id!));
        Assert.Null(rows.Find(added.Id));

        // 编辑弹窗发出的卡片不带 splitDetailId：后端保留原值，按拆分明细仍能找到
        var split = (await cards.PageAsync(1, 20)).Records.Single(c => c.SplitDetailId == "sd-20260110-0001");
        split.SplitDetailId = null;
        split.RemainingWeight = 10;
        Assert.True(await cards.EditAsync(split));
        // The edit saved the weight, and the delete below still finds the card by its split detail
        // id, so the backend kept the original value.
        Assert.Equal(10, rows.Find(split.Id)!.RemainingWeight);

        var splitIds = new[] { "sd-20260110-0001", "sd-20260110-0002", "sd-unknown" };
        // A dry run returns how many cards would be deleted (2; the unknown id matches nothing)
        // and deletes none, as the unchanged count of 3 shows.
        Assert.Equal(2, await cards.DeleteBySplitDetailIdsAsync(splitIds, dryRun: true));
        Assert.Equal(3, rows.Count);
        Assert.Equal(2, await cards.DeleteBySplitDetailIdsAsync(splitIds));
        // After the real delete only the card with no matching split id remains.
        Assert.Equal("N330-20260111-001", Assert.Single(rows.Snapshot()).Barcode);
    }

    [Fact]
    public async Task RawMaterialCards_ChangedOffline_ArePushedOnReconnect_WithEveryLaterChangeToTheSameCardKept()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        using var host = new TestHost(settings);
        var cards = host.Resolve<IRawMaterialCardService>();
        var reports = new List<SyncConflictPayload>();
        host.Resolve<IEventAggregator>().GetEvent<SyncConflictEvent>().Subscribe(p => { lock (reports) reports.Add(p); });
        host.StartSyncServices();
        // The cards are read while online so the later offline edits carry the backend ids.
        var seeded = (await cards.PageAsync(1, 20)).Records;
        // Waits until the monitor reports offline, so every following change is queued instead of
        // sent.
        var baseUrl = await host.StopBackendAsync(backend);

        // 离线新增后改重量、设优先出库；误建一张又删掉；已有卡片连改两次再设优先出库；另一张改后删除
        Assert.True(await cards.AddAsync(new MesXslRawMaterialCard { Barcode = "ZNO-1", MaterialName = "氧化锌", Status = "1", PriorityPickup = "0" }));
        var added = Assert.Single((await cards.PageAsync(1, 20, "ZNO-1")).Records);
        added.RemainingWeight = 20;
        Assert.True(await cards.EditAsync(added));
        Assert.True(await cards.UpdatePriorityAsync(added.Id!, "1"));
        Assert.True(await cards.AddAsync(new MesXslRawMaterialCard { Barcode = "WRONG-1" }));
        Assert.True(await cards.DeleteAsync(Assert.Single((await cards.PageAsync(1, 20, "WRONG-1")).Records).Id!));
        // Deconstructs two seeded cards by barcode, one to edit twice and one to edit then delete.
        var (first, last) = (seeded.Single(c => c.Barcode == "SMR20-20260110-001"), seeded.Single(c => c.Barcode == "N330-20260111-001"));
        // Two edits in a row on the same card; only the last weight (800) should reach the
        // backend.
        foreach (var weight in new double[] { 900, 800 })
        {
            first.RemainingWeight = weight;
            Assert.True(await cards.EditAsync(first));
        }
        Assert.True(await cards.UpdatePriorityAsync(first.Id!, "1"));
        Assert.Equal("1", (await cards.PageAsync(1, 20, "SMR20-20260110-001")).Records.Single().PriorityPickup);
        last.RemainingWeight = 0;
        Assert.True(await cards.EditAsync(last));
        Assert.True(await cards.DeleteAsync(last.Id!));

        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        // Other entities may report too, so the wait and the check look only at the raw material
        // card report.
        await WaitUntilAsync(() => { lock (reports) return reports.Any(r => r.EntityName == "原材料卡片"); });
        var report = Assert.Single(reports, r => r.EntityName == "原材料卡片");
        // Net changes: the new card (weight 20, priority set), the twice-edited card (800,
        // priority set) and the deleted card; the card added and deleted offline leaves nothing.
        // The report expects 3 pushed, 0 conflicts and 1 new record.
        Assert.Equal((3, 0, 1), (report.PushedCount, report.ConflictCount, report.NewRecordsPushed));
        var rows = restarted.Services.GetRequiredService<JeecgStore>().RawMaterialCards.Snapshot();
        Assert.Equal(((double?)20, "1"), rows.Where(c => c.Barcode == "ZNO-1").Select(c => (c.RemainingWeight, c.PriorityPickup)).Single());
        Assert.Equal(((double?)800, "1"), rows.Where(c => c.Id == first.Id).Select(c => (c.RemainingWeight, c.PriorityPickup)).Single());
        // Three seeded cards plus the new card minus the deleted one leaves 3.
        Assert.Equal(3, rows.Count);
    }
}
