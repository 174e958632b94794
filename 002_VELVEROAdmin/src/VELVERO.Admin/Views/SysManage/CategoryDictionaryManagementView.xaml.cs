/*
 * Passes each category node the user selects in the tree to the view model's OnTreeSelectedAsync;
 * any other selection is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using VELVERO.Admin.ViewModels.SysManage;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 分类字典：选中左侧分类即查询其下级
/// </summary>
public partial class CategoryDictionaryManagementView : UserControl
{
    public CategoryDictionaryManagementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The DataContext is cast directly, so it must be a CategoryDictionaryManagementViewModel
    /// whenever a node gets selected.
    /// </summary>
    private async void CategoryTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // 树重新加载时选中项变为空，不清除当前筛选
        if (e.NewValue is CategoryDictionaryManagementViewModel.CategoryTreeNode node)
            await ((CategoryDictionaryManagementViewModel)DataContext).OnTreeSelectedAsync(node);
    }
}
