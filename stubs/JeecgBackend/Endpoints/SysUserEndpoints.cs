// JeecgBoot 后端替身：用户信息与用户列表（getUserInfo、scada/queryUser 匿名、list 需 token）
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;

namespace JeecgBackend.Endpoints;

public static class SysUserEndpoints
{
    public static void MapSysUser(this IEndpointRouteBuilder app)
    {
        // §2.3 登录后立即调用；客户端读 result.userInfo（loginTenantId 必须是数字）
        app.MapGet("/sys/user/getUserInfo", (HttpContext http, JeecgStore store) =>
        {
            var user = http.CurrentUser();
            return Jr.Ok(new Dictionary<string, object?>
            {
                ["userInfo"] = ToPublic(store, user),
                ["sysAllDictItems"] = store.AllDictItems()
            }, "");
        }).RequireJeecgToken();

        // §2.1 / §2.4A：连通性探测 + 镜像表全量同步。匿名；必须带 password/salt（本地离线登录要用）
        // 参数：pageNo、pageSize(1..1000，默认 500)、includeDetail、updatedAfter(yyyy-MM-dd HH:mm:ss，按 updateTime/createTime 过滤)
        app.MapGet("/sys/user/scada/queryUser", (HttpContext http, JeecgStore store) =>
        {
            var pageNo = Q.Int(http, "pageNo", 1);
            var pageSize = Math.Clamp(Q.Int(http, "pageSize", 500), 1, 1000);
            var includeDetail = Q.Bool(http, "includeDetail");
            var updatedAfterText = Q.Str(http, "updatedAfter");
            DateTime? updatedAfter = null;
            if (updatedAfterText != null)
            {
                if (!JeecgJson.TryParseDateTime(updatedAfterText, out var ua))
                {
                    return Jr.Error("updatedAfter 格式错误，应为 yyyy-MM-dd HH:mm:ss");
                }

                updatedAfter = ua;
            }

            var rows = store.Users.Where(u => u.DelFlag == 0)
                .Where(u => updatedAfter is null || u.UpdateTime >= updatedAfter || u.CreateTime >= updatedAfter)
                .OrderBy(u => u.CreateTime ?? DateTime.MinValue).ThenBy(u => u.Id, StringComparer.Ordinal)
                .Select(u => includeDetail ? u with { OrgCodeTxt = store.DepartNamesOf(u) } : u)
                .ToList();
            return Jr.Ok(Jr.Page(rows, pageNo, pageSize), "");
        });

        // §2.4B：标准 Jeecg 列表（需 token，不返回 password/salt）。
        // 参数：pageNo、pageSize(默认 10)、updateTime_begin/_end、username/realname/phone/workNo(支持 *x* 通配)、status、sex
        app.MapGet("/sys/user/list", (HttpContext http, JeecgStore store) =>
        {
            var pageNo = Q.Int(http, "pageNo", 1);
            var pageSize = Q.Int(http, "pageSize", 10);
            DateTime? begin = null, end = null;
            if (Q.Str(http, "updateTime_begin") is { } b)
            {
                if (!JeecgJson.TryParseDateTime(b, out var v)) return Jr.Error("updateTime_begin 格式错误");
                begin = v;
            }

            if (Q.Str(http, "updateTime_end") is { } e)
            {
                if (!JeecgJson.TryParseDateTime(e, out var v)) return Jr.Error("updateTime_end 格式错误");
                end = v;
            }

            var username = Q.Str(http, "username");
            var realname = Q.Str(http, "realname");
            var phone = Q.Str(http, "phone");
            var workNo = Q.Str(http, "workNo");
            var status = Q.Str(http, "status");
            var sex = Q.Str(http, "sex");

            var rows = store.Users.Where(u => u.DelFlag == 0)
                .Where(u => begin is null || u.UpdateTime >= begin)
                .Where(u => end is null || u.UpdateTime <= end)
                .Where(u => Q.Match(u.Username, username) && Q.Match(u.Realname, realname) && Q.Match(u.Phone, phone) && Q.Match(u.WorkNo, workNo))
                .Where(u => status is null || u.Status.ToString() == status)
                .Where(u => sex is null || u.Sex.ToString() == sex)
                .OrderByDescending(u => u.CreateTime ?? DateTime.MinValue).ThenByDescending(u => u.Id, StringComparer.Ordinal)
                .Select(u => ToPublic(store, u))
                .ToList();
            return Jr.Ok(Jr.Page(rows, pageNo, pageSize), "");
        }).RequireJeecgToken();
    }

    /// <summary>对外的用户 JSON：去掉密码/盐，补 orgCodeTxt</summary>
    public static SysUser ToPublic(JeecgStore store, SysUser user)
        => user.WithoutSecrets() with { OrgCodeTxt = store.DepartNamesOf(user) };
}
