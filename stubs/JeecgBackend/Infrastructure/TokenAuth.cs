// JeecgBoot 后端替身：X-Access-Token 校验（替代 Shiro JwtFilter；无 token / 未知 token → 401 “Token失效”）
using JeecgBackend.Store;

namespace JeecgBackend.Infrastructure;

public static class TokenAuth
{
    public const string HeaderName = "X-Access-Token";
    private const string UserItemKey = "jeecg.user";

    /// <summary>给端点（或端点组）加 token 校验；通过后当前用户放进 HttpContext.Items</summary>
    public static TBuilder RequireJeecgToken<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var store = http.RequestServices.GetRequiredService<JeecgStore>();
            var token = ReadToken(http);
            // The token is only looked up in the store; JeecgBoot also verifies the JWT signature
            // and expiry.
            var user = token is null ? null : store.FindUserByToken(token);
            if (user is null)
            {
                return Jr.TokenInvalid();
            }

            http.Items[UserItemKey] = user;
            return await next(ctx);
        });

    /// <summary>与 Jeecg 一致：优先请求头 X-Access-Token，其次 ?token=</summary>
    public static string? ReadToken(HttpContext http)
    {
        var token = http.Request.Headers[HeaderName].ToString();
        if (string.IsNullOrWhiteSpace(token)) token = http.Request.Query["token"].ToString();
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    public static SysUser CurrentUser(this HttpContext http)
        => http.Items[UserItemKey] as SysUser ?? throw new InvalidOperationException("端点未加 RequireJeecgToken");
}
