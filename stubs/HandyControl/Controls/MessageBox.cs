// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Windows;

namespace HandyControl.Controls;

/// <summary>消息框：交给 System.Windows.MessageBox，归属当前活动窗口。</summary>
public static class MessageBox
{
    public static MessageBoxResult Show(string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Show(messageBoxText, caption, button, icon, defaultResult));
        var owner = Dialog.ActiveWindow();
        // Shows the standard WPF message box instead of HandyControl's own styled message window;
        // the text, buttons, icon and result are passed through unchanged.
        return owner != null
            ? System.Windows.MessageBox.Show(owner, messageBoxText, caption ?? "", button, icon, defaultResult)
            : System.Windows.MessageBox.Show(messageBoxText, caption ?? "", button, icon, defaultResult);
    }

    public static MessageBoxResult Success(string messageBoxText, string caption = null) =>
        Show(messageBoxText, caption ?? "成功", MessageBoxButton.OK, MessageBoxImage.Information);

    public static MessageBoxResult Info(string messageBoxText, string caption = null) =>
        Show(messageBoxText, caption ?? "提示", MessageBoxButton.OK, MessageBoxImage.Information);

    public static MessageBoxResult Warning(string messageBoxText, string caption = null) =>
        Show(messageBoxText, caption ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);

    public static MessageBoxResult Error(string messageBoxText, string caption = null) =>
        Show(messageBoxText, caption ?? "错误", MessageBoxButton.OK, MessageBoxImage.Error);

    public static MessageBoxResult Ask(string messageBoxText, string caption = null) =>
        Show(messageBoxText, caption ?? "询问", MessageBoxButton.OKCancel, MessageBoxImage.Question);
}
