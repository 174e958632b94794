/*
 * Boots the client on Prism with Unity and opens the login window as the shell. RegisterTypes
 * fills the container with the shared services, the exception handler, the login and main windows,
 * the navigation views and one named dialog. CreateShell then resolves the exception handler
 * before anything else so its hooks are in place, and starts the background sync services. It also
 * starts an update check without waiting for it and returns a login window. The update check runs
 * alongside the login, and only a positive check hands the configured remote URL to the updater.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Prism.Ioc;
using Prism.Unity;
using VELVERO.Admin.EventBus;
using VELVERO.Admin.Filter;
using VELVERO.Admin.Services;
using VELVERO.Admin.Services.Service.AutoUpdate;
using VELVERO.Admin.ViewModels;
using VELVERO.Admin.Views;
using VELVERO.Admin.Views.Control;
using VELVERO.Admin.Views.Print;
using VELVERO.Admin.Views.SysManage;

namespace VELVERO.Admin;

/// <summary>
/// 程序入口：注册服务、导航视图与对话框，以登录窗口为外壳；登录成功后由 LoginWindowViewModel 打开主窗口
/// </summary>
public partial class App : PrismApplication
{
    protected override void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // 配置（Configuration/appsettings.json）、HttpClient、本地数据库与全部单例服务
        ServiceRegistration.RegisterServices(containerRegistry);

        // 客户端自身的服务与窗口
        containerRegistry.RegisterSingleton<IErrorHandler, ErrorHandler>();
        // A singleton, so the single Resolve in CreateShell creates the one instance whose hooks
        // stay attached for the life of the process.
        containerRegistry.RegisterSingleton<GlobalExceptionHandler>();
        // Transient registration: each Resolve returns a new window, which lets Logout show a
        // fresh login window after closing the existing ones.
        containerRegistry.Register<LoginWindow, LoginWindow>();
        containerRegistry.Register<MainWindow, MainWindow>();

        // 导航视图（以类名注册）
        containerRegistry.RegisterForNavigation<MenuTreeView>();
        // Views are registered under their class name; RemoveContentRegionView compares that name
        // with view types and falls back to removing NotFoundView instances when a requested name
        // is not registered.
        containerRegistry.RegisterForNavigation<NotFoundView>();
        containerRegistry.RegisterForNavigation<DashboardView>();
        containerRegistry.RegisterForNavigation<LoginSettingsView>();
        containerRegistry.RegisterForNavigation<UserManagementView>();
        containerRegistry.RegisterForNavigation<RoleManagementView>();
        containerRegistry.RegisterForNavigation<MenuManagementView>();
        containerRegistry.RegisterForNavigation<TenantManagementView>();
        containerRegistry.RegisterForNavigation<DataDictionaryManagementView>();
        containerRegistry.RegisterForNavigation<CategoryDictionaryManagementView>();
        containerRegistry.RegisterForNavigation<PrintSettingsView>();
        containerRegistry.RegisterForNavigation<PrintTemplateListView>();
        containerRegistry.RegisterForNavigation<PrintBizTemplateBindListView>();
        containerRegistry.RegisterForNavigation<Views.WarehouseArea.WarehouseAreaListView>();
        containerRegistry.RegisterForNavigation<Views.MixerMaterial.MixerMaterialListView>();
        containerRegistry.RegisterForNavigation<Views.RawMaterialCard.RawMaterialCardListView>();
        containerRegistry.RegisterForNavigation<Views.Supplier.SupplierListView>();
        containerRegistry.RegisterForNavigation<Views.Customer.CustomerListView>();
        containerRegistry.RegisterForNavigation<Views.Vehicle.VehicleListView>();
        containerRegistry.RegisterForNavigation<Views.WeightRecord.WeightRecordListView>();
        containerRegistry.RegisterForNavigation<Views.WeightRecord.WeightRecordOperationView>();
        containerRegistry.RegisterForNavigation<Views.RawMaterialEntry.RawMaterialEntryListView>();
        containerRegistry.RegisterForNavigation<Views.RawMaterialEntry.RawMaterialEntryOperationView>();

        // 对话框
        containerRegistry.RegisterDialog<ServerSettingsDialog, ServerSettingsDialogViewModel>("ServerSettingsDialog");
    }

    protected override Window CreateShell()
    {
        // 全局异常处理：构造时挂接 UI 线程、应用程序域与未观察任务的异常，须先于任何窗口创建
        Container.Resolve<GlobalExceptionHandler>();
        // 网络监测、轮询、同步协调器与统一设备通道
        ServiceRegistration.StartSyncServices(Container);
        // The task is discarded, so the login window appears without waiting for it and exceptions
        // from the check are not observed here.
        _ = CheckForUpdatesAsync();
        return Container.Resolve<LoginWindow>();
    }

    /// <summary>
    /// 自动更新：更新 XML（AutoUpdate:RemoteConfigUrl）提供更新的版本时交给 AutoUpdater 下载
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        var updater = Container.Resolve<IAutoUpdateService>();
        if (await updater.CheckForUpdatesAsync())
        {
            // A missing configuration key makes the indexer return null, and the null-forgiving
            // operator only silences the compiler, so null is passed on as is.
            updater.StartUpdate(Container.Resolve<IConfiguration>()["AutoUpdate:RemoteConfigUrl"]!);
        }
    }
}
