using System.Windows.Controls;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 菜单管理：左侧菜单列表，右侧编辑
/// </summary>
public partial class MenuManagementView : UserControl
{
    public MenuManagementView()
    {
        // Builds both panes from XAML. Skipping it leaves the page blank.
        InitializeComponent();
    }
}
