using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 客户选择对话框
/// </summary>
public partial class CustomerPickerDialogView : UserControl
{
    public CustomerPickerDialogView()
    {
        // Loads the picker markup. Without this call the dialog is blank.
        InitializeComponent();
    }
}
