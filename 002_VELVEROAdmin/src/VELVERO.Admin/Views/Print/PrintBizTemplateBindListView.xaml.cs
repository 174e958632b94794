using System.Windows.Controls;

namespace VELVERO.Admin.Views.Print;

/// <summary>
/// 业务打印绑定列表（详情）
/// </summary>
public partial class PrintBizTemplateBindListView : UserControl
{
    public PrintBizTemplateBindListView()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
