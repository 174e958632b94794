/*
 * SqlSugar entity classes for the local database: menus, tenant/role menu links, user-role links,
 * roles, tenants, config values and a local mirror of Jeecg users. SqlSugarSetup passes each of
 * these classes to InitTables, so every public property becomes a column when the tables are
 * created at startup. The only exception is SysMenu.Children, which is marked IsIgnore; it exists
 * only in memory so a flat menu list can be built into a tree via Pid. The three link classes hold
 * pairs of Id values, and the code here does not enforce that those ids exist. Property
 * initializers give new objects their defaults before insert: enabled status, order 100,
 * keep-alive menus, an all-data role scope, SQLite tenant storage and registration off.
 * JeecgSysUser keeps the Jeecg numeric codes as nullable ints and uses a string Id, so rows copied
 * from Jeecg keep their original keys.
 */
using SqlSugar;

namespace VELVERO.Admin.Core;

/// <summary>
/// 系统菜单表
/// </summary>
public class SysMenu
{
    /// <summary>
    /// Other menus point to this value through Pid, and the link tables point to it through MenuId.
    /// </summary>
    public long Id { get; set; }

    /// <summary>父级 Id（0 为根级）</summary>
    public long Pid { get; set; }

    /// <summary>
    /// The menu type as an enum, stored as its value.
    /// </summary>
    public MenuTypeEnum Type { get; set; }

    /// <summary>路由名称</summary>
    public string? Name { get; set; }

    public string? Path { get; set; }

    public string? Component { get; set; }

    public string? Redirect { get; set; }

    /// <summary>权限标识</summary>
    public string? Permission { get; set; }

    /// <summary>
    /// Defaults to empty rather than null, so seeded or new menus always have a non-null title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public string? Icon { get; set; }

    public bool IsIframe { get; set; }

    public string? OutLink { get; set; }

    public bool IsHide { get; set; }

    /// <summary>
    /// Menus keep their page alive by default unless the seed or the caller sets false.
    /// </summary>
    public bool IsKeepAlive { get; set; } = true;

    public bool IsAffix { get; set; }

    /// <summary>
    /// A default of 100 puts items without an explicit order after any item given a lower number.
    /// </summary>
    public int OrderNo { get; set; } = 100;

    /// <summary>
    /// New menus start enabled.
    /// </summary>
    public StatusEnum Status { get; set; } = StatusEnum.Enable;

    public string? Remark { get; set; }

    /// <summary>
    /// SqlSugarSetup fills this with local time when seeding; it is null otherwise unless the
    /// caller sets it.
    /// </summary>
    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }

    /// <summary>子菜单（树形，非表字段）</summary>
    [SugarColumn(IsIgnore = true)]
    public List<SysMenu> Children { get; set; } = new();
}

/// <summary>
/// 租户菜单表
/// </summary>
public class SysTenantMenu
{
    public long Id { get; set; }

    public long TenantId { get; set; }

    /// <summary>
    /// Refers to SysMenu.Id; together with TenantId it records which menus a tenant has.
    /// </summary>
    public long MenuId { get; set; }
}

/// <summary>
/// 角色菜单表
/// </summary>
public class SysRoleMenu
{
    public long Id { get; set; }

    public long RoleId { get; set; }

    /// <summary>
    /// Refers to SysMenu.Id; together with RoleId it grants a menu to a role.
    /// </summary>
    public long MenuId { get; set; }
}

/// <summary>
/// 用户角色表
/// </summary>
public class SysUserRole
{
    public long Id { get; set; }

    public long UserId { get; set; }

    /// <summary>
    /// Refers to SysRole.Id; a user holding several roles has one row per role.
    /// </summary>
    public long RoleId { get; set; }
}

/// <summary>
/// 系统角色表
/// </summary>
public class SysRole
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public long TenantId { get; set; }

    /// <summary>
    /// New roles default to the All data scope unless the caller narrows it.
    /// </summary>
    public DataScopeEnum DataScope { get; set; } = DataScopeEnum.All;

    public StatusEnum Status { get; set; } = StatusEnum.Enable;

    public int OrderNo { get; set; } = 100;

    public string? Remark { get; set; }

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 系统租户表
/// </summary>
public class SysTenant
{
    public long Id { get; set; }

    /// <summary>租管用户 Id</summary>
    public long UserId { get; set; }

    public long OrgId { get; set; }

    public TenantTypeEnum TenantType { get; set; }

    /// <summary>
    /// Tenants default to SQLite, matching the local database type used by SqlSugarSetup.
    /// </summary>
    public DbType DbType { get; set; } = DbType.Sqlite;

    public string? Connection { get; set; }

    public string? ConfigId { get; set; }

    public string? SlaveConnections { get; set; }

    /// <summary>
    /// Registration is off (N) for new tenants.
    /// </summary>
    public YesNoEnum EnableReg { get; set; } = YesNoEnum.N;

    public long? RegWayId { get; set; }

    public string? Logo { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? ViceTitle { get; set; }

    public string? ViceDesc { get; set; }

    public string? Watermark { get; set; }

    public string? Copyright { get; set; }

    public string? Icp { get; set; }

    public string? IcpUrl { get; set; }

    public int OrderNo { get; set; } = 100;

    public string? Remark { get; set; }

    public StatusEnum Status { get; set; } = StatusEnum.Enable;

    public DateTime? CreateTime { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// 系统参数配置表
/// </summary>
public class SysConfig
{
    public long Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string? Value { get; set; }

    public string? Remark { get; set; }

    public DateTime? UpdateTime { get; set; }
}

/// <summary>
/// Jeecg sys_user 本地镜像（jeecg_sys_user，主键为 varchar）
/// </summary>
public class JeecgSysUser
{
    /// <summary>
    /// A string key rather than long, so ids copied from Jeecg are stored unchanged.
    /// </summary>
    public string? Id { get; set; }

    public string? Username { get; set; }

    public string? Realname { get; set; }

    public string? Password { get; set; }

    public string? Salt { get; set; }

    public string? Avatar { get; set; }

    public DateTime? Birthday { get; set; }

    /// <summary>性别：1=男，2=女</summary>
    public int? Sex { get; set; }

    public string? Email { get; set; }

    public string? Phone { get; set; }

    public string? OrgCode { get; set; }

    /// <summary>
    /// Nullable, like the other Jeecg columns, so rows with missing values can still be mirrored.
    /// </summary>
    public int? LoginTenantId { get; set; }

    /// <summary>状态：1=正常，2=冻结</summary>
    public int? Status { get; set; }

    /// <summary>删除标记：0=正常，1=已删除</summary>
    public int? DelFlag { get; set; }

    public string? WorkNo { get; set; }

    public string? Telephone { get; set; }

    public string? CreateBy { get; set; }

    public DateTime? CreateTime { get; set; }

    public string? UpdateBy { get; set; }

    public DateTime? UpdateTime { get; set; }

    public string? DepartIds { get; set; }

    public string? ClientId { get; set; }

    public DateTime? LastPwdUpdateTime { get; set; }

    public string? BpmStatus { get; set; }

    public string? Sign { get; set; }

    public int? SignEnable { get; set; }

    public string? MainDepPostId { get; set; }

    public string? PositionType { get; set; }

    public int? Sort { get; set; }

    public string? IzHideContact { get; set; }
}
