using System.Windows.Controls;

namespace VELVERO.Admin.Views.Vehicle;

/// <summary>
/// 车辆列表（导航页）
/// </summary>
public partial class VehicleListView : UserControl
{
    public VehicleListView()
    {
        // Builds the page layout from XAML. Without it navigation shows nothing.
        InitializeComponent();
    }
}
