using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 磅单新增/编辑对话框
/// </summary>
public partial class WeightRecordEditDialogView : UserControl
{
    public WeightRecordEditDialogView()
    {
        // Builds the dialog layout from XAML. Without it the dialog is blank.
        InitializeComponent();
    }
}
