using System.Windows.Controls;

namespace VELVERO.Admin.Views.Print;

/// <summary>
/// 打印设置（PrintDot 打印代理地址、默认打印机、模板列表）
/// </summary>
public partial class PrintSettingsView : UserControl
{
    public PrintSettingsView()
    {
        // Loads the paired XAML markup. Without this call the view shows nothing.
        InitializeComponent();
    }
}
