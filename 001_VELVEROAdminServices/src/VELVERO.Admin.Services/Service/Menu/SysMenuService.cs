/*
 * Builds the signed-in user's menu tree and handles creating, updating and deleting menu rows
 * through SqlSugar. GetLoginMenuTree takes a base query from GetSugarQueryableAndTenantId. That
 * method uses the current user's super-admin, system-admin or tenant status to decide whether rows
 * are limited by tenant. GetLoginMenuTree then trims the query to the menu ids reached through the
 * user's roles, and falls back to every enabled non-button menu when that yields nothing. Creation
 * links the new menu to the current tenant so the tenant-joined query still finds it. Updates
 * reject a parent that lies inside the menu's own subtree.
 */
using Mapster;
using SqlSugar;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Services.Service.Role;
using VELVERO.Admin.Services.Service.User;

namespace VELVERO.Admin.Services.Service.Menu
{
    public class SysMenuService : ISysMenuService, ISingletonDependency
    {
        private readonly ISqlSugarClient _dbContext;
        private readonly SysUserRoleService _sysUserRoleService;
        private readonly SysRoleMenuService _sysRoleMenuService;

        public SysMenuService(ISqlSugarClient context, SysRoleMenuService sysRoleMenuService,
            SysUserRoleService sysUserRoleService)
        {
            _dbContext = context;
            _sysUserRoleService = sysUserRoleService;
            _sysRoleMenuService = sysRoleMenuService;
        }

        /// <summary>
        /// 获取当前登陆人菜单树
        /// </summary>
        public async Task<List<MenuOutput>> GetLoginMenuTree()
        {
            // With no signed-in user there is nothing to filter by, so an empty list is returned
            // rather than a tree.
            var currentUser = AppSession.CurrentUser;
            if (currentUser == null)
            {
                return new List<MenuOutput>();
            }

            // A missing tenant becomes 0. GetSugarQueryableAndTenantId overwrites this value for
            // any user who is not a super administrator, so it only matters for super admins,
            // where 0 means no tenant restriction.
            var tenantId = currentUser.TenantId ?? 0;
            var query = GetSugarQueryableAndTenantId(tenantId).SugarQueryable;

            //是超级管理员返回所有菜单
            if (currentUser.IsSuperAdmin || currentUser.IsSysAdmin)
            {
                // Buttons are excluded and only enabled rows are kept. ToTreeAsync nests rows
                // through Pid starting at root Pid 0, with OrderNo and then Id ordering siblings.
                var menuList = await query
                    .Where(u => u.Type != MenuType.Button && u.Status == DefStatus.Enable)
                    .OrderBy(u => new { u.OrderNo, u.Id })
                    .ToTreeAsync(u => u.Children, u => u.Pid, 0);
                return menuList.Adapt<List<MenuOutput>>();
            }

            //查询角色菜单
            var menuIdList = await GetMenuIdList();
            // A user whose roles grant no menus gets the full enabled menu tree from
            // GetFallbackMenuTreeAsync rather than an empty one.
            if (menuIdList == null || menuIdList.Count == 0)
            {
                var fallbackMenus = await GetFallbackMenuTreeAsync();
                return fallbackMenus.Adapt<List<MenuOutput>>();
            }
            // ToTreeAsync takes this id filter as an object array, so the long ids are boxed here.
            var topMenuIdList = menuIdList.Select(d => (object)d).ToArray();
            var menuTree = await query
                .Where(u => u.Type != MenuType.Button && u.Status == DefStatus.Enable)
                .OrderBy(u => new { u.OrderNo, u.Id })
                .ToTreeAsync(u => u.Children, u => u.Pid, 0, topMenuIdList);
            // If the role ids match nothing in the tenant-filtered query, the unfiltered fallback
            // tree is returned as well.
            if (menuTree == null || menuTree.Count == 0)
            {
                menuTree = await GetFallbackMenuTreeAsync();
            }
            return menuTree.Adapt<List<MenuOutput>>();
        }

        /// <summary>
        /// 获取用户菜单Id
        /// </summary>
        public async Task<List<long>> GetMenuIdList()
        {
            var currentUser = AppSession.CurrentUser;
            if (currentUser == null)
            {
                return new List<long>();
            }

            // The second lookup needs the role ids from the first: roles of the user, then menu
            // ids granted to those roles.
            var roleIdList = await _sysUserRoleService.GetUserRoleIdList(currentUser.Id);
            return await _sysRoleMenuService.GetRoleMenuIdList(roleIdList);
        }

        /// <summary>
        /// 获取表和替换租户id
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public (ISugarQueryable<SysMenu, SysTenantMenu> SugarQueryable, long TenantId) GetSugarQueryableAndTenantId(
            long tenantId)
        {
            // Only a super administrator can query another tenant's menus. Everyone else is pinned
            // to their own TenantId, and the argument is ignored for them.
            if (!AppSession.CurrentUser.IsSuperAdmin) tenantId = AppSession.CurrentUser.TenantId.Value;
            ISugarQueryable<SysMenu, SysTenantMenu> sugarQueryable;
            //租户超级管理员菜单默认继承租户菜单的数据
            if (AppSession.CurrentUser.IsSuperAdmin)
            {
                if (tenantId <= 0)
                {
                    // InnerJoinIF with false adds no join, so this selects every menu row. The
                    // SysTenantMenu type only keeps the queryable shape the same across all
                    // branches.
                    sugarQueryable = _dbContext.Queryable<SysMenu>()
                        .InnerJoinIF<SysTenantMenu>(false, (u, t) => true);
                }
                else
                {
                    //处理超级管理员指定租户id
                    var menuIds = _dbContext.Queryable<SysTenantMenu>()
                                      .Where(u => u.TenantId == tenantId)
                                      .ToList(u => u.MenuId) ?? new List<long>();
                    // Distinct drops repeated links; for example, two link rows for menu 12 leave
                    // a single 12 in the list.
                    menuIds = menuIds.Distinct().ToList();
                    // There is still no join here; the tenant restriction is applied instead as an
                    // IN filter on the collected ids.
                    sugarQueryable = _dbContext.Queryable<SysMenu>()
                        .InnerJoinIF<SysTenantMenu>(false, (u, t) => true)
                        .Where(u => menuIds.Contains(u.Id));
                }
            }
            //系统组管理员获取全部菜单
            else if (AppSession.CurrentUser.IsSysAdmin)
            {
                sugarQueryable = _dbContext.Queryable<SysMenu>()
                    .InnerJoinIF<SysTenantMenu>(false, (u, t) => true);
            }
            else //当前系统登录的非系统管理员
            {
                //tenantId=0 时去掉租户菜单表过滤:InnerJoinIF(tenantId>0)
                sugarQueryable = _dbContext.Queryable<SysMenu>()
                    .InnerJoinIF<SysTenantMenu>(tenantId > 0,
                        (u, t) => t.TenantId == tenantId && u.Id == t.MenuId);
            }

            // The returned TenantId is the effective one after the override above, which is not
            // necessarily the argument passed in.
            return (sugarQueryable, tenantId);
        }

        /// <summary>
        /// Uses the same filter and ordering as the admin branch, but on SysMenu alone with no
        /// tenant restriction, so it can return menus the tenant has no link to.
        /// </summary>
        private async Task<List<SysMenu>> GetFallbackMenuTreeAsync()
        {
            return await _dbContext.Queryable<SysMenu>()
                .Where(u => u.Type != MenuType.Button && u.Status == DefStatus.Enable)
                .OrderBy(u => new { u.OrderNo, u.Id })
                .ToTreeAsync(u => u.Children, u => u.Pid, 0);
        }

        /// <summary>
        /// 全量菜单（平铺，按 orderNo、id 排序）供系统管理端菜单管理页使用。
        /// </summary>
        public async Task<List<SysMenu>> GetAllMenusForManageAsync()
        {
            // Rows are sorted by OrderNo, with Id as the second key.
            return await _dbContext.Queryable<SysMenu>()
                .OrderBy(m => m.OrderNo)
                .OrderBy(m => m.Id)
                .ToListAsync();
        }

        public async Task<(bool Success, string Message, long NewMenuId)> CreateMenuAsync(SysMenu input)
        {
            // Validation failures return a message tuple instead of throwing, with 0 as the new
            // id.
            if (string.IsNullOrWhiteSpace(input.Title))
                return (false, "菜单名称不能为空", 0);

            var all = await GetAllMenusForManageAsync();
            // Pid 0 marks a root menu. Any other parent must already exist, which is checked
            // against the full list loaded into memory.
            if (input.Pid != 0 && all.All(m => m.Id != input.Pid))
                return (false, "父级菜单不存在", 0);

            // The id is generated here rather than by the database, so it is known before the
            // insert and can be used for the tenant link.
            var id = SnowflakeId.Next();
            input.Id = id;
            input.CreateTime = DateTime.Now;
            input.UpdateTime = null;
            // 避免 SqlSugar 插入时对 Children 递归写入
            input.Children = new List<SysMenu>();

            // Zero affected rows is reported as a failure, and the tenant link is then skipped.
            var affected = await _dbContext.Insertable(input).ExecuteCommandAsync();
            if (affected <= 0)
                return (false, "保存失败", 0);

            // 默认租户模式下与 sys_menu 无 FK，须为当前租户补一条 sys_tenant_menu，否则登录菜单树会丢弃该条
            await TryLinkCurrentTenantMenuAsync(id);
            return (true, "保存成功", id);
        }

        public async Task<(bool Success, string Message)> UpdateMenuAsync(SysMenu input)
        {
            // A non-positive id is rejected before any query runs.
            if (input.Id <= 0)
                return (false, "无效的菜单 Id");
            if (string.IsNullOrWhiteSpace(input.Title))
                return (false, "菜单名称不能为空");

            var all = await GetAllMenusForManageAsync();
            var existing = all.FirstOrDefault(m => m.Id == input.Id);
            if (existing == null)
                return (false, "菜单不存在");
            // A root menu (Pid 0) needs no parent checks. Otherwise the parent must exist and must
            // be neither the menu itself nor one of its descendants.
            if (input.Pid != 0)
            {
                if (all.All(m => m.Id != input.Pid))
                    return (false, "父级菜单不存在");
                if (NewParentIsInsideMenuSubtree(input.Id, input.Pid, all))
                    return (false, "不能将父级设为当前菜单或其子菜单");
            }

            // Fields are copied onto the loaded entity, so CreateTime and any column not listed
            // keep their stored values. Title is trimmed, while other strings are stored as given.
            existing.Pid = input.Pid;
            existing.Type = input.Type;
            existing.Name = input.Name;
            existing.Path = input.Path;
            existing.Component = input.Component;
            existing.Redirect = input.Redirect;
            existing.Permission = input.Permission;
            existing.Title = input.Title.Trim();
            existing.Icon = input.Icon;
            existing.IsIframe = input.IsIframe;
            existing.OutLink = input.OutLink;
            existing.IsHide = input.IsHide;
            existing.IsKeepAlive = input.IsKeepAlive;
            existing.IsAffix = input.IsAffix;
            existing.OrderNo = input.OrderNo;
            existing.Status = input.Status;
            existing.Remark = input.Remark;
            existing.UpdateTime = DateTime.Now;

            var affected = await _dbContext.Updateable(existing).ExecuteCommandAsync();
            return affected > 0 ? (true, "保存成功") : (false, "更新失败");
        }

        public async Task<(bool Success, string Message)> DeleteMenuAsync(long id)
        {
            if (id <= 0)
                return (false, "无效的菜单 Id");
            // Deletion is refused while any row has this menu as its parent, so a subtree has to
            // be removed leaf first.
            var childCount = await _dbContext.Queryable<SysMenu>().Where(m => m.Pid == id).CountAsync();
            if (childCount > 0)
                return (false, "存在子菜单，请先删除子节点");

            // Role and tenant links are removed before the menu row, each as its own command. An
            // id with no menu row ends with zero affected rows and the failure message.
            await _dbContext.Deleteable<SysRoleMenu>().Where(r => r.MenuId == id).ExecuteCommandAsync();
            await _dbContext.Deleteable<SysTenantMenu>().Where(t => t.MenuId == id).ExecuteCommandAsync();
            var affected = await _dbContext.Deleteable<SysMenu>().Where(m => m.Id == id).ExecuteCommandAsync();
            return affected > 0 ? (true, "已删除") : (false, "删除失败");
        }

        /// <summary>
        /// 当前用户有租户时，将本租户关联到新菜单，否则登录接口的 GetLoginMenuTree 内关联查询会判 MenuId 不存在而整段丢弃。
        /// </summary>
        private async Task TryLinkCurrentTenantMenuAsync(long menuId)
        {
            // Users without a tenant, or with a tenant id of 0 or less, get no link.
            var tenantId = AppSession.CurrentUser?.TenantId;
            if (tenantId == null || tenantId <= 0)
                return;
            // The existence check keeps a repeated call for the same menu from adding a second
            // link row.
            var exists = await _dbContext.Queryable<SysTenantMenu>()
                .AnyAsync(t => t.TenantId == tenantId && t.MenuId == menuId);
            if (exists)
                return;
            await _dbContext.Insertable(new SysTenantMenu
            {
                Id = SnowflakeId.Next(),
                TenantId = tenantId.Value,
                MenuId = menuId
            }).ExecuteCommandAsync();
        }

        /// <summary>
        /// Walks upward from the proposed parent through Pid links in the in-memory list. Example:
        /// menu 5 has child 8 (Pid 5); moving 5 under 8 starts at 8, finds Pid 5 equal to the menu
        /// id and returns true. Reaching Pid 0, or an id not in the list, means the new parent lies
        /// outside the subtree. The 5000-step guard ends the walk if the Pid links loop.
        /// </summary>
        private static bool NewParentIsInsideMenuSubtree(long menuId, long newPid, List<SysMenu> all)
        {
            if (newPid == 0) return false;
            if (newPid == menuId) return true;
            SysMenu? cur = all.FirstOrDefault(x => x.Id == newPid);
            for (var guard = 0; guard < 5000 && cur != null; guard++)
            {
                if (cur.Pid == menuId) return true;
                if (cur.Pid == 0) return false;
                cur = all.FirstOrDefault(x => x.Id == cur.Pid);
            }

            return false;
        }
    }
}
