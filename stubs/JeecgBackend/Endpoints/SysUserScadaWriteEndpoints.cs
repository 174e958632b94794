// JeecgBoot 后端替身：客户端本地用户变更回写 /sys/user/scada/{add,edit,updateStatus,delete,deleteBatch}（匿名；改动广播 SCADA_USER_CHANGED）
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JeecgBackend.Infrastructure;
using JeecgBackend.Store;
using VELVERO.Admin.Core.Util;

namespace JeecgBackend.Endpoints;

public static class SysUserScadaWriteEndpoints
{
    /// <summary>回写的新用户没有密码：设 Jeecg 重置密码的默认值</summary>
    public const string DefaultPassword = "123456";

    /// <summary>回写请求体（sex 1/2，status 1 正常 2 冻结，birthday "yyyy-MM-dd"），多余字段忽略</summary>
    public sealed record ScadaUserBody(string? Id, string? Username, string? Realname, int? Sex, string? Birthday,
        string? Phone, string? Email, int? Status, string? CreateBy, string? UpdateBy);

    public static void MapSysUserScadaWrite(this IEndpointRouteBuilder app)
    {
        // 保留客户端本地的 id（之后的修改、删除按同一 id 回写）；新用户归入创建人的登录租户
        app.MapPost("/sys/user/scada/add", async (HttpContext http, JeecgStore store) =>
        {
            var body = await ReadBodyAsync(http);
            var username = body?.Username?.Trim();
            if (string.IsNullOrEmpty(username)) return Jr.Error("用户账号不能为空");
            // 同一 id 重放（上次应答丢失）视为已添加
            if (store.FindUserByUsername(username) is { } existing)
                return existing.Id == body!.Id?.Trim() ? Jr.Ok(existing.Id, "添加成功！") : Jr.Error("用户账号已存在");

            var creator = store.FindUserByUsername(body!.CreateBy);
            var salt = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8);
            var now = JeecgJson.Now();
            var user = store.Users.Add(new SysUser
            {
                Id = string.IsNullOrWhiteSpace(body.Id) ? store.NewId() : body.Id.Trim(),
                Username = username,
                Realname = body.Realname,
                Password = JeecgPasswordUtil.Encrypt(username, DefaultPassword, salt, Encoding.UTF8),
                Salt = salt,
                Sex = body.Sex ?? 0,
                Birthday = body.Birthday,
                Phone = body.Phone,
                Email = body.Email,
                Status = body.Status ?? 1,
                CreateBy = body.CreateBy,
                CreateTime = now,
                UpdateTime = now,
                LoginTenantId = creator?.LoginTenantId ?? 0,
                RelTenantIds = creator?.LoginTenantId.ToString()
            });
            return Jr.Ok(user.Id, "添加成功！");
        });

        app.MapPost("/sys/user/scada/edit", async (HttpContext http, JeecgStore store) =>
        {
            var body = await ReadBodyAsync(http);
            var username = body?.Username?.Trim();
            if (store.Users.Find(body?.Id) is not { DelFlag: 0 }) return Jr.Error("未找到对应用户");
            if (string.IsNullOrEmpty(username)) return Jr.Error("用户账号不能为空");
            if (store.FindUserByUsername(username) is { } other && other.Id != body!.Id) return Jr.Error("用户账号已存在");

            store.Users.Update(body!.Id!, u => u with
            {
                Username = username,
                Realname = body.Realname,
                Sex = body.Sex ?? 0,
                Birthday = body.Birthday,
                Phone = body.Phone,
                Email = body.Email,
                Status = body.Status ?? u.Status,
                UpdateBy = body.UpdateBy,
                UpdateTime = JeecgJson.Now()
            });
            return Jr.Ok(null, "编辑成功!");
        });

        // ?id=&status=1|2[&updateBy=]
        app.MapPost("/sys/user/scada/updateStatus", (HttpContext http, JeecgStore store) =>
        {
            var id = Q.Str(http, "id");
            var status = Q.Int(http, "status", 0);
            if (status is not (1 or 2)) return Jr.Error("状态只能是 1（正常）或 2（冻结）");
            if (store.Users.Find(id) is not { DelFlag: 0 }) return Jr.Error("未找到对应用户");

            store.Users.Update(id!, u => u with { Status = status, UpdateBy = Q.Str(http, "updateBy"), UpdateTime = JeecgJson.Now() }, "status");
            return Jr.Ok(null, status == 1 ? "解冻成功!" : "冻结成功!");
        });

        // 逻辑删除（delFlag=1）；已不存在的用户视为删除成功，离线队列重放不会卡住
        app.MapDelete("/sys/user/scada/delete", (HttpContext http, JeecgStore store) =>
        {
            MarkDeleted(store, Q.Str(http, "id"));
            return Jr.Ok(null, "删除用户成功");
        });

        app.MapDelete("/sys/user/scada/deleteBatch", (HttpContext http, JeecgStore store) =>
        {
            foreach (var id in (Q.Str(http, "ids") ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                MarkDeleted(store, id);
            }

            return Jr.Ok(null, "批量删除用户成功");
        });
    }

    private static async Task<ScadaUserBody?> ReadBodyAsync(HttpContext http)
    {
        try
        {
            return await http.Request.ReadFromJsonAsync<ScadaUserBody>(JeecgJson.Options, http.RequestAborted);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static void MarkDeleted(JeecgStore store, string? id)
    {
        if (store.Users.Find(id) is { DelFlag: 0 })
        {
            store.Users.Update(id!, u => u with { DelFlag = 1, UpdateTime = JeecgJson.Now() }, "delete");
        }
    }
}
