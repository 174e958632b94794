using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 密炼物料选取对话框（多选，HandyControl Dialog 承载）
/// </summary>
public partial class MixerMaterialPickerDialogView : UserControl
{
    public MixerMaterialPickerDialogView()
    {
        // Builds the multi-select picker from XAML. Without it nothing appears.
        InitializeComponent();
    }
}
