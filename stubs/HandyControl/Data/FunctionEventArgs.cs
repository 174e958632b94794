// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;

namespace HandyControl.Data;

/// <summary>带一个值（Info）的路由事件参数。</summary>
public class FunctionEventArgs<T> : RoutedEventArgs
{
    public FunctionEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
    {
    }

    public T Info { get; set; }
}
