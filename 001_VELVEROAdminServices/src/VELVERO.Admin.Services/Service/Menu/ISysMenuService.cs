using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Menu;

public interface ISysMenuService
{
    Task<List<MenuOutput>> GetLoginMenuTree();

    /// <summary>
    /// 菜单管理页：获取全部菜单数据（不按登录权限过滤）
    /// </summary>
    Task<List<SysMenu>> GetAllMenusForManageAsync();

    /// <summary>
    /// 菜单管理：新增菜单（父级 0 为根级）
    /// </summary>
    Task<(bool Success, string Message, long NewMenuId)> CreateMenuAsync(SysMenu input);

    /// <summary>
    /// 菜单管理：按 ID 更新（不可改上级）
    /// </summary>
    Task<(bool Success, string Message)> UpdateMenuAsync(SysMenu input);

    /// <summary>
    /// 菜单管理：按 ID 删除；存在子菜单时拒绝
    /// </summary>
    Task<(bool Success, string Message)> DeleteMenuAsync(long id);
}
