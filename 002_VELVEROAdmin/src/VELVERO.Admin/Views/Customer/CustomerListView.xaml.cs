using System.Windows.Controls;

namespace VELVERO.Admin.Views.Customer;

/// <summary>
/// 客户列表（导航页）
/// </summary>
public partial class CustomerListView : UserControl
{
    public CustomerListView()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
