// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace HandyControl.Controls;

/// <summary>
/// 对话框：Show&lt;T&gt;() 把 new T() 放进一个模态窗口（归属当前活动窗口）。
/// 窗口在返回后的下一次调度中才显示，所以链式的 Initialize/GetResultAsync 先于显示执行。
/// </summary>
public class Dialog : ContentControl
{
    private System.Windows.Window _host;
    private bool _shown;

    /// <summary>对话框已关闭（用户关窗或调用 Close）。</summary>
    public bool IsClosed { get; private set; }

    /// <summary>对话框关闭后触发。</summary>
    public event EventHandler Closed;

    public static Dialog Show<T>(string token = "") where T : new() => Show(new T(), token);

    /// <summary>
    /// The token is ignored, and the content opens in a separate modal window; HandyControl instead
    /// shows a dialog as an overlay inside the window or container registered under that token.
    /// </summary>
    public static Dialog Show(object content, string token = "")
    {
        var dialog = new Dialog { Content = content };
        var owner = ActiveWindow();
        var host = new System.Windows.Window
        {
            Content = dialog,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
        if (owner != null) host.Owner = owner;
        host.Closed += (_, _) => dialog.OnClosed();
        dialog._host = host;
        host.Dispatcher.BeginInvoke(() =>
        {
            if (dialog.IsClosed) return;
            // 标题取视图模型的 Title 属性（若有）。
            if (content is FrameworkElement { DataContext: { } vm } && vm.GetType().GetProperty("Title") != null)
                host.SetBinding(System.Windows.Window.TitleProperty, new Binding("Title") { Source = vm });
            dialog._shown = true;
            host.ShowDialog();
        });
        return dialog;
    }

    /// <summary>关闭对话框。</summary>
    public void Close()
    {
        if (IsClosed) return;
        if (_shown) _host?.Close();
        else OnClosed();
    }

    private void OnClosed()
    {
        if (IsClosed) return;
        IsClosed = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>当前活动窗口；没有时为应用主窗口（若已显示）。</summary>
    internal static System.Windows.Window ActiveWindow()
    {
        var app = Application.Current;
        if (app == null) return null;
        var active = app.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive);
        if (active != null) return active;
        return app.MainWindow is { IsVisible: true } main ? main : null;
    }
}
