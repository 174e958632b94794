// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;

namespace HandyControl.Controls;

/// <summary>文本框：默认样式显示 InfoElement 的标题、必填星号与占位文字（见 Themes/Generic.xaml）。</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    static TextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
    }
}
