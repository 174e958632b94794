using System.Windows.Controls;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 租户管理
/// </summary>
public partial class TenantManagementView : UserControl
{
    public TenantManagementView()
    {
        // Builds the page layout from XAML. Without it the view stays empty.
        InitializeComponent();
    }
}
