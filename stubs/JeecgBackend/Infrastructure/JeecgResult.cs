// JeecgBoot 后端替身：Jeecg Result<T> 信封 {success, message, code, result, timestamp} 与分页结果
namespace JeecgBackend.Infrastructure;

/// <summary>Jeecg 统一返回体；success 为 JSON 布尔，code 为 JSON 数字（客户端 GetBoolean/GetInt32）</summary>
public sealed class JeecgResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int Code { get; init; }
    public object? Result { get; init; }
    public long Timestamp { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static JeecgResult Ok(object? result, string message = "") => new() { Success = true, Code = 200, Message = message, Result = result };

    public static JeecgResult Error(string message, int code = 500) => new() { Success = false, Code = code, Message = message };
}

/// <summary>MyBatis-Plus IPage 的 JSON 形状：客户端只读 records 与 total（total 必须是数字）</summary>
public sealed class PageResult<T>
{
    public List<T> Records { get; init; } = new();
    public long Total { get; init; }
    public long Size { get; init; }
    public long Current { get; init; }
    public long Pages { get; init; }
}

/// <summary>返回体快捷方法：业务失败一律 HTTP 200 + success:false + code:500</summary>
public static class Jr
{
    public const string TokenInvalidMessage = "Token失效，请重新登录!";

    public static IResult Ok(object? result = null, string message = "操作成功！")
        => Results.Json(JeecgResult.Ok(result, message), JeecgJson.Options);

    public static IResult Error(string message, int code = 500, int httpStatus = StatusCodes.Status200OK)
        => Results.Json(JeecgResult.Error(message, code), JeecgJson.Options, statusCode: httpStatus);

    /// <summary>Shiro JwtFilter 的行为：HTTP 401 + code 401 + “Token失效”</summary>
    public static IResult TokenInvalid()
        => Error(TokenInvalidMessage, StatusCodes.Status401Unauthorized, StatusCodes.Status401Unauthorized);

    /// <summary>按 Jeecg 规则分页：pageNo 从 1 开始，pageSize&lt;0 表示不分页</summary>
    public static PageResult<T> Page<T>(IReadOnlyCollection<T> rows, int pageNo, int pageSize)
    {
        var total = rows.Count;
        if (pageNo < 1) pageNo = 1;
        if (pageSize < 0)
        {
            return new PageResult<T> { Records = rows.ToList(), Total = total, Size = total, Current = 1, Pages = total > 0 ? 1 : 0 };
        }

        if (pageSize == 0) pageSize = 10;
        var pages = (total + pageSize - 1) / pageSize;
        var records = rows.Skip((int)Math.Min((long)(pageNo - 1) * pageSize, int.MaxValue)).Take(pageSize).ToList();
        return new PageResult<T> { Records = records, Total = total, Size = pageSize, Current = pageNo, Pages = pages };
    }
}

/// <summary>查询参数读取（宽松，坏值回落默认）与 Jeecg QueryGenerator 的通配规则</summary>
public static class Q
{
    public static string? Str(HttpContext ctx, string name)
    {
        var v = ctx.Request.Query[name].ToString();
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    public static int Int(HttpContext ctx, string name, int defaultValue)
        => int.TryParse(Str(ctx, name), out var v) ? v : defaultValue;

    public static bool Bool(HttpContext ctx, string name, bool defaultValue = false)
    {
        var s = Str(ctx, name);
        if (s is null) return defaultValue;
        return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>QueryGenerator：*x* 包含、x* 前缀、*x 后缀、!x 不等于、其他相等；条件为空时不过滤</summary>
    public static bool Match(string? value, string? rule)
    {
        if (string.IsNullOrEmpty(rule)) return true;
        value ??= string.Empty;
        if (rule.StartsWith('!')) return !string.Equals(value, rule[1..], StringComparison.OrdinalIgnoreCase);
        var starts = rule.StartsWith('*');
        var ends = rule.EndsWith('*') && rule.Length > 1;
        var core = rule.Trim('*');
        if (starts && ends) return value.Contains(core, StringComparison.OrdinalIgnoreCase);
        if (ends) return value.StartsWith(core, StringComparison.OrdinalIgnoreCase);
        if (starts) return value.EndsWith(core, StringComparison.OrdinalIgnoreCase);
        // JeecgBoot's QueryGenerator also reads comparison prefixes such as >, >=, < and <=; here
        // those rules fall through to this case-insensitive equality.
        return string.Equals(value, rule, StringComparison.OrdinalIgnoreCase);
    }
}
