/*
 * Reads the role ids assigned to a user from the SysUserRole table through the SqlSugar client
 * this service holds. A single query filters rows by user id and returns only the RoleId column.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Web;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Core.Util;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.Core.Service.User.Dto;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Core.Service.User.Params;
using VELVERO.Admin.Services.User.Dto;

namespace VELVERO.Admin.Services.Service.User;

/// <summary>
/// 用户角色服务
/// </summary>
public class SysUserRoleService : ISysUserRoleService, ISingletonDependency
{
    private readonly ISqlSugarClient _dbContext;

    public SysUserRoleService(ISqlSugarClient context)
    {
        _dbContext = context;
    }

    /// <summary>
    /// 通过用户id获取角色列表
    /// </summary>
    /// <param name="userId">用户id</param>
    /// <returns>角色id列表</returns>
    public async Task<List<long>> GetUserRoleIdList(long userId)
    {
        // No Distinct is applied, so duplicate SysUserRole rows for the same role would return
        // that id more than once.
        return await _dbContext.Queryable<SysUserRole>()
            .Where(u => u.UserId == userId)
            .Select(u => u.RoleId)
            .ToListAsync();
    }
}
