using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Tenant;

/// <summary>
/// 租户列表输出
/// </summary>
public class TenantOutput
{
    public long Id { get; set; }

    /// <summary>
    /// Defaults to an empty string, so unlike Logo it is not null when never set.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public string? Logo { get; set; }

    public StatusEnum Status { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 租户分页查询输入
/// </summary>
public class PageTenantInput
{
    /// <summary>
    /// With nothing set, the request is for page 1 with 20 rows.
    /// </summary>
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 20;

    public string? Name { get; set; }

    public StatusEnum? Status { get; set; }
}
