using System.Windows.Controls;

namespace VELVERO.Admin.Views.Print;

/// <summary>
/// 打印模板列表（预览）
/// </summary>
public partial class PrintTemplateListView : UserControl
{
    public PrintTemplateListView()
    {
        // Builds the element tree from the XAML. Skipping it leaves the control blank.
        InitializeComponent();
    }
}
