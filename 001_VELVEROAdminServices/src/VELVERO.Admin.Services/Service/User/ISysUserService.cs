using VELVERO.Admin.Core;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Services.Service.Jeecg;

namespace VELVERO.Admin.Services.Service.User;

public interface ISysUserService
{
    Task<List<SysUser>> GetUsersAsync();
    /// <summary>
    /// 分页读取本地 SQLite 用户列表（新增、修改、禁用）。
    /// </summary>
    Task<SqlSugarPagedList<UserOutput>> PageAsync(PageUserInput input);
    /// <summary>
    /// 批量删除本地用户。
    /// </summary>
    Task<int> BatchDeleteAsync(List<long> ids);
    /// <summary>
    /// 按 ID 删除本地单条用户。
    /// </summary>
    Task<int> DeleteAsync(long id);
    /// <summary>
    /// 仅写入本地 SQLite（新增）。
    /// </summary>
    Task<int> CreateAsync(SysUser sysUser);
    /// <summary>
    /// 仅写入本地 SQLite（修改）。
    /// </summary>
    Task<int> UpdateAsync(SysUser sysUser);
    /// <summary>
    /// 读取本地最大 ID，用于 JeecgBoot 侧生成新 ID 后再回写。
    /// </summary>
    Task<long> ReadMaxIdAsync();
    /// <summary>
    /// 检查本地账号是否已存在（可排除指定 ID）。
    /// </summary>
    Task<bool> AccountExistsAsync(string account, long? excludeUserId = null);
    /// <summary>
    /// 切换本地状态：Status 0=正常，1=禁用。
    /// </summary>
    Task<int> ToggleStatus(SysUser sysUser);
}
