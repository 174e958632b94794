/*
 * Tests the menu and tenant management pages the way their view models use the services. Each test
 * logs in as admin against a local backend and keeps that user in AppSession. It then either edits
 * menus through MenuEditorModel or pages tenants after a sync, and checks the results through the
 * same services' reads. The expected titles and counts come from the data the backend starts with.
 */
using VELVERO.Admin.Core;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Services;
using VELVERO.Admin.Services.Service.Auth;
using VELVERO.Admin.Services.Service.Menu;
using VELVERO.Admin.Services.Service.Tenant;
using VELVERO.Admin.ViewModels.SysManage;
using Xunit;

namespace VELVERO.Admin.Tests;

/// <summary>
/// 系统管理页：菜单管理、租户管理（按视图模型的方式调用服务，对着本机的 JeecgBoot 替身登录）
/// </summary>
public class ManagementPagesTests
{
    [Fact]
    public async Task MenuManagement_EditsTheMenusTheLoginBrought_AndTheMenuTreeFollows()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        AppSession.CurrentUser = (await host.Resolve<ISysAuthService>().LoginAsync(new LoginInput { Username = "admin", Password = "123456" })).User;
        var menus = host.Resolve<ISysMenuService>();

        // 选中“租户管理”，在编辑器中停用后保存：菜单树不再显示它
        var tenantMenu = (await menus.GetAllMenusForManageAsync()).Single(m => m.Name == "TenantManagementView");
        // The editor round-trips the menu: LoadFrom fills it, and ToSysMenu builds the entity that
        // UpdateMenuAsync saves.
        var editor = new MenuEditorModel();
        editor.LoadFrom(tenantMenu);
        editor.Status = (int)StatusEnum.Disable;
        Assert.True((await menus.UpdateMenuAsync(editor.ToSysMenu())).Success);
        var system = (await menus.GetLoginMenuTree()).Single(m => m.Title == "系统管理");
        // Only the disabled entry leaves the login tree; its sibling menu entry stays.
        Assert.DoesNotContain(system.Children, m => m.Name == "TenantManagementView");
        Assert.Contains(system.Children, m => m.Name == "MenuManagementView");

        // 新增下级按钮：列入管理列表（上级与类型照编辑器），删除后消失
        editor.ResetForNew(tenantMenu.Id, MenuTypeEnum.Page);
        editor.Title = "同步租户";
        editor.Type = (int)MenuTypeEnum.Btn;
        // The tuple's last element is the new menu's Id, which is used to find the button and then
        // delete it.
        var (created, _, buttonId) = await menus.CreateMenuAsync(editor.ToSysMenu());
        Assert.True(created);
        var button = (await menus.GetAllMenusForManageAsync()).Single(m => m.Id == buttonId);
        Assert.Equal((tenantMenu.Id, MenuTypeEnum.Btn, StatusEnum.Enable), (button.Pid, button.Type, button.Status));
        Assert.True((await menus.DeleteMenuAsync(buttonId)).Success);
        Assert.DoesNotContain(await menus.GetAllMenusForManageAsync(), m => m.Id == buttonId);
    }

    [Fact]
    public async Task TenantPage_AfterSync_FiltersByNameAndStatus_AndPages()
    {
        var (backend, settings) = await TestHost.StartBackendAsync();
        await using var _ = backend;
        using var host = new TestHost(settings);
        AppSession.CurrentUser = (await host.Resolve<ISysAuthService>().LoginAsync(new LoginInput { Username = "admin", Password = "123456" })).User;
        var tenants = host.Resolve<ISysTenantSyncService>();
        await tenants.SyncFromJeecgAsync();

        // Two enabled tenants contain VELVERO and come back in the asserted order. The disabled
        // tenant is found by status alone.
        var enabled = await tenants.PageAsync(new PageTenantInput { Page = 1, PageSize = 10, Name = "VELVERO", Status = StatusEnum.Enable });
        Assert.Equal(new[] { "VELVERO 密炼工厂", "VELVERO 二分厂" }, enabled.Items.Select(t => t.Title));
        var frozen = await tenants.PageAsync(new PageTenantInput { Page = 1, PageSize = 10, Status = StatusEnum.Disable });
        Assert.Equal("测试租户（已冻结）", Assert.Single(frozen.Items).Title);

        // On page 2 at one per page, Total still counts both matches, and the single item is the
        // second one in the order seen above.
        var secondPage = await tenants.PageAsync(new PageTenantInput { Page = 2, PageSize = 1, Name = "VELVERO" });
        Assert.Equal(2, secondPage.Total);
        Assert.Equal("VELVERO 二分厂", Assert.Single(secondPage.Items).Title);
    }
}
