using System.Windows.Controls;

namespace VELVERO.Admin.Views.Supplier;

/// <summary>
/// 供应商列表（导航页）
/// </summary>
public partial class SupplierListView : UserControl
{
    public SupplierListView()
    {
        // Builds the page layout from XAML. Without it navigation shows nothing.
        InitializeComponent();
    }
}
