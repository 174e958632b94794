/*
 * Turns a tree selection into navigation: when the newly selected item is a MenuItem and the
 * DataContext is a MenuTreeViewModel, NavigateCommand runs with that item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.Views.Control;

/// <summary>
/// 功能菜单树（MenuRegion）：选中菜单即打开或激活其标签
/// </summary>
public partial class MenuTreeView : UserControl
{
    public MenuTreeView()
    {
        InitializeComponent();
    }

    private void MenuTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A cleared selection gives a null NewValue and triggers nothing.
        if (e.NewValue is ViewModels.Control.MenuItem menuItem && DataContext is MenuTreeViewModel viewModel)
        {
            ((ICommand)viewModel.NavigateCommand).Execute(menuItem);
        }
    }
}
