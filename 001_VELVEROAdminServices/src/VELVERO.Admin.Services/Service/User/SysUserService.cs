/*
 * Manages user rows in the JeecgSysUser table: paged search, account-uniqueness checks, create,
 * update, status toggle and logical delete. Local long ids are stored as invariant-culture
 * strings, and local enums map to integer codes (sex 1 or 2, status 1 or 2) through ToJeecgSex and
 * MapToOutput. Every write that affects at least one row then hands the same change to
 * IUserSyncOutbox. A write that matches no row enqueues nothing.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Configuration;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Core.Util;
using VELVERO.Admin.Core.Extension;
using VELVERO.Admin.Core.Service.User.Dto;
using VELVERO.Admin.Core.SqlSugar;
using VELVERO.Admin.Core.Service.User.Params;
using VELVERO.Admin.Services.User.Dto;
using VELVERO.Admin.Core.Services;
using Microsoft.Extensions.Logging;
using ErrCode = VELVERO.Admin.Core.ErrCode;

namespace VELVERO.Admin.Services.Service.User;

/// <summary>
/// 系统用户服务
/// </summary>
public class SysUserService : ISysUserService, ISingletonDependency
{
    private readonly ISqlSugarClient _dbContext;
    private readonly IConfiguration _configuration;
    private readonly IUserSyncOutbox _userSyncOutbox;

    public SysUserService(ISqlSugarClient dbContext, IConfiguration configuration, IUserSyncOutbox userSyncOutbox)
    {
        _dbContext = dbContext;
        _configuration = configuration;
        _userSyncOutbox = userSyncOutbox;
    }

    /// <summary>
    /// 获取用户列表
    /// </summary>
    public async Task<List<SysUser>> GetUsersAsync()
    {
        await Task.CompletedTask;
        return new List<SysUser>();
    }

    /// <summary>
    /// 获取用户分页列表
    /// </summary>
    public async Task<SqlSugarPagedList<UserOutput>> PageAsync(PageUserInput input)
    {
        // Rows with DelFlag null or 0 count as live. The delete methods set 1, which hides those
        // rows here and in AccountExistsAsync.
        var query = _dbContext.Queryable<JeecgSysUser>()
            .ClearFilter()
            .Where(u => (u.DelFlag == null || u.DelFlag == 0))
            .WhereIF(!string.IsNullOrWhiteSpace(input.Account), u => u.Username == input.Account.Trim())
            .WhereIF(!string.IsNullOrWhiteSpace(input.RealName), u => u.Realname.Contains(input.RealName))
            .WhereIF(!string.IsNullOrWhiteSpace(input.Phone), u => u.Phone.Contains(input.Phone))
            .OrderBy(u => u.CreateTime, OrderByType.Desc);

        if (input.Sex != null)
        {
            // 未知：Jeecg 性别不是 1/2（含空），与 MapToOutput 一致
            var sexValue = ToJeecgSex(input.Sex);
            query = sexValue == null
                ? query.Where(u => u.Sex == null || (u.Sex != 1 && u.Sex != 2))
                : query.Where(u => u.Sex == sexValue);
        }

        if (input.Status != null)
        {
            // Any requested status other than 启用 filters on code 2. Rows holding other codes, or
            // null, match neither choice even though MapToOutput shows them as 禁用.
            var statusValue = input.Status == StatusEnum.启用 ? 1 : 2;
            query = query.Where(u => u.Status == statusValue);
        }

        RefAsync<int> total = 0;
        // The paging totals use the same ceiling formula as the tenant list. For example, 45 rows
        // at 20 per page gives 3 pages.
        var list = await query.ToPageListAsync(input.Page, input.PageSize, total);

        var items = list.Select(MapToOutput).ToList();
        return new SqlSugarPagedList<UserOutput>
        {
            Page = input.Page,
            PageSize = input.PageSize,
            Total = total,
            TotalPages = input.PageSize > 0 ? (int)Math.Ceiling((double)total / input.PageSize) : 0,
            HasNextPage = input.PageSize > 0 && input.Page < (int)Math.Ceiling((double)total / input.PageSize),
            HasPrevPage = input.Page > 1,
            Items = items
        };
    }

    /// <summary>
    /// 判断账号是否已存在
    /// </summary>
    public async Task<bool> AccountExistsAsync(string account, long? excludeUserId = null)
    {
        var query = _dbContext.Queryable<JeecgSysUser>()
            .ClearFilter()
            .Where(u => (u.DelFlag == null || u.DelFlag == 0) && u.Username == account);

        // An exclude id of 0 is treated as no exclusion. The id is compared in its string form
        // because the column is text.
        if (excludeUserId.HasValue && excludeUserId.Value != 0)
        {
            var excludeIdStr = excludeUserId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            query = query.Where(u => u.Id != excludeIdStr);
        }

        return await query.AnyAsync();
    }

    /// <summary>
    /// 添加用户
    /// </summary>
    public async Task<int> CreateAsync(SysUser sysUser)
    {
        // DefaultTenantId comes from configuration and falls back to 1002 when unset.
        var defaultTenantId = (int?)_configuration.GetValue<long?>("JeecgIntegration:DefaultTenantId") ?? 1002;
        var now = DateTime.Now;

        // The id comes from SnowflakeId as a string. A blank password is stored as an empty
        // string; otherwise it is encrypted with CryptogramUtil. New users always start with
        // Status 1 and DelFlag 0.
        var jeecgUser = new JeecgSysUser
        {
            Id = SnowflakeId.Next().ToString(System.Globalization.CultureInfo.InvariantCulture),
            Username = sysUser.Account,
            Realname = sysUser.RealName,
            Password = string.IsNullOrWhiteSpace(sysUser.Password)
                ? string.Empty
                : CryptogramUtil.Encrypt(sysUser.Password),
            Salt = null,
            Sex = ToJeecgSex(sysUser.Sex),
            Birthday = sysUser.Birthday,
            Phone = sysUser.Phone,
            Email = sysUser.Email,
            Status = 1,
            DelFlag = 0,
            LoginTenantId = defaultTenantId,
            CreateBy = AppSession.CurrentUser?.Account,
            CreateTime = now,
            UpdateTime = now
        };

        var affected = await _dbContext.Insertable(jeecgUser).ExecuteCommandAsync();

        if (affected > 0)
        {
            // 落本地 outbox，后台异步推送；推送失败也不回滚本地成功。
            _userSyncOutbox.EnqueueCreateAsync(
                jeecgUser.Id,
                jeecgUser.Username ?? string.Empty,
                jeecgUser.Realname,
                jeecgUser.Sex,
                jeecgUser.Birthday,
                jeecgUser.Phone,
                jeecgUser.Email,
                jeecgUser.Status ?? 1,
                jeecgUser.CreateBy);
        }

        return affected;
    }

    /// <summary>
    /// 修改用户信息（仅覆盖本页编辑范围字段）
    /// </summary>
    public async Task<int> UpdateAsync(SysUser sysUser)
    {
        // Account is trimmed, and a null account becomes empty. The other listed columns are
        // written as given, so null RealName, Phone or Email clear the stored values.
        var idStr = sysUser.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var now = DateTime.Now;
        var updater = AppSession.CurrentUser?.Account;
        // Every status other than 启用 is stored as 2.
        var jeecgStatus = sysUser.Status == StatusEnum.启用 ? 1 : 2;
        var jeecgSex = ToJeecgSex(sysUser.Sex);
        var account = (sysUser.Account ?? string.Empty).Trim();

        // Only the columns in this initializer are written. An id with no row gives 0 affected and
        // no outbox entry.
        var affected = await _dbContext.Updateable<JeecgSysUser>()
            .SetColumns(u => new JeecgSysUser
            {
                Username = account,
                Realname = sysUser.RealName,
                Sex = jeecgSex,
                Birthday = sysUser.Birthday,
                Phone = sysUser.Phone,
                Email = sysUser.Email,
                Status = jeecgStatus,
                UpdateBy = updater,
                UpdateTime = now
            })
            .Where(u => u.Id == idStr)
            .ExecuteCommandAsync();

        if (affected > 0)
        {
            _userSyncOutbox.EnqueueUpdateAsync(
                idStr,
                account,
                sysUser.RealName,
                jeecgSex,
                sysUser.Birthday,
                sysUser.Phone,
                sysUser.Email,
                jeecgStatus,
                updater);
        }

        return affected;
    }

    /// <summary>
    /// 修改用户状态
    /// </summary>
    public async Task<int> ToggleStatus(SysUser sysUser)
    {
        var idStr = sysUser.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var jeecgStatus = sysUser.Status == StatusEnum.启用 ? 1 : 2;
        var now = DateTime.Now;
        var updater = AppSession.CurrentUser?.Account;

        // Only the status and audit columns change. Name, contact and delete fields stay as they
        // are.
        var affected = await _dbContext.Updateable<JeecgSysUser>()
            .SetColumns(u => new JeecgSysUser
            {
                Status = jeecgStatus,
                UpdateBy = updater,
                UpdateTime = now
            })
            .Where(u => u.Id == idStr)
            .ExecuteCommandAsync();

        if (affected > 0)
        {
            _userSyncOutbox.EnqueueToggleStatusAsync(idStr, jeecgStatus, updater);
        }

        return affected;
    }

    /// <summary>
    /// 删除用户（逻辑删）
    /// </summary>
    public async Task<int> DeleteAsync(long id)
    {
        var idStr = id.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Only DelFlag is set; UpdateTime and UpdateBy keep their old values. The account name
        // then stops counting as taken in AccountExistsAsync.
        var affected = await _dbContext.Updateable<JeecgSysUser>()
            .SetColumns(u => new JeecgSysUser
            {
                DelFlag = 1
            })
            .Where(u => u.Id == idStr)
            .ExecuteCommandAsync();

        if (affected > 0)
        {
            _userSyncOutbox.EnqueueDeleteAsync(idStr);
        }

        return affected;
    }

    /// <summary>
    /// 批量删除用户（逻辑删）
    /// </summary>
    public async Task<int> BatchDeleteAsync(List<long> ids)
    {
        // A null or empty list returns 0 without touching the database.
        if (ids == null || ids.Count == 0)
        {
            return 0;
        }

        var idStrings = ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();

        // The Contains on the id list becomes a single IN condition, so all matching rows change
        // in one statement.
        var affected = await _dbContext.Updateable<JeecgSysUser>()
            .SetColumns(u => new JeecgSysUser
            {
                DelFlag = 1
            })
            .Where(u => idStrings.Contains(u.Id))
            .ExecuteCommandAsync();

        // The full id list is enqueued once any row matches, including ids that matched nothing.
        if (affected > 0)
        {
            _userSyncOutbox.EnqueueBatchDeleteAsync(idStrings);
        }

        return affected;
    }

    /// <summary>
    /// 读取当前全局最大用户ID（用于对齐同步游标）
    /// 直接返回当前毫秒时间戳
    /// </summary>
    public async Task<long> ReadMaxIdAsync()
    {
        await Task.CompletedTask;
        // The value is derived from the UTC clock, not from stored data, so two calls in the same
        // millisecond return the same number.
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private static UserOutput MapToOutput(JeecgSysUser u)
    {
        // An id that does not parse as a long leaves 0 in the output.
        long.TryParse(u.Id, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id);

        // Sex codes other than 1 or 2, including null, show as 未知. Any status other than 1 shows
        // as 禁用.
        var sex = u.Sex == 1 ? GenderEnum.男 : u.Sex == 2 ? GenderEnum.女 : GenderEnum.未知;
        var status = u.Status == 1 ? StatusEnum.启用 : StatusEnum.禁用;

        return new UserOutput
        {
            Id = id,
            Account = u.Username ?? string.Empty,
            RealName = u.Realname ?? string.Empty,
            NickName = !string.IsNullOrWhiteSpace(u.Realname) ? u.Realname! : (u.Username ?? string.Empty),
            Avatar = u.Avatar,
            Sex = sex,
            Birthday = u.Birthday,
            Phone = u.Phone,
            Email = u.Email,
            OfficePhone = u.Telephone,
            Status = status,
            CreateTime = u.CreateTime,
            OrgName = u.OrgCode ?? string.Empty,
            PosName = u.PositionType ?? string.Empty,
            RoleName = string.Empty,
            AccountType = AccountTypeEnum.成员
        };
    }

    /// <summary>
    /// Both 未知 and a null gender map to null, which PageAsync's unknown-sex filter matches
    /// alongside any code that is not 1 or 2.
    /// </summary>
    private static int? ToJeecgSex(GenderEnum? sex)
    {
        return sex switch
        {
            GenderEnum.男 => 1,
            GenderEnum.女 => 2,
            _ => null
        };
    }
}
