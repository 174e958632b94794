using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 密炼物料选取对话框（可多选）
/// </summary>
public partial class MixerMaterialPickerDialogView : UserControl
{
    public MixerMaterialPickerDialogView()
    {
        InitializeComponent();
    }
}
