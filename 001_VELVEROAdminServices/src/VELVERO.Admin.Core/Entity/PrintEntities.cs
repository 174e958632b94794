/*
 * Print configuration records: a template with its paper size and JSON layout, a bind that picks
 * the template for a business code and maps business fields onto template fields, and a printer
 * reported by the PrintDot agent. Templates and binds are nullable, string-keyed mirrors of server
 * records. The printer is an immutable record that is compared by value.
 */
namespace VELVERO.Admin.Core.Entity;

/// <summary>
/// 打印模板（/xslmes/printTemplate）
/// </summary>
public class PrintTemplate
{
    public string? Id { get; set; }

    public string? TemplateName { get; set; }

    public string? TemplateCode { get; set; }

    /// <summary>纸张宽度（毫米）</summary>
    public double? PaperWidthMm { get; set; }

    /// <summary>纸张高度（毫米）</summary>
    public double? PaperHeightMm { get; set; }

    /// <summary>纸张方向："横向"/"纵向"</summary>
    public string? PaperOrientation { get; set; }

    /// <summary>模板 JSON（{"page":{...},"elements":[...]}，由 NativePrintRenderService 渲染）</summary>
    public string? TemplateJson { get; set; }
}

/// <summary>
/// 业务打印模板绑定（/xslmes/printBizTemplateBind）：业务编码对应的模板与字段映射
/// </summary>
public class PrintBizTemplateBind
{
    public string? Id { get; set; }

    public string? BizCode { get; set; }

    public string? BizName { get; set; }

    /// <summary>
    /// A bind stores both TemplateId and TemplateCode, so the template can be found by either.
    /// </summary>
    public string? TemplateId { get; set; }

    public string? TemplateCode { get; set; }

    public string? Remark { get; set; }

    /// <summary>字段映射（JSON 数组字符串，如 [{"bindField":"materialName","field":"materialName"}]）</summary>
    public string? FieldMappingJson { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// PrintDot 打印代理上的打印机
/// </summary>
public record PrintDotPrinter(string Name, bool IsDefault);
