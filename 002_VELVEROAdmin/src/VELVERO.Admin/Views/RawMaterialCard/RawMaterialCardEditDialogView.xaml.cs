using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialCard;

/// <summary>
/// 原材料卡片新增/编辑对话框（HandyControl Dialog 承载）
/// </summary>
public partial class RawMaterialCardEditDialogView : UserControl
{
    public RawMaterialCardEditDialogView()
    {
        // Loads the dialog layout from XAML. Without it the dialog opens empty.
        InitializeComponent();
    }
}
