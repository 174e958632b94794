// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using HandyControl.Data;

namespace HandyControl.Controls;

/// <summary>标题附加属性：Title、TitlePlacement、TitleWidth（由 *Extend 样式的模板显示）。</summary>
public class TitleElement
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
        "Title", typeof(string), typeof(TitleElement), new PropertyMetadata(null));

    public static readonly DependencyProperty TitlePlacementProperty = DependencyProperty.RegisterAttached(
        "TitlePlacement", typeof(TitlePlacementType), typeof(TitleElement), new FrameworkPropertyMetadata(TitlePlacementType.Top, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty TitleWidthProperty = DependencyProperty.RegisterAttached(
        "TitleWidth", typeof(GridLength), typeof(TitleElement), new FrameworkPropertyMetadata(GridLength.Auto, FrameworkPropertyMetadataOptions.Inherits));

    public static string GetTitle(DependencyObject element) => (string)element.GetValue(TitleProperty);
    public static void SetTitle(DependencyObject element, string value) => element.SetValue(TitleProperty, value);
    public static TitlePlacementType GetTitlePlacement(DependencyObject element) => (TitlePlacementType)element.GetValue(TitlePlacementProperty);
    public static void SetTitlePlacement(DependencyObject element, TitlePlacementType value) => element.SetValue(TitlePlacementProperty, value);
    public static GridLength GetTitleWidth(DependencyObject element) => (GridLength)element.GetValue(TitleWidthProperty);
    public static void SetTitleWidth(DependencyObject element, GridLength value) => element.SetValue(TitleWidthProperty, value);
}

/// <summary>输入控件附加属性：标题（继承自 TitleElement）、Placeholder、Necessary、Symbol、ShowClearButton。</summary>
public class InfoElement : TitleElement
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null));

    public static readonly DependencyProperty NecessaryProperty = DependencyProperty.RegisterAttached(
        "Necessary", typeof(bool), typeof(InfoElement), new PropertyMetadata(false));

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.RegisterAttached(
        "Symbol", typeof(string), typeof(InfoElement), new PropertyMetadata("*"));

    /// <summary>仅为兼容 XAML，不显示清除按钮。</summary>
    public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.RegisterAttached(
        "ShowClearButton", typeof(bool), typeof(InfoElement), new PropertyMetadata(false));

    public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
    public static bool GetNecessary(DependencyObject element) => (bool)element.GetValue(NecessaryProperty);
    public static void SetNecessary(DependencyObject element, bool value) => element.SetValue(NecessaryProperty, value);
    public static string GetSymbol(DependencyObject element) => (string)element.GetValue(SymbolProperty);
    public static void SetSymbol(DependencyObject element, string value) => element.SetValue(SymbolProperty, value);
    public static bool GetShowClearButton(DependencyObject element) => (bool)element.GetValue(ShowClearButtonProperty);
    public static void SetShowClearButton(DependencyObject element, bool value) => element.SetValue(ShowClearButtonProperty, value);
}
