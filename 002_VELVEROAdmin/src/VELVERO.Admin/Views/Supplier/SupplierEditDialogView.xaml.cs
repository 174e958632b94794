using System.Windows.Controls;

namespace VELVERO.Admin.Views.Supplier;

/// <summary>
/// 供应商新增/编辑对话框
/// </summary>
public partial class SupplierEditDialogView : UserControl
{
    public SupplierEditDialogView()
    {
        // Loads the dialog markup. Skipping this call leaves the dialog blank.
        InitializeComponent();
    }
}
