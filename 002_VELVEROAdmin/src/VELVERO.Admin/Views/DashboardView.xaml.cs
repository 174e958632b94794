using System.Windows.Controls;

namespace VELVERO.Admin.Views;

/// <summary>
/// 首页
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
