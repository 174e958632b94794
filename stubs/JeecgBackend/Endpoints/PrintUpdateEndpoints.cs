// JeecgBoot 后端替身：打印模板与业务打印绑定（只读，匿名）、原材料卡片的打印数据、客户端自动更新 XML 与安装包（backend.md §3.3、§3.10、§5）
using System.Text.Json;
using System.Text.Json.Nodes;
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

        // §3.3 原材料卡片打印：result.templateJson 为模板 JSON 字符串，result.printData 为按字段映射取值的对象
        app.MapGet("/xslmes/mesXslRawMaterialCard/anon/prepareNativePrint", (HttpContext http, JeecgStore store)
            => PrepareNativePrint(http, store, store.RawMaterialCards.Find(Q.Str(http, "id")), "raw-material-card"));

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

        // 更新 XML 的 url（相对 version.xml）指向的安装包：替身给一个空 zip 占位，本机不安装
        app.MapGet("/sys/scada/VELVERO.Admin.zip", () => Results.File(EmptyZip, "application/zip", "VELVERO.Admin.zip"));
    }

    /// <summary>只有中央目录结束记录的空 zip</summary>
    private static readonly byte[] EmptyZip = [0x50, 0x4B, 0x05, 0x06, .. new byte[18]];

    /// <summary>
    /// 按业务编码找本租户的绑定与其模板，按 fieldMappingJson（[{bindField, field}]）从记录取值组成 printData；
    /// 未绑定或模板缺失时 templateJson 为 null（客户端据此提示去「业务打印绑定」配置）
    /// </summary>
    internal static IResult PrepareNativePrint<T>(HttpContext http, JeecgStore store, T? row, string bizCode) where T : MesRow
    {
        var tenantId = Q.Str(http, "tenantId");
        if (row is null || (tenantId != null && row.TenantId?.ToString() != tenantId)) return Jr.Error("未找到对应数据");
        var bind = store.PrintBizTemplateBinds.FirstOrDefault(b => b.BizCode == bizCode && (tenantId is null || b.TenantId?.ToString() == tenantId));
        var template = bind?.TemplateId is { } templateId ? store.PrintTemplates.Find(templateId) : null;

        var record = JsonSerializer.SerializeToNode(row, JeecgJson.Options)!.AsObject();
        var printData = new JsonObject();
        foreach (var mapping in JsonNode.Parse(bind?.FieldMappingJson ?? "[]")!.AsArray())
        {
            if ((string?)mapping?["bindField"] is not { } bindField) continue;
            printData[bindField] = record[(string?)mapping["field"] ?? bindField]?.DeepClone();
        }

        return Jr.Ok(new { templateJson = template?.TemplateJson, printData }, "");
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
