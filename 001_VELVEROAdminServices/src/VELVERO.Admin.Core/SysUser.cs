/*
 * Maps the local user table through SqlSugar and also serves as the logged-in session user. It
 * holds mirrored Jeecg fields and login audit data. Age, IsSuperAdmin and IsSysAdmin are computed
 * and marked IsIgnore, so they have no columns. Age subtracts one from the year difference when
 * this year's birthday has not come yet: a June birthday checked in March gives one year less.
 * SysOrg is the organization that the OrgId navigation loads.
 */
using SqlSugar;

namespace VELVERO.Admin.Core;

/// <summary>
/// 系统用户表（本地 sys_user，附 Jeecg 镜像字段；同时作为会话用户）
/// </summary>
public class SysUser
{
    public long Id { get; set; }

    public string Account { get; set; } = string.Empty;

    public string RealName { get; set; } = string.Empty;

    public string? NickName { get; set; }

    /// <summary>
    /// Checked against the Jeecg rule together with JeecgPasswordSalt, so it must keep the form
    /// that rule produces.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>Jeecg 密码盐（与 Password 配合按 Jeecg 规则校验）</summary>
    public string? JeecgPasswordSalt { get; set; }

    public string? Avatar { get; set; }

    public DateTime? Birthday { get; set; }

    /// <summary>
    /// Defaults to the unknown gender when nothing is set.
    /// </summary>
    public GenderEnum Sex { get; set; } = GenderEnum.未知;

    /// <summary>年龄（按生日计算）</summary>
    [SugarColumn(IsIgnore = true)]
    public int Age => Birthday == null ? 0 : DateTime.Today.Year - Birthday.Value.Year - (DateTime.Today < Birthday.Value.Date.AddYears(DateTime.Today.Year - Birthday.Value.Year) ? 1 : 0);

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Address { get; set; }

    public string? OfficePhone { get; set; }

    public string? JobNum { get; set; }

    public string? IdCardNum { get; set; }

    public string? PosTitle { get; set; }

    public string? Remark { get; set; }

    /// <summary>
    /// New users start enabled.
    /// </summary>
    public StatusEnum Status { get; set; } = StatusEnum.Enable;

    /// <summary>
    /// Drives IsSuperAdmin and IsSysAdmin. New users default to a normal account.
    /// </summary>
    public AccountTypeEnum AccountType { get; set; } = AccountTypeEnum.NormalUser;

    /// <summary>
    /// Nullable, unlike OrgId and PosId, which hold 0 when unset.
    /// </summary>
    public long? TenantId { get; set; }

    public long OrgId { get; set; }

    /// <summary>
    /// A one-to-one navigation keyed by OrgId. It is filled only when a query includes it.
    /// </summary>
    [Navigate(NavigateType.OneToOne, nameof(OrgId))]
    public SysOrg? SysOrg { get; set; }

    public long PosId { get; set; }

    /// <summary>
    /// Holds the update time of the Jeecg copy of this user, kept apart from the local UpdateTime.
    /// </summary>
    public DateTime? JeecgUpdateTime { get; set; }

    public string? JeecgBizUserId { get; set; }

    public string? JeecgOrgCode { get; set; }

    /// <summary>
    /// Holds the depart ids as one string, not a list.
    /// </summary>
    public string? JeecgDepartIds { get; set; }

    public string? LastLoginIp { get; set; }

    public DateTime? LastLoginTime { get; set; }

    public string? LastLoginDevice { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }

    /// <summary>是否超级管理员</summary>
    [SugarColumn(IsIgnore = true)]
    public bool IsSuperAdmin => AccountType == AccountTypeEnum.SuperAdmin;

    /// <summary>是否系统管理员</summary>
    [SugarColumn(IsIgnore = true)]
    public bool IsSysAdmin => AccountType == AccountTypeEnum.SysAdmin;
}

/// <summary>
/// 系统机构表
/// </summary>
public class SysOrg
{
    public long Id { get; set; }

    /// <summary>
    /// Pid refers to another SysOrg Id.
    /// </summary>
    public long Pid { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Code { get; set; }
}
