// JeecgBoot 后端替身：供应商、客户、车辆（/xslmes/mesXslSupplier|mesXslCustomer|mesXslVehicle/anon/*，匿名，按 tenantId 隔离）
using System.Text.Json;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class XslPartnerEndpoints
{
    public static void MapXslPartners(this IEndpointRouteBuilder app)
    {
        MapCrud(app, "mesXslSupplier", s => s.Suppliers, null);
        MapCrud(app, "mesXslCustomer", s => s.Customers, null);
        // 车辆：version 乐观锁（同 MyBatis-Plus @Version：请求带了 version 才校验，保存后 +1）
        MapCrud(app, "mesXslVehicle", s => s.Vehicles, (incoming, existing) =>
            incoming.Version is { } v && v != existing.Version ? null : incoming with { Version = (existing.Version ?? 0) + 1 });
    }

    /// <summary>
    /// list / queryById / add / edit / delete / updateStatus。客户端整表拉取（pageSize=10000）后在本地过滤，
    /// 所以列表只按租户隔离与分页。versioned 返回 null 表示版本过期（code 500 +“已被他人修改”）
    /// </summary>
    private static void MapCrud<T>(IEndpointRouteBuilder app, string name, Func<JeecgStore, EntityTable<T>> tableOf, Func<T, T, T?>? versioned)
        where T : MesXslRow
    {
        var prefix = $"/xslmes/{name}/anon";

        app.MapGet(prefix + "/list", (HttpContext http, JeecgStore store) =>
        {
            var tenantId = TenantOf(http);
            var rows = tableOf(store).Where(r => tenantId is null || r.TenantId == tenantId)
                .OrderByDescending(r => r.CreateTime ?? DateTime.MinValue).ThenByDescending(r => r.Id, StringComparer.Ordinal)
                .ToList();
            return Jr.Ok(Jr.Page(rows, Q.Int(http, "pageNo", 1), Q.Int(http, "pageSize", 10)), "");
        });

        // 找不到时 result 为 null（客户端回退本地缓存）
        app.MapGet(prefix + "/queryById", (HttpContext http, JeecgStore store) => Jr.Ok(Find(http, tableOf(store), Q.Str(http, "id")), ""));

        app.MapPost(prefix + "/add", async (HttpContext http, JeecgStore store) =>
        {
            var body = await ReadBodyAsync<T>(http);
            if (body is null) return Jr.Error("参数格式错误");
            var row = body with
            {
                Id = store.NewId(), TenantId = TenantOf(http) ?? body.TenantId, Status = body.Status ?? "0",
                CreateBy = "admin", CreateTime = JeecgJson.Now(), UpdateBy = null, UpdateTime = null
            };
            tableOf(store).Add((T)row);
            return Jr.Ok(null, "添加成功！");
        });

        app.MapPost(prefix + "/edit", async (HttpContext http, JeecgStore store) =>
        {
            var body = await ReadBodyAsync<T>(http);
            var existing = body is null ? null : Find(http, tableOf(store), body.Id);
            if (existing is null) return Jr.Error("未找到对应数据");
            var saved = versioned is null ? body! : versioned(body!, existing);
            if (saved is null) return Jr.Error("数据已被他人修改，请刷新后重试");
            tableOf(store).Update(existing.Id, _ => (T)(saved with
            {
                TenantId = existing.TenantId, CreateBy = existing.CreateBy, CreateTime = existing.CreateTime,
                UpdateBy = "admin", UpdateTime = JeecgJson.Now()
            }));
            return Jr.Ok(null, "编辑成功!");
        });

        app.MapDelete(prefix + "/delete", (HttpContext http, JeecgStore store) =>
        {
            var existing = Find(http, tableOf(store), Q.Str(http, "id"));
            if (existing is null) return Jr.Error("未找到对应数据");
            tableOf(store).Remove(existing.Id);
            return Jr.Ok(null, "删除成功!");
        });

        app.MapPost(prefix + "/updateStatus", (HttpContext http, JeecgStore store) =>
        {
            var existing = Find(http, tableOf(store), Q.Str(http, "id"));
            var status = Q.Str(http, "status");
            if (existing is null) return Jr.Error("未找到对应数据");
            if (status is not ("0" or "1")) return Jr.Error("状态只能是 0 或 1");
            tableOf(store).Update(existing.Id, r => (T)(r with { Status = status, UpdateBy = "admin", UpdateTime = JeecgJson.Now() }), "status");
            return Jr.Ok(null, "操作成功！");
        });
    }

    private static int? TenantOf(HttpContext http) => int.TryParse(Q.Str(http, "tenantId"), out var t) ? t : null;

    private static T? Find<T>(HttpContext http, EntityTable<T> table, string? id) where T : MesXslRow
    {
        var tenantId = TenantOf(http);
        return table.Find(id) is { } row && (tenantId is null || row.TenantId == tenantId) ? row : null;
    }

    /// <summary>请求体为整个实体（camelCase）；客户端多带的显示字段忽略</summary>
    private static async Task<T?> ReadBodyAsync<T>(HttpContext http) where T : class
    {
        try
        {
            return await http.Request.ReadFromJsonAsync<T>(JeecgJson.Options, http.RequestAborted);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
