/*
 * Mirrors the grid's selection onto each UserOutput's IsSelected flag. Removed rows are cleared
 * before added rows are marked, and then the view model recomputes its selection state.
 */
using System.Windows.Controls;
using VELVERO.Admin.Core;
using VELVERO.Admin.ViewModels.SysManage;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 用户管理：表格多选同步到 IsSelected（批量删除用）
/// </summary>
public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Direct cast: the DataContext must be a UserManagementViewModel whenever the selection
    /// changes.
    /// </summary>
    private UserManagementViewModel ViewModel => (UserManagementViewModel)DataContext;

    private void UserGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (UserOutput user in e.RemovedItems) user.IsSelected = false;
        foreach (UserOutput user in e.AddedItems) user.IsSelected = true;
        ViewModel.UpdateSelectionState();
    }
}
