// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.ComponentModel;
using System.Windows;

namespace Prism.Mvvm;

/// <summary>
/// prism:ViewModelLocator.AutoWireViewModel="True"：设置时（XAML 的 InitializeComponent 期间）
/// 立即按约定找到视图模型、从容器解析并设为 DataContext。
/// </summary>
public static class ViewModelLocator
{
    public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
        "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

    public static bool? GetAutoWireViewModel(DependencyObject element) => (bool?)element.GetValue(AutoWireViewModelProperty);

    public static void SetAutoWireViewModel(DependencyObject element, bool? value) => element.SetValue(AutoWireViewModelProperty, value);

    private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (DesignerProperties.GetIsInDesignMode(d)) return;
        if (e.NewValue is true && d is FrameworkElement view)
            ViewModelLocationProvider.AutoWireViewModelChanged(view, (v, vm) => ((FrameworkElement)v).DataContext = vm);
    }
}
