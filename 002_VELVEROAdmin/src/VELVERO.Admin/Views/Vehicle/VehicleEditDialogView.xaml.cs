using System.Windows.Controls;

namespace VELVERO.Admin.Views.Vehicle;

/// <summary>
/// 车辆新增/编辑对话框
/// </summary>
public partial class VehicleEditDialogView : UserControl
{
    public VehicleEditDialogView()
    {
        // Loads the dialog markup. Skipping this call leaves the dialog blank.
        InitializeComponent();
    }
}
