/*
 * Forwards pager events to commands on whatever DataContext it has. Each command is found by
 * property name through reflection, so the same control serves every
 * PaginationDataGridViewModel<T> without knowing T.
 */
using System.Windows.Controls;
using System.Windows.Input;
using HandyControl.Data;
using VELVERO.Admin.ViewModels.Control;

namespace VELVERO.Admin.Views.Control;

/// <summary>
/// 分页条：翻页执行 PageUpdatedCmd，改每页条数执行 PageSizeUpdatedCmd
/// </summary>
public partial class PaginationBar : UserControl
{
    public PaginationBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// nameof on the object-typed view model only supplies the property name string. If the
    /// property is missing or is not an ICommand, Execute does nothing.
    /// </summary>
    private void Pagination_OnPageUpdated(object sender, FunctionEventArgs<int> e) =>
        Execute(nameof(PaginationDataGridViewModel<object>.PageUpdatedCmd));

    private void PageSize_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 首次绑定选中当前条数时不重复加载
        if (e.RemovedItems.Count > 0)
            Execute(nameof(PaginationDataGridViewModel<object>.PageSizeUpdatedCmd));
    }

    /// <summary>
    /// 执行 DataContext（PaginationDataGridViewModel&lt;T&gt;，T 因页面而异）上的命令
    /// </summary>
    private void Execute(string commandName) =>
        (DataContext?.GetType().GetProperty(commandName)?.GetValue(DataContext) as ICommand)?.Execute(null);
}
