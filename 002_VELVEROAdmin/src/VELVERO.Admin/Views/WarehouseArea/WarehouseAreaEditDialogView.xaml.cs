using System.Windows.Controls;

namespace VELVERO.Admin.Views.WarehouseArea;

/// <summary>
/// 库区新增/编辑对话框（HandyControl Dialog 承载）
/// </summary>
public partial class WarehouseAreaEditDialogView : UserControl
{
    public WarehouseAreaEditDialogView()
    {
        // Loads the dialog markup. Without this call the dialog has no content.
        InitializeComponent();
    }
}
