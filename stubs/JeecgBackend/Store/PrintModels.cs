// JeecgBoot 后端替身：打印模板、业务打印绑定与客户端版本记录的行类型（字段名、JSON 类型与客户端实体一致）
namespace JeecgBackend.Store;

/// <summary>打印模板。templateJson 为字符串形式的模板 JSON（{"page":{...},"elements":[...]}）</summary>
public sealed record PrintTemplateRow
{
    public string Id { get; init; } = string.Empty;
    public string? TemplateName { get; init; }
    public string? TemplateCode { get; init; }
    public double? PaperWidthMm { get; init; }
    public double? PaperHeightMm { get; init; }
    /// <summary>"横向" / "纵向"</summary>
    public string? PaperOrientation { get; init; }
    public string? TemplateJson { get; init; }
    public int? TenantId { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>业务打印绑定：bizCode 对应的模板，fieldMappingJson 为字符串形式的 JSON 数组 [{"bindField","field"}]</summary>
public sealed record PrintBizTemplateBindRow
{
    public string Id { get; init; } = string.Empty;
    public string? BizCode { get; init; }
    public string? BizName { get; init; }
    public string? TemplateId { get; init; }
    public string? TemplateCode { get; init; }
    public string? Remark { get; init; }
    public string FieldMappingJson { get; init; } = "[]";
    public int? TenantId { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>客户端最新版本（自动更新 XML 的内容）</summary>
public sealed record ClientVersion
{
    public string Version { get; init; } = "1.0.0.0";
    public string? Url { get; init; }
    public string? Changelog { get; init; }
    public string? PublishDate { get; init; }
    public bool Mandatory { get; init; }
}
