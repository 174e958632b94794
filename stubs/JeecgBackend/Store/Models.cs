// JeecgBoot 后端替身：内存表的行类型（字段名、JSON 类型与 Jeecg 实体一致；不可变 record，改动即整行替换）
using System.Text.Json.Serialization;

namespace JeecgBackend.Store;

/// <summary>sys_user。数字字段（sex/status…）是 JSON 数字，loginTenantId/signEnable/sort 是 Jeecg 的 Integer，可为 null；文本字段是字符串或 null</summary>
public sealed record SysUser
{
    public string Id { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string? Realname { get; init; }

    /// <summary>Jeecg 密文（encrypt(username, password, salt)，小写 hex）；只有 scada 列表返回</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; init; }

    /// <summary>8 位盐；只有 scada 列表返回</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Salt { get; init; }

    public string? Avatar { get; init; }
    /// <summary>生日 "yyyy-MM-dd"（Jeecg @JsonFormat(pattern="yyyy-MM-dd")）</summary>
    public string? Birthday { get; init; }
    /// <summary>1 男 2 女</summary>
    public int Sex { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? OrgCode { get; init; }

    /// <summary>部门名称（列表 / includeDetail 时由服务端填充）</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrgCodeTxt { get; init; }

    /// <summary>1 正常 2 冻结</summary>
    public int Status { get; init; } = 1;
    /// <summary>0 正常 1 已删除</summary>
    public int DelFlag { get; init; }
    public string? WorkNo { get; init; }
    public string? Post { get; init; }
    public string? Telephone { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
    public int ActivitiSync { get; init; } = 1;
    public int UserIdentity { get; init; } = 1;
    /// <summary>逗号分隔的部门 id</summary>
    public string? DepartIds { get; init; }
    /// <summary>逗号分隔的租户 id</summary>
    public string? RelTenantIds { get; init; }
    public string? ClientId { get; init; }
    /// <summary>当前登录租户（未选租户的用户为 null）</summary>
    public int? LoginTenantId { get; init; }
    public string? BpmStatus { get; init; }
    public DateTime? LastPwdUpdateTime { get; init; }
    public string? Sign { get; init; }
    public int? SignEnable { get; init; }
    public string? MainDepPostId { get; init; }
    public string? PositionType { get; init; }
    public int? Sort { get; init; }
    public string? IzHideContact { get; init; } = "0";

    /// <summary>对外输出用：去掉密码与盐（Jeecg 的 WRITE_ONLY 字段）</summary>
    public SysUser WithoutSecrets() => this with { Password = null, Salt = null };

    public IEnumerable<int> TenantIds()
        => (RelTenantIds ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var v) ? v : 0).Where(v => v > 0);

    public IEnumerable<string> DepartIdList()
        => (DepartIds ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>sys_tenant。id 为 JSON 数字（客户端 TryGetInt64），status 1 正常 0 冻结</summary>
public sealed record SysTenant
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public DateTime? BeginDate { get; init; }
    public DateTime? EndDate { get; init; }
    public int Status { get; init; } = 1;
    public string? Trade { get; init; }
    public string? CompanySize { get; init; }
    public string? CompanyAddress { get; init; }
    public string? CompanyLogo { get; init; }
    public string? HouseNumber { get; init; }
    public string? Position { get; init; }
    public string? Department { get; init; }
    public int DelFlag { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>sys_depart（只用于登录返回的 departs 与 orgCodeTxt）</summary>
public sealed record SysDepart
{
    public string Id { get; init; } = string.Empty;
    public string? ParentId { get; init; }
    public string DepartName { get; init; } = string.Empty;
    public string? OrgCode { get; init; }
    /// <summary>1 公司 2 部门 3 岗位</summary>
    public string? OrgCategory { get; init; }
    public int DepartOrder { get; init; }
    public int TenantId { get; init; }
}

/// <summary>sys_permission。menuType：0 一级菜单 1 子菜单 2 按钮权限</summary>
public sealed record SysPermission
{
    public string Id { get; init; } = string.Empty;
    public string? ParentId { get; init; }
    /// <summary>菜单标题</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>路由路径（与客户端 MenuTreeViewModel 路由表一致）</summary>
    public string? Url { get; init; }
    public string? Component { get; init; }
    public string? ComponentName { get; init; }
    public string? Redirect { get; init; }
    public int MenuType { get; init; }
    /// <summary>按钮权限编码，如 system:user:add</summary>
    public string? Perms { get; init; }
    public string? PermsType { get; init; } = "1";
    public double SortNo { get; init; }
    public string? Icon { get; init; }
    public bool Hidden { get; init; }
    public bool KeepAlive { get; init; }
    public string? Status { get; init; } = "1";
    public int DelFlag { get; init; }
}

/// <summary>sys_role；permissionIds 合并了 sys_role_permission（"*" 表示全部）</summary>
public sealed record SysRole
{
    public string Id { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;
    public string RoleCode { get; init; } = string.Empty;
    public string? Description { get; init; }
    public List<string> PermissionIds { get; init; } = new();
}

/// <summary>sys_user_role</summary>
public sealed record SysUserRole
{
    public string Id { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string RoleId { get; init; } = string.Empty;
}

/// <summary>sys_category。hasChild 由服务端按当前数据计算（"1"/"0"）</summary>
public sealed record SysCategory
{
    public string Id { get; init; } = string.Empty;
    /// <summary>根节点为 "0"</summary>
    public string Pid { get; init; } = "0";
    public string Name { get; init; } = string.Empty;
    public string? Code { get; init; }
    public string? HasChild { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
    public string? SysOrgCode { get; init; }
    public int? TenantId { get; init; }
}

/// <summary>sys_dict（delFlag 1 为已删除）</summary>
public sealed record SysDict
{
    public string Id { get; init; } = string.Empty;
    public string DictName { get; init; } = string.Empty;
    public string DictCode { get; init; } = string.Empty;
    public string? Description { get; init; }
    public int DelFlag { get; init; }
    public int Type { get; init; }
    public int? TenantId { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>sys_dict_item（status 1 启用）</summary>
public sealed record SysDictItem
{
    public string Id { get; init; } = string.Empty;
    public string DictId { get; init; } = string.Empty;
    public string ItemText { get; init; } = string.Empty;
    public string ItemValue { get; init; } = string.Empty;
    public string? ItemColor { get; init; }
    public string? Description { get; init; }
    public int SortOrder { get; init; }
    public int Status { get; init; } = 1;
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
    public string? UpdateBy { get; init; }
    public DateTime? UpdateTime { get; init; }
}

/// <summary>sys_log：客户端 SCADA_LOG 上报（HTTP 或 WebSocket 单次上报）落在这里</summary>
public sealed record SysLog
{
    public string Id { get; init; } = string.Empty;
    /// <summary>1 登录日志 2 操作/异常日志</summary>
    public int LogType { get; init; }
    public string? LogContent { get; init; }
    /// <summary>1 查询/登录 4 警告 5 其他/异常</summary>
    public int OperateType { get; init; }
    public string? Userid { get; init; }
    public string? Username { get; init; }
    public string? Ip { get; init; }
    public string? Method { get; init; }
    public string? RequestUrl { get; init; }
    /// <summary>上报通道：POST 或 WS</summary>
    public string? RequestType { get; init; }
    public string? RequestParam { get; init; }
    public long CostTime { get; init; }
    public string? ClientType { get; init; }
    /// <summary>LOGIN / EXCEPTION / WARNING / OPERATION …</summary>
    public string? Category { get; init; }
    public bool? Success { get; init; }
    public string? Exception { get; init; }
    public string? CreateBy { get; init; }
    public DateTime? CreateTime { get; init; }
}

/// <summary>登录令牌（替代 Jeecg 的 JWT + Redis 缓存）</summary>
public sealed record TokenInfo(string Token, string UserId, string Username, DateTime IssuedAt);
