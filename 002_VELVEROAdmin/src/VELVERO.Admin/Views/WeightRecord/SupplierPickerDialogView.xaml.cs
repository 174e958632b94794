using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 供应商选择对话框
/// </summary>
public partial class SupplierPickerDialogView : UserControl
{
    public SupplierPickerDialogView()
    {
        // Loads the picker markup. Skipping this call leaves the dialog empty.
        InitializeComponent();
    }
}
