/*
 * Code-behind for a user edit dialog that attaches validation to its panel and, on submit,
 * validates the view model's user before starting a save.
 */
using System.Windows;
using System.Windows.Controls;
using VELVERO.Admin.Core.FluentValidation;
using VELVERO.Admin.ViewModels.SysManage;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// UserEditDialogView.xaml 的交互逻辑
/// </summary>
public partial class UserEditDialogView : UserControl
{
    public UserEditDialogView()
    {
        InitializeComponent();
        FluentValidationHelper.Attach(RootPanel, typeof(UserEditDialogViewModel));
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        var vm = (UserEditDialogViewModel)DataContext;

        var ok = FluentValidationHelper.ValidateAll(RootPanel, vm.SysUser, vm.SysUserValidator);
        if (!ok) return;

        // The save task is discarded, so the handler returns at once without awaiting it.
        _ = vm.SaveUserAsync();
    }
}
