using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 库区（库位）选择对话框
/// </summary>
public partial class WarehouseAreaPickerDialogView : UserControl
{
    public WarehouseAreaPickerDialogView()
    {
        // Builds the picker layout from XAML. Without it the dialog is empty.
        InitializeComponent();
    }
}
