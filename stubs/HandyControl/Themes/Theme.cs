// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using HandyControl.Data;
using HandyControl.Tools;

namespace HandyControl.Themes;

/// <summary>
/// 主题字典：MergedDictionaries[0] 为皮肤（Skin{Skin}.xaml），[1] 为样式（Theme.xaml）。
/// 在 App.xaml 中写 &lt;hc:Theme /&gt; 即可。
/// </summary>
public class Theme : ResourceDictionary
{
    private SkinType _skin = SkinType.Default;

    public Theme() => UpdateResource();

    /// <summary>当前皮肤；修改后重新加载两个合并字典。</summary>
    public SkinType Skin
    {
        get => _skin;
        set
        {
            if (_skin == value) return;
            _skin = value;
            UpdateResource();
        }
    }

    public virtual ResourceDictionary GetSkin(SkinType skin) => ResourceHelper.GetSkin(skin);

    public virtual ResourceDictionary GetTheme() => ResourceHelper.GetStandaloneTheme();

    private void UpdateResource()
    {
        MergedDictionaries.Clear();
        MergedDictionaries.Add(GetSkin(Skin));
        MergedDictionaries.Add(GetTheme());
    }
}

/// <summary>主题颜色资源：只合并默认皮肤的颜色与画刷（与 Theme 同用时无害）。</summary>
public class ThemeResources : ResourceDictionary
{
    public ThemeResources() => MergedDictionaries.Add(ResourceHelper.GetSkin(SkinType.Default));
}
