/*
 * Tests user management and the data dictionary against the in-process backend. The user tests
 * create, edit, toggle and delete users locally, page them with filters, and then call
 * OutboxProcessor.FlushPendingAsync by hand to upload the queued changes, including changes queued
 * while the backend address was unreachable. The dictionary tests sync from the backend and then
 * read groups, item pages and dropdown options, the last also after the backend has stopped. No
 * test here calls StartSyncServices, so nothing is uploaded unless the test flushes.
 */
extern alias backend;
using JeecgStore = backend::JeecgBackend.Store.JeecgStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VELVERO.Admin.Core;
using VELVERO.Admin.Infrastructure.Sync;
using VELVERO.Admin.Services.Service;
using VELVERO.Admin.Services.Service.Auth;
using VELVERO.Admin.Services.Service.User;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 系统管理：用户管理（本地增改删与回写 JeecgBoot）、数据字典（同步、字典树、字典项分页、下拉选项）
/// </summary>
public class SystemManagementTests
{
    [Fact]
    public async Task UserManagement_AddEditToggle_PagesWithFilters_AndManualUploadReachesTheBackend()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        // Users are first pulled from the backend, so the existing account is known locally and
        // the later status counts include the synced users.
        Assert.True((await host.Resolve<ISysAuthService>().SyncJeecgUsersToLocalFromLoginScreenAsync()).ok);
        var users = host.Resolve<ISysUserService>();

        Assert.True(await users.AccountExistsAsync("zhangsan"));
        // CreateAsync returns the number of rows written, one per user.
        Assert.Equal(1, await users.CreateAsync(new SysUser { Account = "wangwu", RealName = "王五", Sex = GenderEnum.男, Phone = "13900000003" }));
        var wangwu = Assert.Single((await users.PageAsync(new PageUserInput { Account = "wangwu" })).Items);
        // Passing the user's own id excludes that row, so an account that only matches itself is
        // not reported as taken; this is the check used when editing.
        Assert.False(await users.AccountExistsAsync("wangwu", wangwu.Id));

        Assert.Equal(1, await users.UpdateAsync(new SysUser { Id = wangwu.Id, Account = "wangwu", RealName = "王五五", Sex = GenderEnum.女, Phone = "13900000004", Status = StatusEnum.启用 }));
        // Only Id and Status are set here; the other fields stay as they were, as the next query's
        // name and sex filters show.
        Assert.Equal(1, await users.ToggleStatus(new SysUser { Id = wangwu.Id, Status = StatusEnum.Disable }));
        // The real-name filter matches part of the name, and together with sex and disabled status
        // it leaves only the edited user.
        var frozen = await users.PageAsync(new PageUserInput { RealName = "王", Sex = GenderEnum.女, Status = StatusEnum.禁用 });
        Assert.Equal("王五五", Assert.Single(frozen.Items).RealName);
        // Total ignores PageSize, so it counts every enabled user while at most one item comes
        // back; the user just disabled is not among the two.
        Assert.Equal(2, (await users.PageAsync(new PageUserInput { Status = StatusEnum.启用, PageSize = 1 })).Total);

        // Sync services were not started, so the queued create and edits reach the backend only
        // through this manual flush.
        await host.Resolve<OutboxProcessor>().FlushPendingAsync(CancellationToken.None);
        var remote = backend.Services.GetRequiredService<JeecgStore>().FindUserByUsername("wangwu");
        // The backend row keeps the local id as a string and the latest values; the local female
        // sex and disabled status arrive as 2 and 2.
        Assert.Equal((wangwu.Id.ToString(), "王五五", 2, 2, "13900000004"), (remote?.Id, remote?.Realname, remote?.Sex, remote?.Status, remote?.Phone));
    }

    [Fact]
    public async Task UserChangesMadeOffline_StayQueued_AndManualUploadPushesThemInOrderOnceTheBackendIsReachable()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        var baseUrl = settings["JeecgIntegration:BaseUrl"];
        // The client is pointed at an unreachable address, so local writes succeed but the first
        // flush below throws.
        settings["JeecgIntegration:BaseUrl"] = "http://127.0.0.1:9/jeecg-boot";
        using var host = new TestHost(settings);
        var users = host.Resolve<ISysUserService>();
        foreach (var account in new[] { "offline1", "offline2", "offline3" })
        {
            await users.CreateAsync(new SysUser { Account = account, RealName = account });
        }

        // The three accounts were created with no sex set, and the filter on the unknown value
        // finds exactly them, keyed by account.
        var ids = (await users.PageAsync(new PageUserInput { Sex = GenderEnum.未知 })).Items.ToDictionary(u => u.Account, u => u.Id);
        Assert.Equal(1, await users.DeleteAsync(ids["offline1"]));
        Assert.Equal(2, await users.BatchDeleteAsync([ids["offline2"], ids["offline3"]]));
        // No users were synced in this test, so after the three deletes the local table is empty.
        Assert.Equal(0, (await users.PageAsync(new PageUserInput())).Total);

        var outbox = host.Resolve<OutboxProcessor>();
        // The failed flush throws HttpRequestException and leaves the entries queued for the next
        // attempt.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => outbox.FlushPendingAsync(CancellationToken.None));
        // The second flush reaches the backend after only the configuration value changed, so the
        // processor reads the base URL at call time.
        host.Resolve<IConfiguration>()["JeecgIntegration:BaseUrl"] = baseUrl;
        await outbox.FlushPendingAsync(CancellationToken.None);

        var remote = backend.Services.GetRequiredService<JeecgStore>().Users.Where(u => u.Username.StartsWith("offline"));
        // All three users exist remotely with DelFlag 1, which needs each create to be pushed
        // before its delete; the other order would have had nothing to delete.
        Assert.Equal(3, remote.Count(u => u.DelFlag == 1));
    }

    [Fact]
    public async Task DataDictionary_TreeAndItemPage_ComeFromTheBackendSync()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        var store = backend.Services.GetRequiredService<JeecgStore>();
        var dicts = host.Resolve<IJeecgDictSyncService>();

        // The sync result counts dictionaries plus dictionary items, so it equals the two backend
        // collection sizes added together.
        Assert.Equal(store.Dicts.Count + store.DictItems.Count, await dicts.SyncFromJeecgAsync());
        var groups = await dicts.GetDictGroupsAsync();
        Assert.Equal(store.Dicts.Count, groups.Count);
        // Groups are (code, name) pairs, one per backend dictionary.
        Assert.Contains(new KeyValuePair<string, string>("xslmes_weight_bill_type", "磅单类型"), groups);

        // The dictionary has 3 items, so page 2 with size 2 holds just the third item.
        var page = await dicts.PageAsync(new PageJeecgDictItemInput { DictCode = "xslmes_weight_bill_type", Page = 2, PageSize = 2 });
        Assert.Equal(3, page.Total);
        var last = Assert.Single(page.Items);
        Assert.Equal(("磅单类型", "已称皮重", "3"), (last.DictName, last.ItemText, last.ItemValue));
    }

    [Fact]
    public async Task DictOptions_ForAListPage_AreServedFromTheLocalCopyWhenTheBackendIsDown()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        // The backend is not wrapped in a using here because the test stops and disposes it
        // part-way through.
        using var host = new TestHost(settings);
        var dicts = host.Resolve<IJeecgDictSyncService>();
        Assert.True(await dicts.SyncFromJeecgAsync() > 0);

        await backend.StopAsync();
        await backend.DisposeAsync();
        // Once the backend is gone the sync throws instead of returning 0, and the local copy from
        // the first sync stays in place.
        await Assert.ThrowsAnyAsync<HttpRequestException>(dicts.SyncFromJeecgAsync);

        // With includeAll the list starts with an "all" entry whose value is empty, followed by
        // the items of the local copy.
        var options = await dicts.GetDictOptionsAsync("xslmes_vehicle_status", includeAll: true);
        Assert.Equal(["全部=", "启用=0", "停用=1"], options.Select(o => $"{o.Key}={o.Value}"));
        // An unknown dictionary code gives an empty list, without the "all" entry.
        Assert.Empty(await dicts.GetDictOptionsAsync("no_such_dict", includeAll: true));
    }
}
