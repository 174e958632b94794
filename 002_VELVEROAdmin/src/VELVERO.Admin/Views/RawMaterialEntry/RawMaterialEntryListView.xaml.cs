using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 原料入场记录列表
/// </summary>
public partial class RawMaterialEntryListView : UserControl
{
    public RawMaterialEntryListView()
    {
        // Builds the list layout from XAML. Without it nothing is shown.
        InitializeComponent();
    }
}
