/*
 * Returns the menu ids granted to a set of roles by querying the role-menu link table through a
 * SqlSugar client supplied at construction.
 */
using SqlSugar;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Services;

namespace VELVERO.Admin.Services.Service.Role
{
    /// <summary>
    /// 角色授权服务
    /// </summary>
    public class SysRoleMenuService : ISysRoleMenuService, ISingletonDependency
    {
        private readonly ISqlSugarClient _dbContext;

        public SysRoleMenuService(ISqlSugarClient context)
        {
            _dbContext = context;
        }

        /// <summary>
        /// 获取角色拥有菜单Id集合
        /// </summary>
        public async Task<List<long>> GetRoleMenuIdList(List<long> roleIdList)
        {
            // No Distinct is applied, so a menu linked to several of the given roles appears once
            // per matching row.
            return await _dbContext.Queryable<SysRoleMenu>()
                  .Where(u => roleIdList.Contains(u.RoleId))
                  .Select(u => u.MenuId).ToListAsync();
        }
    }
}
