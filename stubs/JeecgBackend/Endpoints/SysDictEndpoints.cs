// JeecgBoot 后端替身：数据字典 GET /sys/dict/list、/sys/dictItem/list（匿名：客户端开机未登录即同步）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class SysDictEndpoints
{
    public static void MapSysDict(this IEndpointRouteBuilder app)
    {
        // §2.8 字典组分页：客户端逐页拉全量，读 result.records[].{id,dictName,dictCode} 与 total
        app.MapGet("/sys/dict/list", (HttpContext http, JeecgStore store) =>
        {
            var rows = store.Dicts.Where(d => d.DelFlag == 0)
                .OrderBy(d => d.DictCode, StringComparer.Ordinal)
                .ToList();
            return Jr.Ok(Jr.Page(rows, Q.Int(http, "pageNo", 1), Q.Int(http, "pageSize", 10)), "");
        });

        // §2.8 字典项分页（按 dictId 过滤，sortOrder 升序）：读 result.records[].{id,dictId,itemText,itemValue,sortOrder,status}
        app.MapGet("/sys/dictItem/list", (HttpContext http, JeecgStore store) =>
        {
            var dictId = Q.Str(http, "dictId");
            var rows = store.DictItems.Where(i => dictId is null || i.DictId == dictId)
                .OrderBy(i => i.SortOrder).ThenBy(i => i.Id, StringComparer.Ordinal)
                .ToList();
            return Jr.Ok(Jr.Page(rows, Q.Int(http, "pageNo", 1), Q.Int(http, "pageSize", 10)), "");
        });
    }
}
