/*
 * Passes each dictionary node the user selects in the tree to the view model's
 * OnDictTreeSelectedAsync; any other selection is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using VELVERO.Admin.ViewModels.SysManage;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 数据字典：选中左侧字典即查询其字典项
/// </summary>
public partial class DataDictionaryManagementView : UserControl
{
    public DataDictionaryManagementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The DataContext is cast directly, so it must be a DataDictionaryManagementViewModel whenever
    /// a node gets selected.
    /// </summary>
    private async void DictTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // 树重新加载时选中项变为空，不清除当前筛选
        if (e.NewValue is DataDictionaryManagementViewModel.DictTreeNode node)
            await ((DataDictionaryManagementViewModel)DataContext).OnDictTreeSelectedAsync(node);
    }
}
