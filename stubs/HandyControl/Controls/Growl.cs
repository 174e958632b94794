// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HandyControl.Controls;

/// <summary>
/// 消息通知。消息放进标记了 Growl.Token=token 的面板；token 为空或未注册时放进
/// 标记了 Growl.GrowlParent=True 的面板；都没有时放进一个置顶的小窗口。几秒后自动移除，点击也可关闭。
/// </summary>
public static class Growl
{
    private static readonly Dictionary<string, WeakReference<Panel>> TokenPanels = new();
    private static WeakReference<Panel> _defaultPanel;
    private static System.Windows.Window _fallbackWindow;

    /// <summary>标记默认消息面板（bool）。</summary>
    public static readonly DependencyProperty GrowlParentProperty = DependencyProperty.RegisterAttached(
        "GrowlParent", typeof(bool), typeof(Growl), new PropertyMetadata(false, OnGrowlParentChanged));

    /// <summary>以令牌登记消息面板（string）。</summary>
    public static readonly DependencyProperty TokenProperty = DependencyProperty.RegisterAttached(
        "Token", typeof(string), typeof(Growl), new PropertyMetadata(null, OnTokenChanged));

    public static bool GetGrowlParent(DependencyObject element) => (bool)element.GetValue(GrowlParentProperty);
    public static void SetGrowlParent(DependencyObject element, bool value) => element.SetValue(GrowlParentProperty, value);
    public static string GetToken(DependencyObject element) => (string)element.GetValue(TokenProperty);
    public static void SetToken(DependencyObject element, string value) => element.SetValue(TokenProperty, value);

    private static void OnGrowlParentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Panel panel) return;
        if ((bool)e.NewValue) _defaultPanel = new WeakReference<Panel>(panel);
        else if (_defaultPanel != null && _defaultPanel.TryGetTarget(out var p) && ReferenceEquals(p, panel)) _defaultPanel = null;
    }

    private static void OnTokenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Panel panel) return;
        lock (TokenPanels)
        {
            if (e.OldValue is string oldToken && TokenPanels.TryGetValue(oldToken, out var old)
                && old.TryGetTarget(out var p) && ReferenceEquals(p, panel))
                TokenPanels.Remove(oldToken);
            if (e.NewValue is string newToken && newToken.Length > 0)
                TokenPanels[newToken] = new WeakReference<Panel>(panel);
        }
    }

    public static void Success(string message, string token = "") => Show(message, token, "SuccessBrush", Colors.SeaGreen, 3);
    public static void Info(string message, string token = "") => Show(message, token, "InfoBrush", Colors.SteelBlue, 3);
    public static void Warning(string message, string token = "") => Show(message, token, "WarningBrush", Colors.DarkOrange, 5);
    public static void Error(string message, string token = "") => Show(message, token, "DangerBrush", Colors.Firebrick, 6);

    /// <summary>清空某令牌（或默认）面板中的消息。</summary>
    public static void Clear(string token = "") => OnUi(() =>
    {
        var panel = FindPanel(token);
        if (panel == null) return;
        foreach (var item in panel.Children.OfType<Border>().Where(b => b.Tag is GrowlTag).ToList())
            panel.Children.Remove(item);
    });

    private sealed class GrowlTag { }

    private static void Show(string message, string token, string brushKey, Color fallback, int seconds) => OnUi(() =>
    {
        var panel = FindPanel(token) ?? FallbackPanel();
        var background = Application.Current?.TryFindResource(brushKey) as Brush ?? new SolidColorBrush(fallback);
        // Each message is a plain coloured Border with white text that closes when clicked; a
        // HandyControl Growl item also shows an icon for its type and a close button.
        var item = new Border
        {
            Tag = new GrowlTag(),
            Background = background,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(8, 4, 8, 4),
            MaxWidth = 360,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap }
        };
        void Remove()
        {
            panel.Children.Remove(item);
            if (panel.Children.Count == 0 && _fallbackWindow != null && ReferenceEquals(_fallbackWindow.Content, panel))
                _fallbackWindow.Hide();
        }
        item.MouseLeftButtonUp += (_, _) => Remove();
        panel.Children.Insert(0, item);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); Remove(); };
        timer.Start();
    });

    private static Panel FindPanel(string token)
    {
        if (!string.IsNullOrEmpty(token))
            lock (TokenPanels)
                if (TokenPanels.TryGetValue(token, out var r) && r.TryGetTarget(out var p) && IsAlive(p)) return p;
        return _defaultPanel != null && _defaultPanel.TryGetTarget(out var d) && IsAlive(d) ? d : null;
    }

    // 面板须仍在显示中（所在窗口关闭后不再使用）。
    private static bool IsAlive(Panel panel) => panel.IsLoaded || PresentationSource.FromVisual(panel) != null;

    private static Panel FallbackPanel()
    {
        if (_fallbackWindow == null)
        {
            _fallbackWindow = new System.Windows.Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowActivated = false,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = new StackPanel { Width = 380 }
            };
            // 被关闭（例如退出登录时关闭其它窗口）后下次重建
            _fallbackWindow.Closed += (_, _) => _fallbackWindow = null;
        }
        var area = SystemParameters.WorkArea;
        _fallbackWindow.Left = area.Right - 390;
        _fallbackWindow.Top = area.Top + 10;
        if (!_fallbackWindow.IsVisible) _fallbackWindow.Show();
        return (Panel)_fallbackWindow.Content;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return; // 没有 WPF 应用（如测试）时忽略
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
