using System.Windows.Controls;

namespace VELVERO.Admin.Views.MixerMaterial;

/// <summary>
/// 密炼物料列表
/// </summary>
public partial class MixerMaterialListView : UserControl
{
    public MixerMaterialListView()
    {
        // Builds the XAML layout. Named controls are null until this returns.
        InitializeComponent();
    }
}
