// JeecgBoot 后端替身：打印模板与业务打印绑定（只读，匿名）、客户端自动更新 XML（backend.md §3.10、§5）
using System.Xml.Linq;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class PrintUpdateEndpoints
{
    public static void MapPrintUpdate(this IEndpointRouteBuilder app)
    {
        // 客户端 PrintTemplateService / PrintBizTemplateBindService：?pageNo=1&pageSize=10000&tenantId=T，读 result.records
        app.MapGet("/xslmes/printTemplate/anon/list", (HttpContext http, JeecgStore store)
            => List(http, store.PrintTemplates, t => t.TenantId, t => t.CreateTime));
        app.MapGet("/xslmes/printBizTemplateBind/anon/list", (HttpContext http, JeecgStore store)
            => List(http, store.PrintBizTemplateBinds, b => b.TenantId, b => b.CreateTime));

        // 找不到时 result 为 null
        app.MapGet("/xslmes/printBizTemplateBind/anon/queryById", (HttpContext http, JeecgStore store)
            => Jr.Ok(store.PrintBizTemplateBinds.Find(Q.Str(http, "id")), ""));

        // 客户端 AutoUpdateService 与 AutoUpdater 读的更新 XML：<item><version/><url/><changelog/><publishDate/><mandatory/></item>
        app.MapGet("/sys/scada/version.xml", (JeecgStore store) =>
        {
            var v = store.ClientVersion;
            var xml = new XElement("item",
                new XElement("version", v.Version),
                new XElement("url", v.Url ?? string.Empty),
                new XElement("changelog", v.Changelog ?? string.Empty),
                new XElement("publishDate", v.PublishDate ?? string.Empty),
                new XElement("mandatory", v.Mandatory ? "true" : "false"));
            return Results.Text(xml.ToString(), "application/xml; charset=utf-8");
        });
    }

    /// <summary>按 tenantId（给出时）过滤，createTime 倒序分页</summary>
    private static IResult List<T>(HttpContext http, EntityTable<T> table, Func<T, int?> tenantOf, Func<T, DateTime?> createdOf) where T : class
    {
        var tenantId = Q.Str(http, "tenantId");
        var rows = table.Where(r => tenantId is null || tenantOf(r)?.ToString() == tenantId)
            .OrderByDescending(createdOf)
            .ToList();
        return Jr.Ok(Jr.Page(rows, Q.Int(http, "pageNo", 1), Q.Int(http, "pageSize", 10)), "");
    }
}
