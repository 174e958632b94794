// JeecgBoot 后端替身：磅单 /xslmes/mesXslWeightRecord/anon/{list,queryById,add,edit,delete}（匿名；服务端填单号、单据状态、净重，已入场重量只由服务端维护）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class MesWeightRecordEndpoints
{
    private const string Prefix = "/xslmes/mesXslWeightRecord/anon";
    private static readonly object BillNoGate = new();

    public static void MapMesWeightRecord(this IEndpointRouteBuilder app)
    {
        // 客户端 WeightRecordService：?pageNo=1&pageSize=10000&tenantId=T，读 result.records / total
        app.MapGet(Prefix + "/list", (HttpContext http, JeecgStore store) =>
        {
            var tenantId = Q.Int(http, "tenantId", 0);
            var rows = store.WeightRecords.Where(r => tenantId == 0 || r.TenantId == tenantId)
                .OrderByDescending(r => r.CreateTime)
                .Select(r => WithEnteredWeight(store, r))
                .ToList();
            return Jr.Ok(Jr.Page(rows, Q.Int(http, "pageNo", 1), Q.Int(http, "pageSize", 10)), "");
        });

        // 找不到时 result 为 null
        app.MapGet(Prefix + "/queryById", (HttpContext http, JeecgStore store) => Jr.Ok(store.WeightRecords.Find(Q.Str(http, "id")) is { } r ? WithEnteredWeight(store, r) : null, ""));

        // 新增：服务端分配 id 与单号（BD+日期+4 位流水），返回保存后的磅单
        app.MapPost(Prefix + "/add", async (HttpContext http, JeecgStore store) =>
        {
            var body = await http.Request.ReadFromJsonAsync<MesXslWeightRecord>(JeecgJson.Options, http.RequestAborted);
            if (string.IsNullOrWhiteSpace(body?.PlateNumber)) return Jr.Error("车牌号不能为空");
            var now = JeecgJson.Now();
            MesXslWeightRecord row;
            lock (BillNoGate)
            {
                row = store.WeightRecords.Add(Computed(body with
                {
                    Id = store.NewId(),
                    BillNo = NextBillNo(store, now),
                    EnteredWeight = null,
                    TenantId = body.TenantId is > 0 ? body.TenantId : Q.Int(http, "tenantId", 0),
                    CreateTime = now,
                    UpdateTime = null
                }));
            }

            return Jr.Ok(row, "添加成功！");
        });

        // 编辑：单号、已入场重量、租户与创建时间保留服务端的值；没带的字段先取原值，再算单据状态与净重
        app.MapPost(Prefix + "/edit", async (HttpContext http, JeecgStore store) =>
        {
            var body = await http.Request.ReadFromJsonAsync<MesXslWeightRecord>(JeecgJson.Options, http.RequestAborted);
            var updated = body is null ? null : store.WeightRecords.Update(body.Id, old => Computed(EntityTable<MesXslWeightRecord>.KeepStored(old, body) with
            {
                BillNo = old.BillNo,
                EnteredWeight = old.EnteredWeight,
                TenantId = old.TenantId,
                CreateTime = old.CreateTime,
                UpdateTime = JeecgJson.Now()
            }));
            return updated is null ? Jr.Error("未找到对应数据") : Jr.Ok(updated, "编辑成功!");
        });

        app.MapDelete(Prefix + "/delete", (HttpContext http, JeecgStore store)
            => store.WeightRecords.Remove(Q.Str(http, "id") ?? "") is null ? Jr.Error("未找到对应数据") : Jr.Ok(null, "删除成功!"));
    }

    /// <summary>已入场重量 = 该磅单各入场记录总重之和</summary>
    private static MesXslWeightRecord WithEnteredWeight(JeecgStore store, MesXslWeightRecord r)
        => r with { EnteredWeight = store.RawMaterialEntries.Where(e => e.WeightRecordId == r.Id).Sum(e => e.TotalWeight ?? 0) };

    /// <summary>单据状态：只有毛重 1、只有皮重 3、两者都有 2；净重 = 毛重 − 皮重</summary>
    private static MesXslWeightRecord Computed(MesXslWeightRecord r) => r with
    {
        BillType = (r.GrossWeight, r.TareWeight) switch
        {
            (not null, not null) => "2",
            (not null, null) => "1",
            (null, not null) => "3",
            _ => null
        },
        NetWeight = r is { GrossWeight: { } gross, TareWeight: { } tare } ? Math.Round(gross - tare, 2) : null
    };

    private static string NextBillNo(JeecgStore store, DateTime now)
    {
        var prefix = "BD" + now.ToString("yyyyMMdd");
        var last = store.WeightRecords.Where(r => r.BillNo?.StartsWith(prefix, StringComparison.Ordinal) == true)
            .Select(r => int.TryParse(r.BillNo![prefix.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        return prefix + (last + 1).ToString("D4");
    }
}
