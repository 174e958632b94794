/*
 * Exercises the local-database query rules that user and tenant paging rely on, each test against
 * a fresh TestHost database: rows are inserted directly, then read back through the same query
 * chains the services build. The tests cover NULL columns inside string filters, a Where appended
 * after OrderBy, page totals written through RefAsync, and rollback of a transaction when one of
 * its statements fails.
 */
using VELVERO.Admin.Core;
using SqlSugar;
using VELVERO.Admin.Services.Service.Tenant;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 本地数据库查询规则（用户、租户查询所依赖）：空列过滤、多键排序、分页总数、事务回滚
/// </summary>
public class LocalDataRulesTests
{
    [Fact]
    public async Task UserMirrorQuery_SkipsNullColumns_KeepsOrderBeforeLaterFilters_AndPagesWithTotal()
    {
        using var host = new TestHost();
        var db = host.Db;
        var t0 = new DateTime(2026, 1, 1);
        for (var i = 1; i <= 5; i++)
        {
            // Five users: user 2 has no real name, user 4 has no phone, user 5 is deleted, and
            // creation times rise with i. After filtering, the expected result is users 4, 3 and
            // 1, in that order.
            await db.Insertable(new JeecgSysUser
            {
                Id = $"u{i}", Username = $"user{i}", Realname = i == 2 ? null : $"张{i}", Phone = i == 4 ? null : $"1380000000{i}",
                Sex = i % 2 == 0 ? 2 : 1, Status = 1, DelFlag = i == 5 ? 1 : 0, CreateTime = t0.AddDays(i),
            }).ExecuteCommandAsync();
        }

        // 与 SysUserService.PageAsync 相同的链：先排序，再追加过滤
        var query = db.Queryable<JeecgSysUser>().ClearFilter()
            .Where(u => (u.DelFlag == null || u.DelFlag == 0))
            .WhereIF(true, u => u.Realname.Contains("张"))
            .WhereIF(false, u => u.Phone.Contains("x"))
            .OrderBy(u => u.CreateTime, OrderByType.Desc);
        // This filter is appended after OrderBy, so it must narrow the rows without dropping the
        // descending order. Every row has Status 1, so three rows remain.
        query = query.Where(u => u.Status == 1);
        // The total starts at 0 through the implicit conversion. ToPageListAsync writes into Value
        // the filtered row count, taken before paging.
        RefAsync<int> total = 0;
        var page = await query.ToPageListAsync(1, 2, total);

        // Three rows survive: user 5 fails the DelFlag test, and user 2's NULL real name makes
        // Contains false instead of throwing.
        Assert.Equal(3, total.Value);
        Assert.Equal(new[] { "u4", "u3" }, page.Select(u => u.Id));
        // The same query and total object are reused; page 2 at size 2 holds only the third row.
        Assert.Equal(new[] { "u1" }, (await query.ToPageListAsync(2, 2, total)).Select(u => u.Id));
        // User 4's phone is NULL, so this match yields no rows and raises no exception.
        Assert.Empty(await db.Queryable<JeecgSysUser>().Where(u => u.Phone.Contains("13800000004")).ToListAsync());
    }

    [Fact]
    public async Task TenantPage_FiltersByTitleAndStatus_WithTotalAndPages()
    {
        using var host = new TestHost();
        // Tenant 1 matches the name and is enabled, tenant 2 matches but is disabled, and tenant 3
        // does not match the name.
        for (var i = 1; i <= 3; i++)
            await host.Db.Insertable(new SysTenant { Id = i, Title = i == 3 ? "其它" : $"工厂{i}", Status = i == 2 ? StatusEnum.Disable : StatusEnum.Enable }).ExecuteCommandAsync();

        var tenants = host.Resolve<ISysTenantSyncService>();
        var factories = await tenants.PageAsync(new PageTenantInput { Page = 1, PageSize = 1, Name = "工厂" });
        var enabled = await tenants.PageAsync(new PageTenantInput { Page = 1, PageSize = 10, Name = "工厂", Status = StatusEnum.Enable });

        // Two name matches at one per page give a total of 2 and two pages, with a next page after
        // the first. The first page holds tenant 1.
        Assert.Equal((2, 2, true), (factories.Total, factories.TotalPages, factories.HasNextPage));
        Assert.Equal(1, Assert.Single(factories.Items).Id);
        Assert.Equal(1, Assert.Single(enabled.Items).Id);
    }

    [Fact]
    public async Task UserKeyMigration_RollsBackWhenATableIsMissing()
    {
        using var host = new TestHost();
        var db = host.Db;
        await db.Insertable(new SysUser { Id = 1, Account = "admin" }).ExecuteCommandAsync();
        await db.Insertable(new SysUserRole { Id = 1, UserId = 1, RoleId = 1 }).ExecuteCommandAsync();

        // 与 SysAuthService 主键迁移相同：事务内逐表 UPDATE，失败则回滚
        await db.Ado.BeginTranAsync();
        // This moves the user-role row to user 99 inside the transaction. The sys_schedule update
        // has no matching rows but must run without error for the test to reach the failing
        // statement.
        await db.Ado.ExecuteCommandAsync("UPDATE sys_user_role SET user_id = @newId WHERE user_id = @oldId", new { newId = 99L, oldId = 1L });
        await db.Ado.ExecuteCommandAsync("UPDATE sys_schedule SET user_id = @newId WHERE user_id = @oldId", new { newId = 99L, oldId = 1L });
        // The statement on the missing table throws, while the earlier updates are still pending
        // in the open transaction.
        await Assert.ThrowsAnyAsync<Exception>(() => db.Ado.ExecuteCommandAsync("UPDATE sys_no_such_table SET user_id = 1"));
        await db.Ado.RollbackTranAsync();

        // The rollback undoes the first update, so the role row points at user 1 again.
        Assert.Equal(1, (await db.Queryable<SysUserRole>().FirstAsync()).UserId);
    }
}
