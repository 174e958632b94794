using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Services.Service.Jeecg;

namespace VELVERO.Admin.Services.Service.Tenant;

public interface ISysTenantSyncService
{
    Task<SqlSugarPagedList<TenantOutput>> PageAsync(PageTenantInput input);
    /// <summary>
    /// 从 JeecgBoot /tenant/querySelectList 全量拉取后写入本地（Status≠0 的才入库）。
    /// </summary>
    Task<int> SyncFromJeecgAsync();
}
