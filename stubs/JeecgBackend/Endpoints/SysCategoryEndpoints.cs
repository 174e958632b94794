// JeecgBoot 后端替身：GET /sys/category/anon/childList?pid=（匿名；result 为数组，hasChild 为 "1"/"0"）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class SysCategoryEndpoints
{
    public static void MapSysCategory(this IEndpointRouteBuilder app)
    {
        // 客户端 JeecgCategorySyncService 从 pid=0 开始广度遍历，hasChild=="1" 的节点继续下钻
        app.MapGet("/sys/category/anon/childList", (HttpContext http, JeecgStore store) =>
        {
            var pid = Q.Str(http, "pid") ?? "0";
            var all = store.Categories.Snapshot();
            var parents = all.Select(c => c.Pid).ToHashSet(StringComparer.Ordinal);
            var rows = all.Where(c => c.Pid == pid)
                .OrderBy(c => c.Code, StringComparer.Ordinal).ThenBy(c => c.Id, StringComparer.Ordinal)
                .Select(c => c with { HasChild = parents.Contains(c.Id) ? "1" : "0" })
                .ToList();
            return Jr.Ok(rows, "");
        });
    }
}
