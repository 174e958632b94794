// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using HandyControl.Data;

namespace HandyControl.Tools;

/// <summary>资源辅助：返回皮肤与主题字典（Source 为可加载的 pack URI）。</summary>
public static class ResourceHelper
{
    /// <summary>本程序集主题文件夹的 pack URI 前缀。</summary>
    public const string ThemesRoot = "pack://application:,,,/HandyControl;component/Themes/";

    /// <summary>取皮肤字典（颜色与画刷）：Themes/Skin{skin}.xaml。</summary>
    public static ResourceDictionary GetSkin(SkinType skin) =>
        new() { Source = new Uri($"{ThemesRoot}Skin{skin}.xaml") };

    /// <summary>取独立主题字典（样式）：Themes/Theme.xaml。</summary>
    public static ResourceDictionary GetStandaloneTheme() =>
        new() { Source = new Uri($"{ThemesRoot}Theme.xaml") };

    /// <summary>按键在应用资源中查找资源，找不到或类型不符时返回默认值。</summary>
    public static T GetResource<T>(string key) =>
        Application.Current?.TryFindResource(key) is T value ? value : default;
}
