// JeecgBoot 后端替身：原生打印数据（prepareNativePrint）——业务打印绑定的模板 JSON + 按 fieldMappingJson 取出的记录字段
using System.Text.Json;
using System.Text.Json.Nodes;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class NativePrint
{
    /// <summary>
    /// result = {templateJson: 模板 JSON 字符串, printData: {bindField: 记录的 field 值}}；
    /// 没有该 bizCode 的绑定或模板时 templateJson 为空串（客户端提示先配置业务打印绑定）
    /// </summary>
    public static IResult Prepare(JeecgStore store, string bizCode, object row)
    {
        var bind = store.PrintBizTemplateBinds.FirstOrDefault(b => b.BizCode == bizCode);
        var template = bind is null ? null : store.PrintTemplates.FirstOrDefault(t => t.Id == bind.TemplateId || t.TemplateCode == bind.TemplateCode);
        var fields = JsonSerializer.SerializeToNode(row, row.GetType(), JeecgJson.Options)!.AsObject();
        var printData = new JsonObject();
        foreach (var map in JsonNode.Parse(bind?.FieldMappingJson ?? "[]")!.AsArray().OfType<JsonObject>())
        {
            var bindField = map["bindField"]?.GetValue<string>();
            if (bindField != null) printData[bindField] = fields[map["field"]?.GetValue<string>() ?? bindField]?.DeepClone();
        }

        return Jr.Ok(new { templateJson = template?.TemplateJson ?? string.Empty, printData }, "");
    }
}
