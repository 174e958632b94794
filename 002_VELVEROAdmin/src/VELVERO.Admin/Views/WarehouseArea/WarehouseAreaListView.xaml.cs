using System.Windows.Controls;

namespace VELVERO.Admin.Views.WarehouseArea;

/// <summary>
/// 库区列表
/// </summary>
public partial class WarehouseAreaListView : UserControl
{
    public WarehouseAreaListView()
    {
        // Builds the list layout from XAML. Skipping it renders an empty control.
        InitializeComponent();
    }
}
