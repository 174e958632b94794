// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HandyControl.Data;

namespace HandyControl.Controls;

/// <summary>
/// 分页条：上一页 / “当前页 / 总页数” / 下一页（样式见 Themes/Generic.xaml）。
/// 翻页时先改 PageIndex（默认双向绑定），再触发 PageUpdated（Info 为新页码）。
/// </summary>
public class Pagination : Control
{
    static Pagination()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Pagination), new FrameworkPropertyMetadata(typeof(Pagination)));
    }

    public static readonly RoutedEvent PageUpdatedEvent = EventManager.RegisterRoutedEvent(
        nameof(PageUpdated), RoutingStrategy.Bubble, typeof(EventHandler<FunctionEventArgs<int>>), typeof(Pagination));

    public static readonly DependencyProperty MaxPageCountProperty = DependencyProperty.Register(
        nameof(MaxPageCount), typeof(int), typeof(Pagination), new PropertyMetadata(1));

    public static readonly DependencyProperty PageIndexProperty = DependencyProperty.Register(
        nameof(PageIndex), typeof(int), typeof(Pagination), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public event EventHandler<FunctionEventArgs<int>> PageUpdated
    {
        add => AddHandler(PageUpdatedEvent, value);
        remove => RemoveHandler(PageUpdatedEvent, value);
    }

    public int MaxPageCount { get => (int)GetValue(MaxPageCountProperty); set => SetValue(MaxPageCountProperty, value); }
    public int PageIndex { get => (int)GetValue(PageIndexProperty); set => SetValue(PageIndexProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Only the previous and next buttons are wired, so the page moves one step at a time.
        // HandyControl's Pagination also shows clickable page-number buttons and can jump to a
        // typed page.
        if (GetTemplateChild("PART_ButtonLeft") is ButtonBase left) left.Click += (_, _) => GoTo(PageIndex - 1);
        if (GetTemplateChild("PART_ButtonRight") is ButtonBase right) right.Click += (_, _) => GoTo(PageIndex + 1);
    }

    private void GoTo(int pageIndex)
    {
        if (pageIndex < 1 || pageIndex > MaxPageCount) return;
        PageIndex = pageIndex;
        RaiseEvent(new FunctionEventArgs<int>(PageUpdatedEvent, this) { Info = pageIndex });
    }
}
