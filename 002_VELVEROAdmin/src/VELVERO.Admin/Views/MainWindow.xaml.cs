using System.Windows;

namespace VELVERO.Admin.Views;

/// <summary>
/// 主窗口：登录后由 LoginWindowViewModel 创建，并为其设置区域管理器（MenuRegion、ContentRegion）
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
