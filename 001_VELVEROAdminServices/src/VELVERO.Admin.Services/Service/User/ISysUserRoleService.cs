namespace VELVERO.Admin.Services.Service.User;

public interface ISysUserRoleService
{
    /// <summary>
    /// 获取当前登录用户的角色编号数组
    /// </summary>
    Task<List<long>> GetUserRoleIdList(long userId);
}
