// JeecgBoot 后端替身：POST /sys/login（不要求验证码；encrypt(username, password, salt) 与库中密文比对）
using System.Text;
using System.Text.Json;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;
using VELVERO.Admin.Core.Util;

namespace JeecgBackend.Endpoints;

public static class SysLoginEndpoints
{
    /// <summary>登录请求体：客户端发 {username, password(明文), rememberMe, captcha?, checkKey?}，多余字段忽略</summary>
    public sealed record LoginBody(string? Username, string? Password, JsonElement? RememberMe, string? Captcha, string? CheckKey);

    public static void MapSysLogin(this IEndpointRouteBuilder app)
    {
        app.MapPost("/sys/login", async (HttpContext http, JeecgStore store) =>
        {
            LoginBody? body;
            try
            {
                body = await http.Request.ReadFromJsonAsync<LoginBody>(JeecgJson.Options, http.RequestAborted);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return Jr.Error("登录参数格式错误");
            }

            var username = body?.Username?.Trim();
            var password = body?.Password ?? string.Empty;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return Jr.Error("用户名或密码错误");
            }

            // 与 Jeecg LoginController 相同的顺序：用户存在 → 未冻结 → 密码
            var user = store.FindUserByUsername(username);
            if (user is null)
            {
                return Jr.Error("该用户不存在，请注册");
            }

            if (user.Status != 1)
            {
                return Jr.Error("该用户已冻结");
            }

            // Jeecg 用请求里的 username 加密，再与库中密文比对
            var encrypted = JeecgPasswordUtil.Encrypt(username, password, user.Salt ?? string.Empty, Encoding.UTF8);
            if (!string.Equals(encrypted, user.Password, StringComparison.OrdinalIgnoreCase))
            {
                return Jr.Error("用户名或密码错误");
            }

            var token = store.IssueToken(user);
            var departs = store.DepartsOf(user);
            var result = new Dictionary<string, object?>
            {
                ["token"] = token.Token,
                ["userInfo"] = SysUserEndpoints.ToPublic(store, user),
                ["departs"] = departs,
                ["multi_depart"] = departs.Count switch { 0 => 0, 1 => 1, _ => 2 },
                ["tenantList"] = store.EffectiveTenantsOf(user),
                ["sysAllDictItems"] = store.AllDictItems()
            };
            return Jr.Ok(result, "登录成功");
        });
    }
}
