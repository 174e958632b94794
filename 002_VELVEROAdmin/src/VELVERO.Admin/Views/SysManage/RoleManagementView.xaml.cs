using System.Windows.Controls;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 角色管理
/// </summary>
public partial class RoleManagementView : UserControl
{
    public RoleManagementView()
    {
        // Loads the page markup. Without this call nothing is rendered.
        InitializeComponent();
    }
}
