using System.Windows.Controls;

namespace VELVERO.Admin.Views.Customer;

/// <summary>
/// 客户新增/编辑对话框
/// </summary>
public partial class CustomerEditDialogView : UserControl
{
    public CustomerEditDialogView()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
