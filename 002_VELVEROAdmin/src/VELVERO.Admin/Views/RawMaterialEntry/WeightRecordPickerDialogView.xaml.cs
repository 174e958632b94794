using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 磅单选择对话框
/// </summary>
public partial class WeightRecordPickerDialogView : UserControl
{
    public WeightRecordPickerDialogView()
    {
        // Loads the picker markup. Without this call no content appears.
        InitializeComponent();
    }
}
