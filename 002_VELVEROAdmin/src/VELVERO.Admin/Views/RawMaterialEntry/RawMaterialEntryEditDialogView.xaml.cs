using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 原料入场记录编辑对话框
/// </summary>
public partial class RawMaterialEntryEditDialogView : UserControl
{
    public RawMaterialEntryEditDialogView()
    {
        // Loads the dialog markup. Without this call the dialog has no content.
        InitializeComponent();
    }
}
