using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 磅单列表（查询、新增、编辑、删除、分页）
/// </summary>
public partial class WeightRecordListView : UserControl
{
    public WeightRecordListView()
    {
        // Loads the list markup. Without this call the page shows nothing.
        InitializeComponent();
    }
}
