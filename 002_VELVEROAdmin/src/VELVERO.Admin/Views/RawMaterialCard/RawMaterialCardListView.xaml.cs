using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialCard;

/// <summary>
/// 原材料卡片列表
/// </summary>
public partial class RawMaterialCardListView : UserControl
{
    public RawMaterialCardListView()
    {
        // Builds the list layout from XAML. Skipping it renders an empty control.
        InitializeComponent();
    }
}
