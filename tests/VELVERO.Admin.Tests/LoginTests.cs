/*
 * Drives login and synchronisation end to end. Each test starts a local JeecgBoot-style backend
 * with TestHost.StartBackendAsync, points a TestHost at it through the returned settings, and
 * checks both what the client services return and what lands in the local database or in the
 * backend's JeecgStore. The backend assembly is reached through the extern alias, and its SysUser
 * is renamed BackendUser so it stays apart from the client SysUser queried here. Deliveries that
 * finish in the background are awaited by polling with WaitUntilAsync.
 */
extern alias backend;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;
using Microsoft.Extensions.DependencyInjection;
using VELVERO.Admin.Core.Services;
using ScadaSyncHub = backend::JeecgBackend.Realtime.ScadaSyncHub;
using BackendUser = backend::JeecgBackend.Store.SysUser;
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Core.Util;
using VELVERO.Admin.FluentValidation;
using VELVERO.Admin.Services;
using VELVERO.Admin.Services.Service.Auth;
using VELVERO.Admin.Services.Service.Category;
using VELVERO.Admin.Services.Service.Category.Dto;
using VELVERO.Admin.Services.Service.Jeecg;
using VELVERO.Admin.Services.Service.Menu;
using VELVERO.Admin.Services.Service.Tenant;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 登录（在线、离线）、登录页下载用户、租户与分类同步、登录日志上报：对着本机的 JeecgBoot 替身
/// </summary>
public class LoginTests
{
    [Fact]
    public async Task LoginOnline_RightPasswordGivesTokenMirroredUserAndMenus_WrongPasswordGivesBackendMessage()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // The backend is declared before the host, so it is disposed after it: the host shuts down
        // while the backend is still running.
        await using var _ = backend;
        using var host = new TestHost(settings);
        var auth = host.Resolve<ISysAuthService>();

        var ok = await auth.LoginAsync(new LoginInput { Username = "admin", Password = "123456" });
        Assert.True(ok.Success, ok.Message);
        Assert.False(string.IsNullOrEmpty(ok.Token.AccessToken));
        // A successful online login leaves a local SysUser copy whose Id equals the returned
        // user's Id.
        var local = await host.Db.Queryable<SysUser>().Where(u => u.Account == "admin").FirstAsync();
        Assert.Equal(ok.User!.Id, local.Id);
        Assert.False(string.IsNullOrEmpty(local.RealName));

        // GetLoginMenuTree is called only after the session holds the logged-in user.
        AppSession.CurrentUser = ok.User;
        var tree = await host.Resolve<ISysMenuService>().GetLoginMenuTree();
        Assert.Contains(tree, m => m.Title == "系统管理" && m.Children.Count > 0);

        // A failed login passes through the backend's own error text and returns no user.
        var wrong = await auth.LoginAsync(new LoginInput { Username = "zhangsan", Password = "bad" });
        Assert.False(wrong.Success);
        Assert.Contains("用户名或密码错误", wrong.Message);
        Assert.Null(wrong.User);

        // The validator is called directly: an empty username gives exactly one error message.
        var empty = new LoginInputValidator().Validate(new LoginInput { Username = "", Password = "123456" });
        Assert.Equal("用户名不能为空", Assert.Single(empty.Errors).ErrorMessage);
    }

    [Fact]
    public async Task FirstOnlineLogin_ProvisionsTheLocalUserInItsOwnTenant_AndBackendNullNumbersAreAccepted()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var auth = host.Resolve<ISysAuthService>();
        var users = backend.Services.GetRequiredService<JeecgStore>().Users;
        // Builds a backend user whose stored password is derived from the username, the password
        // and the same salt string that is stored in Salt, so the backend can verify the login.
        // SignEnable and Sort are null to check that null numbers from the backend are accepted.
        BackendUser NewUser(string id, string username, int? tenantId) => new()
        {
            Id = id, Username = username, Realname = username, Salt = "Qw3rTy7u", CreateTime = DateTime.Now, UpdateTime = DateTime.Now,
            Password = JeecgPasswordUtil.Encrypt(username, "Pw@2026", "Qw3rTy7u", System.Text.Encoding.UTF8),
            LoginTenantId = tenantId, RelTenantIds = tenantId?.ToString(), SignEnable = null, Sort = null
        };
        users.Add(NewUser("1300000000000000010", "wangwu", 1003));
        users.Add(NewUser("1300000000000000011", "zhaoliu", null));

        // 其他租户的用户首次登录：落在自己的租户，是普通用户；没有登录租户的用户落默认租户
        foreach (var (account, tenantId, accountType) in new[] { ("wangwu", 1003L, AccountTypeEnum.NormalUser), ("zhaoliu", 1002L, AccountTypeEnum.SysAdmin) })
        {
            var login = await auth.LoginAsync(new LoginInput { Username = account, Password = "Pw@2026" });
            Assert.True(login.Success, login.Message);
            var local = await host.Db.Queryable<SysUser>().Where(u => u.Account == account).FirstAsync();
            Assert.Equal((tenantId, accountType), (local.TenantId, local.AccountType));
        }

        // The login-screen download must then mirror every backend user, including the two added
        // here.
        Assert.True((await auth.SyncJeecgUsersToLocalFromLoginScreenAsync()).ok);
        Assert.Equal(users.Count, await host.Db.Queryable<JeecgSysUser>().CountAsync());
    }

    [Fact]
    public async Task LoginScreenDownload_MirrorsEveryBackendUserOnce_ThenOfflineLoginUsesTheMirror()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        using var host = new TestHost(settings);
        var auth = host.Resolve<ISysAuthService>();
        // The snapshot is taken now, and its sorted names are compared with the mirror later.
        var backendUsers = backend.Services.GetRequiredService<JeecgStore>().Users.Snapshot().Select(u => u.Username).OrderBy(u => u);

        // The download runs twice. The sorted name lists can only compare equal if each user
        // appears exactly once, so a second run must not add duplicate rows.
        Assert.True((await auth.SyncJeecgUsersToLocalFromLoginScreenAsync()).ok);
        Assert.True((await auth.SyncJeecgUsersToLocalFromLoginScreenAsync()).ok);
        var mirrored = await host.Db.Queryable<JeecgSysUser>().ToListAsync();
        Assert.Equal(backendUsers, mirrored.Select(u => u.Username).OrderBy(u => u));

        // The backend is stopped and disposed explicitly rather than by await using, so the logins
        // that follow run with no backend reachable.
        await backend.StopAsync();
        await backend.DisposeAsync();

        // The offline login checks the password against the mirrored user, so a different password
        // fails just below.
        var offline = await auth.LoginAsync(new LoginInput { Username = "zhangsan", Password = "Zs@2026" });
        Assert.True(offline.Success, offline.Message);
        Assert.Equal("zhangsan", offline.User!.Account);
        Assert.False((await auth.LoginAsync(new LoginInput { Username = "zhangsan", Password = "Zs@2025" })).Success);
    }

    [Fact]
    public async Task AfterLogin_TenantsAndCategoriesSyncFromBackend()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        AppSession.CurrentUser = (await host.Resolve<ISysAuthService>().LoginAsync(new LoginInput { Username = "admin", Password = "123456" })).User;

        var tenants = host.Resolve<ISysTenantSyncService>();
        var backendTenants = backend.Services.GetRequiredService<JeecgStore>().Tenants.Count;
        // SyncFromJeecgAsync returns the number of tenants synced. That number must equal the
        // backend's tenant count and the local page total.
        Assert.Equal(backendTenants, await tenants.SyncFromJeecgAsync());
        Assert.Equal(backendTenants, (await tenants.PageAsync(new PageTenantInput { Page = 1, PageSize = 10 })).Total);

        var categories = host.Resolve<IJeecgCategorySyncService>();
        Assert.True(await categories.SyncFromJeecgAsync() > 0);
        var tree = await categories.LoadTreeAsync();
        // Flatten walks the tree depth first, so the named category is found at any depth.
        Assert.Contains(tree.SelectMany(Flatten), n => n.Name == "炭黑");
        // The Code filter narrows the page, and Single with the exact code then picks the root
        // item.
        var root = (await categories.PageAsync(new PageJeecgCategoryItemInput { Page = 1, PageSize = 10, Code = "XSLMES_MATERIAL" })).Items.Single(c => c.Code == "XSLMES_MATERIAL");
        var children = await categories.PageAsync(new PageJeecgCategoryItemInput { Page = 1, PageSize = 2, Pid = root.Id });
        // The root has three children at two per page: Total counts all three, while Items holds
        // only two.
        Assert.Equal(3, children.Total);
        Assert.Equal(2, children.Items.Count());
    }

    [Fact]
    public async Task LoginLogs_ReachTheBackend_OverWebSocketOrHttpFallback()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        var logs = backend.Services.GetRequiredService<JeecgStore>().LoginLogs;

        // The first host uses the WebSocket URL from the backend's settings, so its report is
        // stored as a WS request.
        using (var host = new TestHost(settings))
        {
            var report = host.Resolve<IJeecgLoginLogReportService>();
            await report.ReportLoginAsync("admin", true, "登录成功");
        }

        // The settings are changed before the second host is built. Its WebSocket now points at
        // port 9 on the local machine, where the connection is expected to fail, so the report
        // falls back to an HTTP POST.
        settings["JeecgIntegration:WebSocketUrl"] = "ws://127.0.0.1:9/jeecg-boot/websocket/scada-sync";
        using (var host = new TestHost(settings))
        {
            await host.Resolve<IJeecgLoginLogReportService>().ReportLoginAsync("zhangsan", false, "用户名或密码错误");
        }

        // The rows may reach the store after ReportLoginAsync has returned, so the store is polled
        // until both are there.
        await WaitUntilAsync(() => logs.Count >= 2);
        var rows = logs.Snapshot();
        Assert.Contains(rows, l => l.Username == "admin" && l.Success == true && l.RequestType == "WS");
        Assert.Contains(rows, l => l.Username == "zhangsan" && l.Success == false && l.RequestType == "POST");
    }

    [Fact]
    public async Task UserAddedOnBackend_ReachesTheMirror_OverTheDeviceChannel_StartedWithTheProgram()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var hub = backend.Services.GetRequiredService<ScadaSyncHub>();
        // Starts the background sync services, which connect to the hub and enqueue a full user
        // pull at startup.
        host.StartSyncServices();

        // 开机入队的全量拉取完成后，后端新增用户 → 推送 SCADA_USER_CHANGED → 入队拉取 → 本地镜像
        var users = backend.Services.GetRequiredService<JeecgStore>().Users;
        // The test waits for both the connection and the startup pull. The user added next can
        // then reach the mirror only through the pushed change.
        await WaitUntilAsync(() => hub.ConnectionCount > 0 && MirrorCount(host) == users.Count);
        users.Add(new BackendUser { Id = "1300000000000000009", Username = "lisi", Realname = "李四", CreateTime = DateTime.Now, UpdateTime = DateTime.Now, LoginTenantId = 1002 });

        // The mirror count rises only once the pushed change has been pulled into the local table.
        await WaitUntilAsync(() => MirrorCount(host) == users.Count);
        Assert.Contains(await host.Db.Queryable<JeecgSysUser>().ToListAsync(), u => u.Username == "lisi");
    }

    /// <summary>
    /// Blocks on the count because WaitUntilAsync takes a synchronous condition.
    /// </summary>
    private static int MirrorCount(TestHost host) => host.Db.Queryable<JeecgSysUser>().CountAsync().GetAwaiter().GetResult();

    private static IEnumerable<JeecgCategoryTreeNodeDto> Flatten(JeecgCategoryTreeNodeDto node) =>
        new[] { node }.Concat(node.Children.SelectMany(Flatten));

    /// <summary>
    /// Polls the condition up to 100 times, 100 ms apart, for about ten seconds in all. On timeout
    /// it returns quietly, and the caller's following assertions report the failure.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
    }
}
