// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using System.Windows.Media;

namespace HandyControl.Controls;

/// <summary>带非客户区内容的窗口：NonClientAreaContent 显示在系统标题栏下方的一条区域中（样式见 Themes/Generic.xaml）。</summary>
public class Window : System.Windows.Window
{
    static Window()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(typeof(Window)));
    }

    public static readonly DependencyProperty NonClientAreaContentProperty = DependencyProperty.Register(
        nameof(NonClientAreaContent), typeof(object), typeof(Window), new PropertyMetadata(null));

    public static readonly DependencyProperty NonClientAreaBackgroundProperty = DependencyProperty.Register(
        nameof(NonClientAreaBackground), typeof(Brush), typeof(Window), new PropertyMetadata(null));

    public static readonly DependencyProperty NonClientAreaForegroundProperty = DependencyProperty.Register(
        nameof(NonClientAreaForeground), typeof(Brush), typeof(Window), new PropertyMetadata(null));

    public static readonly DependencyProperty NonClientAreaHeightProperty = DependencyProperty.Register(
        nameof(NonClientAreaHeight), typeof(double), typeof(Window), new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty ShowNonClientAreaProperty = DependencyProperty.Register(
        nameof(ShowNonClientArea), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowTitleProperty = DependencyProperty.Register(
        nameof(ShowTitle), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowIconProperty = DependencyProperty.Register(
        nameof(ShowIcon), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
        nameof(ShowCloseButton), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register(
        nameof(ShowMinButton), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaxButtonProperty = DependencyProperty.Register(
        nameof(ShowMaxButton), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public object NonClientAreaContent { get => GetValue(NonClientAreaContentProperty); set => SetValue(NonClientAreaContentProperty, value); }
    public Brush NonClientAreaBackground { get => (Brush)GetValue(NonClientAreaBackgroundProperty); set => SetValue(NonClientAreaBackgroundProperty, value); }
    public Brush NonClientAreaForeground { get => (Brush)GetValue(NonClientAreaForegroundProperty); set => SetValue(NonClientAreaForegroundProperty, value); }
    public double NonClientAreaHeight { get => (double)GetValue(NonClientAreaHeightProperty); set => SetValue(NonClientAreaHeightProperty, value); }
    public bool ShowNonClientArea { get => (bool)GetValue(ShowNonClientAreaProperty); set => SetValue(ShowNonClientAreaProperty, value); }
    /// <summary>仅为兼容 XAML；系统标题栏始终显示标题。</summary>
    public bool ShowTitle { get => (bool)GetValue(ShowTitleProperty); set => SetValue(ShowTitleProperty, value); }
    /// <summary>仅为兼容 XAML。</summary>
    public bool ShowIcon { get => (bool)GetValue(ShowIconProperty); set => SetValue(ShowIconProperty, value); }
    /// <summary>仅为兼容 XAML。</summary>
    public bool ShowCloseButton { get => (bool)GetValue(ShowCloseButtonProperty); set => SetValue(ShowCloseButtonProperty, value); }
    /// <summary>仅为兼容 XAML。</summary>
    public bool ShowMinButton { get => (bool)GetValue(ShowMinButtonProperty); set => SetValue(ShowMinButtonProperty, value); }
    /// <summary>仅为兼容 XAML。</summary>
    public bool ShowMaxButton { get => (bool)GetValue(ShowMaxButtonProperty); set => SetValue(ShowMaxButtonProperty, value); }
}
