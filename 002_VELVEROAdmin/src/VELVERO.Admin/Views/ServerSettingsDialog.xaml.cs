using System.Windows.Controls;

namespace VELVERO.Admin.Views;

/// <summary>
/// 服务器设置对话框（以 "ServerSettingsDialog" 注册）
/// </summary>
public partial class ServerSettingsDialog : UserControl
{
    public ServerSettingsDialog()
    {
        // Builds the dialog from XAML. Without it the registered dialog opens empty.
        InitializeComponent();
    }
}
