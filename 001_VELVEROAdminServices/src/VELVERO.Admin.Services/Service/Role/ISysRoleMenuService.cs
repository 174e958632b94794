using VELVERO.Admin.Core;

namespace VELVERO.Admin.Services.Service.Role;

public interface ISysRoleMenuService
{
    /// <summary>
    /// 获取当前登录用户的角色菜单编号数组
    /// </summary>
    Task<List<long>> GetRoleMenuIdList(List<long> roleIdList);
}
