/*
 * Follows raw material entries through list filtering, the entry page workflow, editing that
 * deletes cards, and offline adds, against the backend host. The main test picks a weight bill,
 * generates a barcode from a mixer material, chooses warehouse areas for two split rows and saves,
 * then checks the backend row, the bill's entered weight, the change event and the print preview.
 * Split-row fields are slash-terminated strings whose positions line up across portions, weights,
 * packages, locations, detail ids and card flags. The offline test queues adds, edits and deletes
 * under a "local-" id and checks the one sync report sent after the backend restarts.
 */
extern alias backend;
using System.Text.Json.Nodes;
using backend::JeecgBackend;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using VELVERO.Admin.Core.Entity;
using VELVERO.Admin.Core.Events;
using VELVERO.Admin.Core.Services;
using VELVERO.Admin.Services.Service.Print;
using Xunit;
using static VELVERO.Admin.Tests.SyncStartTests;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;
using ScadaSyncHub = backend::JeecgBackend.Realtime.ScadaSyncHub;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 原料入场：列表筛选、作业页新增（磅单 + 密炼物料 + 生成条码 + 拆码库位）、今日入场与打印预览、编辑与删除、离线新增（对着 JeecgBoot 替身）
/// </summary>
public class RawMaterialEntryTests
{
    /// <summary>
    /// The bill both the workflow test and the offline test use; PickBillAsync looks it up by this
    /// number.
    /// </summary>
    private const string SeededBillNo = "BD202601100001";

    [Fact]
    public async Task ListFilters_ThenANewEntryFromAWeightRecordAndAMixerMaterial_IsSavedListedForTodayPrintedAndCountedIntoTheBill()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var changes = new List<RawMaterialEntryChangedPayload>();
        host.Resolve<IEventAggregator>().GetEvent<RawMaterialEntryChangedEvent>().Subscribe(p => { lock (changes) changes.Add(p); });
        host.StartSyncServices();
        // The add event arrives through the hub, so the client must be connected before saving.
        await WaitUntilAsync(() => backend.Services.GetRequiredService<ScadaSyncHub>().ConnectionCount > 0);
        var entries = host.Resolve<IRawMaterialEntryService>();

        // 列表页
        Assert.Equal(2, (await entries.PageAsync(1, 20, billNo: "20260110")).Total);
        // The lower-case name filter still finds the N330 entry, so the match ignores case.
        Assert.Equal("N330-20260111-001", Assert.Single((await entries.PageAsync(1, 20, materialName: "n330")).Records).Barcode);
        // Both filters must match at once; the SMR20 entry exists but not with this supplier.
        Assert.Empty((await entries.PageAsync(1, 20, barcode: "SMR20", supplierName: "卡博特")).Records);

        // 作业页：选磅单（剩余重量 = 净重 − 已入场）、选物料（生成条码）、两行拆码各选库位
        var bill = await PickBillAsync(host);
        // Remaining weight is net minus entered: 20000 − 2400 = 17600.
        Assert.Equal((20000d, 2400d), (bill.NetWeight, bill.EnteredWeight));
        var material = Assert.Single((await host.Resolve<IMixerMaterialService>().PageAsync(1, 500, "ZNO", null)).Records);
        var barcode = await entries.GenerateBarcodeAsync(material.MaterialCode!);
        // The first barcode generated for this material today ends in 001.
        Assert.Equal($"ZNO-99-{DateTime.Today:yyyyMMdd}-001", barcode);
        // Areas are ordered by code so the joined names are predictable.
        var areas = (await host.Resolve<IWarehouseAreaService>().PageAsync(pageNum: 1, pageSize: 500, areaCode: null, areaName: "原料仓",
            warehouseId: null, status: "0")).Records.OrderBy(a => a.AreaCode).Select(a => a.AreaName).ToList();
        // TotalWeight is the remaining 17600, split as 10000 + 7600 with 400 + 304 packages, each
        // field ending in "/".
        Assert.True(await entries.AddAsync(new MesXslRawMaterialEntry
        {
            EntryTime = DateTime.Now, WeightRecordId = bill.Id, BillNo = bill.BillNo, SupplierName = bill.SenderUnit,
            MaterialId = material.Id, MaterialCode = material.MaterialCode, MaterialName = material.MaterialName, ManufacturerMaterialName = material.AliasName,
            ShelfLife = DateTime.Today.AddDays(730).ToString("yyyy-MM-dd"), Barcode = barcode, BatchNo = barcode, TotalWeight = bill.NetWeight - bill.EnteredWeight,
            TotalPortions = "1/1/", PortionWeight = "10000/7600/", PortionPackages = "400/304/", PortionWarehouseLocations = string.Join("/", areas) + "/",
            PortionDetailIds = "d1/d2/", PortionCardFlags = "0/0/", UnloadOperator = "王五", Status = "0", TestResult = "0", PrintFlag = "0", StockBalance = "0", IsSpecialAdoption = "0"
        }));

        var saved = Assert.Single((await entries.PageAsync(1, 20, barcode: barcode)).Records);
        var row = backend.Services.GetRequiredService<JeecgStore>().RawMaterialEntries.Find(saved.Id)!;
        // The backend keeps the joined locations and the weight exactly as sent.
        Assert.Equal(("原料仓A区/原料仓B区/", 17600d, 1002), (row.PortionWarehouseLocations, row.TotalWeight, row.TenantId));
        // Saving adds the entry's weight to the bill: 2400 + 17600 = 20000, fully entered.
        Assert.Equal(20000d, (await PickBillAsync(host)).EnteredWeight);
        // The change event comes back asynchronously, hence the wait before the assert.
        await WaitUntilAsync(() => { lock (changes) return changes.Any(c => c.Action == "add" && c.EntryId == saved.Id); });
        lock (changes) Assert.Contains(changes, c => c.Action == "add" && c.EntryId == saved.Id);

        // 今日入场面板与刚保存记录的打印预览
        var today = (await entries.PageAsync(1, 500)).Records.Where(e => (e.EntryTime ?? e.CreateTime)?.Date == DateTime.Today);
        Assert.Equal(saved.Id, Assert.Single(today).Id);
        // The preview is built for the record just saved, by its backend id.
        var (templateJson, printDataJson, error) = await entries.PrepareNativePrintAsync(saved.Id!);
        Assert.Null(error);
        var html = NativePrintRenderService.RenderToHtml(templateJson, (JsonObject)JsonNode.Parse(printDataJson)!);
        Assert.Contains("原料入场记录", html);
        Assert.Contains(barcode!, html);
    }

    [Fact]
    public async Task EditRemovingACardedSplitRow_DeletesItsCardsAfterADryRun_ThenDeleteRemovesTheEntry()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var entries = host.Resolve<IRawMaterialEntryService>();
        var cards = host.Resolve<IRawMaterialCardService>();
        var store = backend.Services.GetRequiredService<JeecgStore>();
        var entry = Assert.Single((await entries.PageAsync(1, 20, barcode: "SMR20")).Records);

        // 删除第二行分码（已制卡）：先试算卡片数，再按拆码明细 id 删卡
        Assert.Equal(1, await cards.DeleteBySplitDetailIdsAsync(new[] { "sd-20260110-0002" }, dryRun: true));
        Assert.Equal(1, await cards.DeleteBySplitDetailIdsAsync(new[] { "sd-20260110-0002" }));
        (entry.TotalPortions, entry.PortionWeight, entry.PortionPackages) = ("2/", "500/", "30/");
        (entry.PortionWarehouseLocations, entry.PortionDetailIds, entry.PortionCardFlags, entry.TotalWeight) = ("原料仓A区/", "sd-20260110-0001/", "1/", 1000);
        Assert.True(await entries.EditAsync(entry));
        Assert.Equal(("sd-20260110-0001/", 1000d), (store.RawMaterialEntries.Find(entry.Id)!.PortionDetailIds, store.RawMaterialEntries.Find(entry.Id)!.TotalWeight));
        // Only the remaining row's card and another entry's card are left.
        Assert.Equal(new[] { "sd-20260110-0001", "sd-20260111-0001" }, store.RawMaterialCards.Snapshot().Select(c => c.SplitDetailId).Order());

        Assert.True(await entries.DeleteAsync(entry.Id!));
        Assert.Null(store.RawMaterialEntries.Find(entry.Id));
        // Deleting the entry lowers the bill's entered weight, here to 800.
        Assert.Equal(800d, (await PickBillAsync(host)).EnteredWeight);
    }

    [Fact]
    public async Task OfflineEntries_AreQueuedWithALocalId_AndPushedWhenTheBackendComesBack_WithEveryLaterChangeKept()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // A one-second probe lets the client push soon after the restart.
        settings["JeecgIntegration:NetworkProbeIntervalSeconds"] = "1";
        using var host = new TestHost(settings);
        var entries = host.Resolve<IRawMaterialEntryService>();
        var reports = new List<SyncConflictPayload>();
        host.Resolve<IEventAggregator>().GetEvent<SyncConflictEvent>().Subscribe(p => { lock (reports) reports.Add(p); });
        host.StartSyncServices();
        // Read while online so the later edits start from the backend's versions.
        var seeded = (await entries.PageAsync(1, 20)).Records;

        var baseUrl = await host.StopBackendAsync(backend);
        Assert.True(await entries.AddAsync(new MesXslRawMaterialEntry
        {
            EntryTime = DateTime.Now, BillNo = SeededBillNo, MaterialId = "1830000000000000004", MaterialName = "一段母胶 MB-01",
            SupplierName = "华东橡胶", UnloadOperator = "王五", TotalWeight = 500
        }));
        var added = Assert.Single((await entries.PageAsync(1, 20, materialName: "MB-01")).Records);
        // Offline adds get a temporary id with the "local-" prefix until they are pushed.
        Assert.StartsWith("local-", added.Id);

        // 离线新增后再改；误录一条又删掉；已有记录连改两次；另一条改后删除
        added.TotalWeight = 520;
        Assert.True(await entries.EditAsync(added));
        // An add followed by a delete while offline should never reach the backend.
        Assert.True(await entries.AddAsync(new MesXslRawMaterialEntry { MaterialName = "误录", TotalWeight = 1 }));
        Assert.True(await entries.DeleteAsync(Assert.Single((await entries.PageAsync(1, 20, materialName: "误录")).Records).Id!));
        var (smr, n330) = (seeded.Single(e => e.MaterialName == "天然橡胶 SMR20"), seeded.Single(e => e.MaterialName == "炭黑 N330"));
        // Two edits to one record while offline; only the last remark should remain.
        foreach (var remark in new[] { "一改", "二改" })
        {
            smr.Remark = remark;
            Assert.True(await entries.EditAsync(smr));
        }
        n330.Remark = "改后删除";
        Assert.True(await entries.EditAsync(n330));
        Assert.True(await entries.DeleteAsync(n330.Id!));

        // Same address as before, so the probe finds the backend and the queue is pushed.
        await using var restarted = await JeecgBackendHost.StartAsync(baseUrl);
        await WaitUntilAsync(() => { lock (reports) return reports.Any(r => r.EntityName == "原料入场"); });
        var report = Assert.Single(reports, r => r.EntityName == "原料入场");
        // One report for this entity: two items pushed, none in conflict, one of them a new
        // record.
        Assert.Equal((2, 0, 1), (report.PushedCount, report.ConflictCount, report.NewRecordsPushed));
        var rows = restarted.Services.GetRequiredService<JeecgStore>().RawMaterialEntries.Snapshot();
        // The new record carries the edit made after it was queued offline.
        Assert.Equal(520d, Assert.Single(rows, e => e.MaterialName == "一段母胶 MB-01").TotalWeight);
        Assert.Equal("二改", rows.Single(e => e.Id == smr.Id).Remark);
        // Only the new entry and the twice-edited one remain; the edited-then-deleted entry and
        // the mistaken add are gone.
        Assert.Equal(2, rows.Count);
    }

    /// <summary>磅单选择对话框的查询（按单号，只要进厂且称重完成的磅单）</summary>
    private static async Task<MesXslWeightRecord> PickBillAsync(TestHost host)
        => Assert.Single((await host.Resolve<IWeightRecordService>().PageAsync(pageNum: 1, pageSize: 200, billNo: SeededBillNo,
            plateNumber: null, isDeliveryNo: "1")).Records);
}
