/*
 * Plain data shapes passed between the admin services and the UI: a menu tree node, user list rows
 * and their paging filter, the login result with its token pair, the in-memory context tied to a
 * token, the token refresh result, and Jeecg dictionary item rows with their paging filter. None
 * of them hold logic. Initializers keep most string properties non-null and construct the list and
 * token members, so readers need fewer null checks.
 */
namespace VELVERO.Admin.Core;

/// <summary>
/// 菜单输出（由 SysMenu 映射，树形）
/// </summary>
public class MenuOutput
{
    public long Id { get; set; }

    public long Pid { get; set; }

    public MenuTypeEnum Type { get; set; }

    public string? Name { get; set; }

    public string? Path { get; set; }

    public string? Component { get; set; }

    public string? Permission { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Icon { get; set; }

    public bool IsHide { get; set; }

    public int OrderNo { get; set; }

    public StatusEnum Status { get; set; }

    /// <summary>
    /// Starts empty, so a leaf node serializes with an empty Children list rather than null.
    /// </summary>
    public List<MenuOutput> Children { get; set; } = new();
}

/// <summary>
/// 用户列表输出
/// </summary>
public class UserOutput
{
    public long Id { get; set; }

    public string Account { get; set; } = string.Empty;

    public string RealName { get; set; } = string.Empty;

    public string NickName { get; set; } = string.Empty;

    public string? Avatar { get; set; }

    public GenderEnum Sex { get; set; }

    public DateTime? Birthday { get; set; }

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? OfficePhone { get; set; }

    public StatusEnum Status { get; set; }

    public DateTime? CreateTime { get; set; }

    public string OrgName { get; set; } = string.Empty;

    public string PosName { get; set; } = string.Empty;

    public string RoleName { get; set; } = string.Empty;

    public AccountTypeEnum AccountType { get; set; }

    /// <summary>列表勾选</summary>
    public bool IsSelected { get; set; }
}

/// <summary>
/// 用户分页查询输入
/// </summary>
public class PageUserInput
{
    /// <summary>
    /// Paging is 1-based with 20 rows by default; this type does not reject zero or negative
    /// values.
    /// </summary>
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 20;

    public string? Account { get; set; }

    public string? RealName { get; set; }

    public string? Phone { get; set; }

    /// <summary>
    /// Nullable, so a missing filter can be told apart from an enum value such as GenderEnum.女 (2).
    /// </summary>
    public GenderEnum? Sex { get; set; }

    public StatusEnum? Status { get; set; }

    public DateTime? BeginTime { get; set; }

    public DateTime? EndTime { get; set; }
}

/// <summary>
/// 登录输出
/// </summary>
public class LoginOutput
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a result can report only Success and Message without a user record.
    /// </summary>
    public SysUser? User { get; set; }

    public UserToken Token { get; set; }
}

/// <summary>
/// 用户令牌
/// </summary>
public class UserToken
{
    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>刷新令牌过期时间</summary>
    public DateTime RefreshExpires { get; set; }
}

/// <summary>
/// 令牌对应的用户上下文（仅内存）
/// </summary>
public class UserContext
{
    public long UserId { get; set; }

    public bool IsSuperAdmin { get; set; }

    public string Account { get; set; } = string.Empty;

    public AccountTypeEnum AccountType { get; set; }

    public long OrgId { get; set; }

    public string RealName { get; set; } = string.Empty;

    /// <summary>
    /// TenantId is a long here, while the MES entities carry TenantId as int?, so copying between
    /// them needs a conversion.
    /// </summary>
    public long TenantId { get; set; }

    /// <summary>
    /// Initialized to an empty token, so Token.AccessToken reads as an empty string before a token
    /// is assigned.
    /// </summary>
    public UserToken Token { get; set; } = new();
}

/// <summary>
/// 刷新令牌结果
/// </summary>
public class RefreshTokenResult
{
    public bool Success { get; set; }

    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>
/// Jeecg 字典项输出
/// </summary>
public class JeecgDictItemOutput
{
    /// <summary>
    /// A string Id because the Jeecg tables use varchar keys, unlike the long Ids of the user and
    /// menu shapes.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string? DictId { get; set; }

    public string? DictCode { get; set; }

    public string? DictName { get; set; }

    public string? ItemText { get; set; }

    public string? ItemValue { get; set; }

    public int? SortOrder { get; set; }

    public int? Status { get; set; }
}

/// <summary>
/// Jeecg 字典项分页查询输入
/// </summary>
public class PageJeecgDictItemInput
{
    /// <summary>
    /// Same 1-based paging defaults as PageUserInput.
    /// </summary>
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 20;

    public string? DictCode { get; set; }

    public string? ItemText { get; set; }
}
