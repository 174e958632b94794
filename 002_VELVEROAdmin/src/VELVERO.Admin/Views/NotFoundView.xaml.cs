using System.Windows.Controls;

namespace VELVERO.Admin.Views;

/// <summary>
/// 页面不存在（导航目标未注册时显示）
/// </summary>
public partial class NotFoundView : UserControl
{
    public NotFoundView()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
