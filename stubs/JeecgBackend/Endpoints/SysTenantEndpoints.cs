// JeecgBoot 后端替身：GET /sys/tenant/list（需 token；id 为 JSON 数字）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class SysTenantEndpoints
{
    public static void MapSysTenant(this IEndpointRouteBuilder app)
    {
        // 客户端 SysTenantSyncService：?pageNo=1&pageSize=200，读 result.records[]{id,name,companyLogo,status}
        // 参数：pageNo、pageSize(默认 10)、name(支持 *x*)、status
        app.MapGet("/sys/tenant/list", (HttpContext http, JeecgStore store) =>
        {
            var pageNo = Q.Int(http, "pageNo", 1);
            var pageSize = Q.Int(http, "pageSize", 10);
            var name = Q.Str(http, "name");
            var status = Q.Str(http, "status");
            var rows = store.Tenants.Where(t => t.DelFlag == 0)
                .Where(t => Q.Match(t.Name, name))
                .Where(t => status is null || t.Status.ToString() == status)
                .OrderBy(t => t.Id)
                .ToList();
            return Jr.Ok(Jr.Page(rows, pageNo, pageSize), "");
        }).RequireJeecgToken();
    }
}
