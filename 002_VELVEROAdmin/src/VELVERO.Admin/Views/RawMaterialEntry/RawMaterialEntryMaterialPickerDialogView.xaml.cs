using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 密炼物料选择对话框（原料入场）
/// </summary>
public partial class RawMaterialEntryMaterialPickerDialogView : UserControl
{
    public RawMaterialEntryMaterialPickerDialogView()
    {
        // Loads the picker markup. Skipping this call leaves the dialog blank.
        InitializeComponent();
    }
}
