/*
 * Logout tears the session down in order: it ends the timer and region state, signs out through
 * the auth service and clears the current user. It then makes a new login window the MainWindow
 * and closes every other window.
 */
using System.Windows;
using Prism.Ioc;
using Prism.Navigation.Regions;
using VELVERO.Admin.Core.Session;
using VELVERO.Admin.Services.Service.Auth;
using VELVERO.Admin.Views;

namespace VELVERO.Admin.ViewModels;

/// <summary>
/// 视图模型扩展：提示框、退出登录
/// </summary>
public static class BaseViewModelExtensions
{
    /// <summary>
    /// 提示框
    /// </summary>
    public static void Alert(this BaseViewModel viewModel, string message)
    {
        HandyControl.Controls.MessageBox.Info(message);
    }

    /// <summary>
    /// 退出登录：结束会话，显示新的登录窗口并关闭其它窗口
    /// </summary>
    public static void Logout(this BaseViewModel viewModel)
    {
        var container = ContainerLocator.Container;
        BaseViewModel.EndSession(container.Resolve<IRegionManager>());
        container.Resolve<ISysAuthService>().Logout();
        AppSession.CurrentUser = null;

        var loginWindow = container.Resolve<LoginWindow>();
        // MainWindow is switched before the other windows close, so it never points at a closed
        // window.
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();
        // ToList takes a snapshot because closing windows changes Application.Windows.
        foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => !ReferenceEquals(w, loginWindow)).ToList())
        {
            window.Close();
        }
    }
}
