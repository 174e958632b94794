using System.Windows.Controls;

namespace VELVERO.Admin.Views.WeightRecord;

/// <summary>
/// 称重操作（模拟地磅与车牌识别、两次过磅、近期磅单）
/// </summary>
public partial class WeightRecordOperationView : UserControl
{
    public WeightRecordOperationView()
    {
        // Builds the operation page from XAML. Skipping it leaves the view empty.
        InitializeComponent();
    }
}
