// JeecgBoot 后端替身：仓库（只读列表）、库区、原材料卡片（/xslmes/*，匿名，按 tenantId 划分）与密炼物料（/mes/material/mixerMaterial，不带租户）
using System.Text.Json;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class MesWarehouseMaterialEndpoints
{
    /// <summary>客户端凭 message 含「已被他人修改」判定版本冲突（离线回放时以服务端为准）</summary>
    public const string ConflictMessage = "数据已被他人修改，请刷新后重试";

    private const string AreaPrefix = "/xslmes/mesXslWarehouseArea";
    private const string CardPrefix = "/xslmes/mesXslRawMaterialCard";
    private const string MixerPrefix = "/mes/material/mixerMaterial";

    public static void MapMesWarehouseMaterial(this IEndpointRouteBuilder app)
    {
        // §3.2 仓库：WarehouseService 每页 500 拉全量，读 records 与 total
        app.MapGet("/xslmes/mesXslWarehouse/anon/list", (HttpContext http, JeecgStore store) => List(http, store.Warehouses, _ => true));

        // §3.1 库区：编码必填、租户内唯一
        MapCrud(app, AreaPrefix, s => s.WarehouseAreas,
            (s, a) => string.IsNullOrWhiteSpace(a.AreaCode) ? "库区编码不能为空" : AreaCodeTaken(s, a.AreaCode, a.TenantId, a.Id) ? "库区编码已存在" : null);
        // code==200 表示编码可用
        app.MapGet(AreaPrefix + "/anon/checkAreaCode", (HttpContext http, JeecgStore store) =>
            AreaCodeTaken(store, Q.Str(http, "areaCode"), TenantOf(http), Q.Str(http, "dataId")) ? Jr.Error("该值不可用，系统中已存在！") : Jr.Ok(null, "该值可用！"));
        app.MapPost(AreaPrefix + "/anon/updateStatus", (HttpContext http, JeecgStore store) =>
        {
            var status = Q.Str(http, "status");
            return status is "0" or "1" ? Change(http, store.WarehouseAreas, a => a with { Status = status }, "status") : Jr.Error("状态只能是 0 或 1");
        });

        // §3.3 原材料卡片（prepareNativePrint 随打印一起提供）
        MapCrud(app, CardPrefix, s => s.RawMaterialCards, null);
        // result 为卡片数：dryRun 时为匹配数，否则为删除数
        app.MapPost(CardPrefix + "/anon/deleteBySplitDetailIds", (HttpContext http, JeecgStore store) =>
        {
            var ids = (Q.Str(http, "splitDetailIds") ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            var tenantId = TenantOf(http);
            var matched = store.RawMaterialCards.Where(c => c.SplitDetailId != null && ids.Contains(c.SplitDetailId) && InTenant(c, tenantId));
            if (!Q.Bool(http, "dryRun")) matched.ForEach(c => store.RawMaterialCards.Remove(c.Id!));
            return Jr.Ok(matched.Count);
        });
        // 不在 /anon/ 下，但客户端不带 token（backend.md §0.4），照样匿名
        app.MapPut(CardPrefix + "/updatePriority", (HttpContext http, JeecgStore store) =>
        {
            var priority = Q.Str(http, "priorityPickup");
            return priority is "0" or "1" ? Change(http, store.RawMaterialCards, c => c with { PriorityPickup = priority }) : Jr.Error("优先领用只能是 0 或 1");
        });

        // §3.5 密炼物料：编码/名称/ERP 编码包含，大类/小类相等
        MapCrud(app, MixerPrefix, s => s.MixerMaterials, null, (http, m) =>
            Contains(m.MaterialCode, Q.Str(http, "materialCode")) && Contains(m.MaterialName, Q.Str(http, "materialName")) && Contains(m.ErpCode, Q.Str(http, "erpCode"))
            && Same(m.MajorCategoryId, Q.Str(http, "majorCategoryId")) && Same(m.MinorCategoryId, Q.Str(http, "minorCategoryId")));
        app.MapDelete(MixerPrefix + "/anon/deleteBatch", (HttpContext http, JeecgStore store) =>
        {
            foreach (var id in (Q.Str(http, "ids") ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                store.MixerMaterials.Remove(id);
            }

            return Jr.Ok(null, "批量删除成功!");
        });
    }

    /// <summary>list / queryById / add / edit / delete。validate 返回错误信息或 null；filter 为列表的额外条件</summary>
    internal static void MapCrud<T>(IEndpointRouteBuilder app, string prefix, Func<JeecgStore, EntityTable<T>> tableOf,
        Func<JeecgStore, T, string?>? validate, Func<HttpContext, T, bool>? filter = null) where T : MesRow
    {
        // 客户端一次取 pageSize=10000 再在本地过滤分页
        app.MapGet(prefix + "/anon/list", (HttpContext http, JeecgStore store) => List(http, tableOf(store), r => filter?.Invoke(http, r) ?? true));

        app.MapGet(prefix + "/anon/queryById", (HttpContext http, JeecgStore store) =>
            Jr.Ok(tableOf(store).Find(Q.Str(http, "id")) is { } row && InTenant(row, TenantOf(http)) ? row : null, ""));

        // 服务端分配 id 与创建时间；客户端的临时 id 已去掉
        app.MapPost(prefix + "/anon/add", async (HttpContext http, JeecgStore store) =>
        {
            if (await ReadBodyAsync<T>(http) is not { } body) return Jr.Error("请求体格式错误");
            var row = (T)((MesRow)body with
            {
                Id = store.NewId(), TenantId = TenantOf(http) ?? body.TenantId, CreateBy = body.CreateBy ?? "admin",
                CreateTime = JeecgJson.Now(), UpdateBy = null, UpdateTime = null
            });
            if (validate?.Invoke(store, row) is { } error) return Jr.Error(error);
            tableOf(store).Add(row);
            return Jr.Ok(row, "添加成功！");
        });

        // 乐观锁：请求体带 updateTime 且与库中不同 → 冲突
        app.MapPost(prefix + "/anon/edit", async (HttpContext http, JeecgStore store) =>
        {
            var body = await ReadBodyAsync<T>(http);
            var table = tableOf(store);
            if (body is null || table.Find(body.Id) is not { } old || !InTenant(old, TenantOf(http))) return Jr.Error("未找到对应数据");
            if (body.UpdateTime != null && body.UpdateTime != old.UpdateTime) return Jr.Error(ConflictMessage);
            var row = (T)((MesRow)body with
            {
                TenantId = old.TenantId, CreateBy = old.CreateBy, CreateTime = old.CreateTime, UpdateBy = body.UpdateBy ?? "admin", UpdateTime = JeecgJson.Now()
            });
            if (validate?.Invoke(store, row) is { } error) return Jr.Error(error);
            table.Update(old.Id!, _ => row);
            return Jr.Ok(row, "编辑成功!");
        });

        app.MapDelete(prefix + "/anon/delete", (HttpContext http, JeecgStore store) =>
        {
            var table = tableOf(store);
            if (table.Find(Q.Str(http, "id")) is not { } row || !InTenant(row, TenantOf(http))) return Jr.Error("未找到对应数据");
            table.Remove(row.Id!);
            return Jr.Ok(null, "删除成功!");
        });
    }

    private static IResult List<T>(HttpContext http, EntityTable<T> table, Func<T, bool> filter) where T : MesRow
    {
        var tenantId = TenantOf(http);
        var rows = table.Where(r => InTenant(r, tenantId) && filter(r))
            .OrderByDescending(r => r.CreateTime ?? DateTime.MinValue).ThenByDescending(r => r.Id, StringComparer.Ordinal)
            .ToList();
        return Jr.Ok(Jr.Page(rows, Q.Int(http, "pageNo", 1), Q.Int(http, "pageSize", 10)), "");
    }

    /// <summary>按 ?id= 改一行并刷新 updateTime（状态、优先领用）</summary>
    private static IResult Change<T>(HttpContext http, EntityTable<T> table, Func<T, T> change, string action = "edit") where T : MesRow
    {
        if (table.Find(Q.Str(http, "id")) is not { } row || !InTenant(row, TenantOf(http))) return Jr.Error("未找到对应数据");
        table.Update(row.Id!, r => (T)((MesRow)change(r) with { UpdateTime = JeecgJson.Now() }), action);
        return Jr.Ok(null, "操作成功！");
    }

    private static bool AreaCodeTaken(JeecgStore store, string? code, int? tenantId, string? excludeId)
        => !string.IsNullOrWhiteSpace(code) && store.WarehouseAreas.FirstOrDefault(a => InTenant(a, tenantId) && a.Id != excludeId
            && string.Equals(a.AreaCode, code.Trim(), StringComparison.OrdinalIgnoreCase)) != null;

    private static int? TenantOf(HttpContext http) => int.TryParse(Q.Str(http, "tenantId"), out var t) ? t : null;

    private static bool InTenant(MesRow row, int? tenantId) => tenantId is null || row.TenantId == tenantId;

    private static bool Contains(string? value, string? part) => part is null || (value ?? string.Empty).Contains(part, StringComparison.OrdinalIgnoreCase);

    private static bool Same(string? value, string? expected) => expected is null || value == expected;

    /// <summary>按 Jeecg 约定解析请求体（忽略客户端多带的字段；时间可为 yyyy-MM-dd HH:mm:ss 或 yyyy-MM-dd）</summary>
    private static async Task<T?> ReadBodyAsync<T>(HttpContext http) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, JeecgJson.Options, http.RequestAborted);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
