using VELVERO.Admin.Core;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Services.Service.Category.Dto;
using VELVERO.Admin.Services.Service.Jeecg;

namespace VELVERO.Admin.Services.Service.Category;

public interface IJeecgCategorySyncService
{
    /// <summary>
    /// 数据库物理分页。关键词对名称/编码与路径（递归父级 + '/' + 名称）模糊匹配。
    /// </summary>
    Task<SqlSugarPagedList<JeecgCategoryItemOutput>> PageAsync(PageJeecgCategoryItemInput input);

    /// <summary>
    /// 从 JeecgBoot 后端全量拉取分类树并全量写入本地。
    /// </summary>
    Task<int> SyncFromJeecgAsync();

    /// <summary>
    /// 从本机 SQLite 构建“父类目/明细录入类目”树，用于物料表单分类树选择。
    /// 无本地数据时自动触发一次联机同步。
    /// </summary>
    Task<List<JeecgCategoryTreeNodeDto>> LoadTreeAsync();
}
