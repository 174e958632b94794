/*
 * Lists tenants from the local SysTenant table with paging and filters, and imports tenants from a
 * remote tenant list into that table. The import reads the current user's id, looks up a cached
 * access token for that user, builds the request URL from configuration, and GETs the list through
 * IJeecgBackendGateway. It then checks the JSON shape (success, result, records) and upserts each
 * record by its id. The lowest-Id local tenant serves as the template for new rows. Any missing
 * precondition or unexpected shape makes the import return 0 instead of throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Services.Service.Jeecg;

namespace VELVERO.Admin.Services.Service.Tenant;

/// <summary>
/// 租户同步服务实现
/// </summary>
public class SysTenantSyncService : ISysTenantSyncService, ISingletonDependency
{
    private readonly ISqlSugarClient _dbContext;
    private readonly IConfiguration _configuration;
    private readonly ISysCacheService _sysCacheService;
    private readonly IJeecgBackendGateway _jeecgGateway;

    public SysTenantSyncService(
        ISqlSugarClient dbContext,
        IConfiguration configuration,
        ISysCacheService sysCacheService,
        IJeecgBackendGateway jeecgGateway)
    {
        _dbContext = dbContext;
        _configuration = configuration;
        _sysCacheService = sysCacheService;
        _jeecgGateway = jeecgGateway;
    }

    public async Task<SqlSugarPagedList<TenantOutput>> PageAsync(PageTenantInput input)
    {
        // statusValue is only used when Status is non-null; the default just lets the lambda
        // compare non-nullable values.
        var statusValue = input.Status ?? default;

        // ClearFilter drops the client's configured query filters, so every tenant row is visible
        // to this query.
        var query = _dbContext.Queryable<SysTenant>()
            .ClearFilter()
            .WhereIF(!string.IsNullOrWhiteSpace(input.Name), t => t.Title.Contains(input.Name!))
            .WhereIF(input.Status != null, t => (int)t.Status == (int)statusValue)
            .OrderBy(t => t.Id);

        // ToPageListAsync fills this with the total matching row count, not just the size of the
        // current page.
        RefAsync<int> total = 0;
        var list = await query.ToPageListAsync(input.Page, input.PageSize, total);

        var items = list.Select(t => new TenantOutput
        {
            Id = t.Id,
            Title = t.Title,
            Logo = t.Logo,
            Status = t.Status,
            CreateTime = t.CreateTime,
            UpdateTime = t.UpdateTime
        }).ToList();

        // For example, total 45 and PageSize 20 gives ceil(2.25) = 3 pages. A PageSize of 0 yields
        // 0 and avoids dividing by zero.
        var totalPages = input.PageSize > 0 ? (int)Math.Ceiling((double)total / input.PageSize) : 0;

        return new SqlSugarPagedList<TenantOutput>
        {
            Page = input.Page,
            PageSize = input.PageSize,
            Total = total,
            TotalPages = totalPages,
            HasNextPage = input.PageSize > 0 && input.Page < totalPages,
            HasPrevPage = input.Page > 1,
            Items = items
        };
    }

    public async Task<int> SyncFromJeecgAsync()
    {
        var userId = AppSession.CurrentUser?.Id;
        if (userId is null || userId.Value <= 0) return 0;

        // The key format must match wherever the token is written to the cache; with no token
        // nothing is fetched.
        var tokenKey = $"jeecg:token:{userId.Value}";
        var token = _sysCacheService.Get<string>(tokenKey);
        if (string.IsNullOrWhiteSpace(token)) return 0;

        // Trimming '/' keeps a base ending in a slash from doubling up with the leading slash of
        // the path.
        var baseUrl = _configuration.GetValue<string>("JeecgIntegration:BaseUrl")?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return 0;

        var tenantListPath = _configuration.GetValue<string>("JeecgIntegration:TenantListPath") ?? "/sys/tenant/list";
        // Only the first page of at most 200 records is requested, so later tenants are not synced
        // by one call.
        var requestUrl = baseUrl + tenantListPath + "?pageNo=1&pageSize=200";
        var headers = new Dictionary<string, string>
        {
            ["X-Access-Token"] = token
        };

        var json = await _jeecgGateway.ExecuteGetStringAsync(requestUrl, headers);
        if (string.IsNullOrWhiteSpace(json)) return 0;

        // Parse throws on malformed JSON, and nothing here catches it.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (!root.TryGetProperty("success", out var successEl) || !successEl.GetBoolean()) return 0;
        if (!root.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object) return 0;
        if (!resultEl.TryGetProperty("records", out var recordsEl) || recordsEl.ValueKind != JsonValueKind.Array) return 0;

        // New tenants copy connection, type and branding settings from the lowest-Id tenant. With
        // no local tenant at all, nothing is imported.
        var templateTenant = await _dbContext.Queryable<SysTenant>()
            .ClearFilter()
            .OrderBy(t => t.Id)
            .FirstAsync();

        if (templateTenant is null) return 0;

        var synced = 0;
        foreach (var tenantEl in recordsEl.EnumerateArray())
        {
            // A record without a positive integer id is skipped and does not count toward the
            // result.
            if (!(tenantEl.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var tenantId)) || tenantId <= 0)
            {
                continue;
            }

            var name = tenantEl.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            var logo = tenantEl.TryGetProperty("companyLogo", out var logoEl) ? logoEl.GetString() : null;
            var status = ResolveTenantStatus(tenantEl);

            // Each record costs one existence query plus one insert or update.
            var exists = await _dbContext.Queryable<SysTenant>()
                .ClearFilter()
                .Where(t => t.Id == tenantId)
                .AnyAsync();

            if (exists)
            {
                // A blank remote name keeps the current Title. Logo and status are always
                // overwritten, so a missing companyLogo sets Logo to null.
                await _dbContext.Updateable<SysTenant>()
                    .SetColumns(t => t.Title == (string.IsNullOrWhiteSpace(name) ? t.Title : name))
                    .SetColumns(t => t.Logo == logo)
                    .SetColumns(t => t.Status == status)
                    .SetColumns(t => t.UpdateTime == DateTime.Now)
                    .Where(t => t.Id == tenantId)
                    .ExecuteCommandAsync();
            }
            else
            {
                // The remote id becomes the local primary key. A blank name gets the generated
                // title 租户{id}, for example 租户42.
                var entity = new SysTenant
                {
                    Id = tenantId,
                    UserId = templateTenant.UserId,
                    OrgId = templateTenant.OrgId,
                    TenantType = templateTenant.TenantType,
                    DbType = templateTenant.DbType,
                    Connection = templateTenant.Connection,
                    ConfigId = templateTenant.ConfigId,
                    SlaveConnections = templateTenant.SlaveConnections,
                    EnableReg = templateTenant.EnableReg,
                    RegWayId = templateTenant.RegWayId,
                    Logo = logo,
                    Title = string.IsNullOrWhiteSpace(name) ? $"租户{tenantId}" : name,
                    ViceTitle = templateTenant.ViceTitle,
                    ViceDesc = templateTenant.ViceDesc,
                    Watermark = templateTenant.Watermark,
                    Copyright = templateTenant.Copyright,
                    Icp = templateTenant.Icp,
                    IcpUrl = templateTenant.IcpUrl,
                    OrderNo = templateTenant.OrderNo,
                    Remark = templateTenant.Remark,
                    Status = status,
                    CreateTime = DateTime.Now,
                    UpdateTime = DateTime.Now
                };

                await _dbContext.Insertable(entity).ExecuteCommandAsync();
            }

            // Updates and inserts both count, so the result is the number of records written.
            synced++;
        }

        return synced;
    }

    /// <summary>
    /// Only a status of 1, given as a number or as a numeric string such as "1", maps to 启用. A
    /// missing property, any other number, non-numeric text or any other JSON kind maps to 禁用.
    /// </summary>
    private static StatusEnum ResolveTenantStatus(JsonElement tenantEl)
    {
        if (!tenantEl.TryGetProperty("status", out var statusEl))
        {
            return StatusEnum.禁用;
        }

        if (statusEl.ValueKind == JsonValueKind.Number && statusEl.TryGetInt32(out var statusNumber))
        {
            return statusNumber == 1 ? StatusEnum.启用 : StatusEnum.禁用;
        }

        if (statusEl.ValueKind == JsonValueKind.String && int.TryParse(statusEl.GetString(), out var parsedStatus))
        {
            return parsedStatus == 1 ? StatusEnum.启用 : StatusEnum.禁用;
        }

        return StatusEnum.禁用;
    }
}
