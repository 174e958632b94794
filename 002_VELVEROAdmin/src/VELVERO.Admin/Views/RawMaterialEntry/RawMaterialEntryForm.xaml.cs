using System.Windows.Controls;

namespace VELVERO.Admin.Views.RawMaterialEntry;

/// <summary>
/// 原料入场记录表单（编辑对话框与作业页共用，DataContext 为 RawMaterialEntryEditDialogViewModel 或其子类）
/// </summary>
public partial class RawMaterialEntryForm : UserControl
{
    public RawMaterialEntryForm()
    {
        // Loads the form markup. Its bindings only resolve once DataContext is set.
        InitializeComponent();
    }
}
