using System.Windows.Controls;

namespace VELVERO.Admin.Views.SysManage;

/// <summary>
/// 登录设置（登录所连服务器的地址）
/// </summary>
public partial class LoginSettingsView : UserControl
{
    public LoginSettingsView()
    {
        // Loads the settings markup. Without this call the page is empty.
        InitializeComponent();
    }
}
