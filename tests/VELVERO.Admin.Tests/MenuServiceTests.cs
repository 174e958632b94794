/*
 * Tests the menu service against TestHost's local database: creation and its validation messages,
 * updates that refuse parent cycles, delete ordering, the management list order, and the login
 * menu tree built from role-menu rows. Each async test builds its own TestHost and sets
 * AppSession.CurrentUser before resolving ISysMenuService, so every call runs as the same
 * operator. A third test checks that enum aliases share a value and that the enums feeding
 * dropdowns list each value once.
 */
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Services.Service.Menu;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 菜单管理（本地数据库）与登录菜单树
/// </summary>
public class MenuServiceTests
{
    /// <summary>
    /// Shared by both async tests; its Id is the UserId that the tree test links to role 10, which
    /// decides which menus the tree shows.
    /// </summary>
    private static readonly SysUser Operator = new() { Id = 7, Account = "op", TenantId = 1002, AccountType = AccountTypeEnum.NormalUser };

    [Fact]
    public async Task MenuManagement_CreatesUpdatesAndDeletes_WithTreeRules()
    {
        using var host = new TestHost();
        // Set before any service call so the service sees this operator as the current session
        // user.
        AppSession.CurrentUser = Operator;
        var menus = host.Resolve<ISysMenuService>();

        // CreateMenuAsync returns (success, message, id); the returned ids become the Pid of later
        // menus, and a menu with no Pid is top-level.
        var (ok, _, rootId) = await menus.CreateMenuAsync(new SysMenu { Title = "系统管理", Type = MenuTypeEnum.Directory, OrderNo = 2 });
        Assert.True(ok);
        var (childOk, _, childId) = await menus.CreateMenuAsync(new SysMenu { Pid = rootId, Title = "用户管理", Type = MenuTypeEnum.Page, Name = "UserManagementView", OrderNo = 1 });
        Assert.True(childOk);
        var (homeOk, _, homeId) = await menus.CreateMenuAsync(new SysMenu { Title = "首页", Type = MenuTypeEnum.Page, OrderNo = 1 });
        Assert.True(homeOk);

        // A title of only a space is rejected as empty, so whitespace does not count as a name.
        Assert.Equal("菜单名称不能为空", (await menus.CreateMenuAsync(new SysMenu { Title = " " })).Message);
        // Pid 42 names no menu created here, so the parent check fails before anything is saved.
        Assert.Equal("父级菜单不存在", (await menus.CreateMenuAsync(new SysMenu { Pid = 42, Title = "x" })).Message);

        // The title is padded with spaces on purpose; the later read-back expects it trimmed.
        var update = await menus.UpdateMenuAsync(new SysMenu { Id = childId, Pid = rootId, Title = " 账号管理 ", Type = MenuTypeEnum.Page, OrderNo = 3 });
        Assert.True(update.Success);
        // Making the root a child of its own child would form a cycle, so the update is refused.
        Assert.Equal("不能将父级设为当前菜单或其子菜单",
            (await menus.UpdateMenuAsync(new SysMenu { Id = rootId, Pid = childId, Title = "系统管理" })).Message);

        // A menu with children cannot be deleted; the child must go first, as the end of this test
        // does.
        Assert.Equal("存在子菜单，请先删除子节点", (await menus.DeleteMenuAsync(rootId)).Message);

        var created = new[] { rootId, childId, homeId };
        var all = (await menus.GetAllMenusForManageAsync()).Where(m => created.Contains(m.Id)).ToList();
        // Filtering to the created ids keeps the check independent of other menus. Expected order:
        // home (top level, OrderNo 1), root (top level, OrderNo 2), then root's child after its
        // parent.
        Assert.Equal(new[] { homeId, rootId, childId }, all.Select(m => m.Id));
        Assert.Equal("账号管理", all.Single(m => m.Id == childId).Title);

        Assert.True((await menus.DeleteMenuAsync(childId)).Success);
        Assert.True((await menus.DeleteMenuAsync(rootId)).Success);
        // Intersect with the created ids leaves only the home menu, proving both deletes removed
        // their rows.
        Assert.Equal(new[] { homeId }, (await menus.GetAllMenusForManageAsync()).Select(m => m.Id).Intersect(created));
    }

    [Fact]
    public async Task LoginMenuTree_ShowsRoleMenusWithTheirParents_WithoutButtons()
    {
        using var host = new TestHost();
        AppSession.CurrentUser = Operator;
        var menus = host.Resolve<ISysMenuService>();
        var (_, _, rootId) = await menus.CreateMenuAsync(new SysMenu { Title = "系统管理", Type = MenuTypeEnum.Directory });
        var (_, _, userId) = await menus.CreateMenuAsync(new SysMenu { Pid = rootId, Title = "用户管理", Type = MenuTypeEnum.Page, OrderNo = 2 });
        var (_, _, roleId) = await menus.CreateMenuAsync(new SysMenu { Pid = rootId, Title = "角色管理", Type = MenuTypeEnum.Page, OrderNo = 1 });
        var (_, _, buttonId) = await menus.CreateMenuAsync(new SysMenu { Pid = userId, Title = "新增", Type = MenuTypeEnum.Btn });
        // This directory gets no role link and has no children, so it must not appear in the tree.
        await menus.CreateMenuAsync(new SysMenu { Title = "打印", Type = MenuTypeEnum.Directory });

        // Role 10 is linked to the operator and given the two pages and the button, but not their
        // parent directory.
        await host.Db.Insertable(new SysUserRole { Id = 1, UserId = Operator.Id, RoleId = 10 }).ExecuteCommandAsync();
        foreach (var menuId in new[] { userId, roleId, buttonId })
            await host.Db.Insertable(new SysRoleMenu { Id = menuId, RoleId = 10, MenuId = menuId }).ExecuteCommandAsync();

        // The root appears only because its assigned children pull their parent in; the button is
        // left out, so the user page has no children, and children are ordered by OrderNo (role
        // page 1, user page 2).
        var tree = await menus.GetLoginMenuTree();

        var root = Assert.Single(tree);
        Assert.Equal("系统管理", root.Title);
        Assert.Equal(new[] { "角色管理", "用户管理" }, root.Children.Select(c => c.Title));
        Assert.All(root.Children, c => Assert.Empty(c.Children));
    }

    [Fact]
    public void MenuAndStatusVocabularies_AgreeInValue_AndListEachValueOnce()
    {
        // Each pair names the same value under two names, including the Chinese-named members.
        Assert.Equal(MenuTypeEnum.Btn, MenuType.Button);
        Assert.Equal(StatusEnum.Enable, DefStatus.Enable);
        Assert.Equal(StatusEnum.Enable, StatusEnum.启用);
        Assert.Equal(StatusEnum.Enable, StatusEnum.正常);
        Assert.Equal(MenuTypeEnum.Directory, MenuTypeEnum.目录);
        Assert.Equal(GenderEnum.Male, GenderEnum.男);

        // 菜单、用户、租户管理页的下拉框由 Enum.GetValues 生成
        Assert.Equal(new[] { 1, 2 }, Enum.GetValues<StatusEnum>().Select(e => (int)e));
        // Dropdowns are built from Enum.GetValues, so a duplicate value here would show twice in
        // the list.
        Assert.Equal(new[] { 1, 2, 3 }, Enum.GetValues<MenuTypeEnum>().Select(e => (int)e));
        // Only the count is checked for the gender enum: three distinct values.
        Assert.Equal(3, Enum.GetValues<GenderEnum>().Length);
    }
}
