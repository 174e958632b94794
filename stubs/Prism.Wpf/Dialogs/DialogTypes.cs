// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using Prism.Common;

namespace Prism.Dialogs;

/// <summary>对话框按钮结果。</summary>
public enum ButtonResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Abort = 3,
    Retry = 4,
    Ignore = 5,
    Yes = 6,
    No = 7
}

/// <summary>对话框参数。</summary>
public interface IDialogParameters : IParameters
{
}

/// <summary>对话框参数集合。</summary>
public class DialogParameters : ParametersBase, IDialogParameters
{
    public DialogParameters()
    {
    }

    /// <summary>从查询字符串构造。</summary>
    public DialogParameters(string query) : base(query)
    {
    }
}

/// <summary>对话框结果。</summary>
public interface IDialogResult
{
    ButtonResult Result { get; }

    IDialogParameters Parameters { get; }

    Exception? Exception { get; }
}

/// <summary>对话框结果。</summary>
public class DialogResult : IDialogResult
{
    public DialogResult()
    {
    }

    public DialogResult(ButtonResult result) => Result = result;

    public ButtonResult Result { get; set; } = ButtonResult.None;

    public IDialogParameters Parameters { get; set; } = new DialogParameters();

    public Exception? Exception { get; set; }
}

/// <summary>对话框视图模型（Prism 9 形式）。</summary>
public interface IDialogAware
{
    /// <summary>是否允许关闭（RequestClose 与用户关窗都会先问）。</summary>
    bool CanCloseDialog();

    void OnDialogClosed();

    void OnDialogOpened(IDialogParameters parameters);

    /// <summary>调用 Invoke(...) 请求关闭；由对话框服务在打开前装配。</summary>
    DialogCloseListener RequestClose { get; }
}

/// <summary>关闭请求：视图模型以 `public DialogCloseListener RequestClose { get; }` 声明，对话框服务打开前为其赋值。</summary>
public readonly struct DialogCloseListener
{
    private readonly Action<IDialogResult>? _callback;

    internal DialogCloseListener(Action<IDialogResult> callback) => _callback = callback;

    /// <summary>是否已由对话框服务装配。</summary>
    public bool IsInitialized => _callback != null;

    public void Invoke() => Invoke(ButtonResult.None);

    public void Invoke(ButtonResult result) => Invoke(new DialogResult(result));

    public void Invoke(IDialogParameters parameters, ButtonResult result) =>
        Invoke(new DialogResult(result) { Parameters = parameters });

    public void Invoke(IDialogResult result) => _callback?.Invoke(result);
}

/// <summary>对话框服务。</summary>
public interface IDialogService
{
    /// <summary>以模态窗口显示以 name 注册的对话框，关闭后以结果回调。</summary>
    void ShowDialog(string name, IDialogParameters? parameters, Action<IDialogResult>? callback);
}

/// <summary>IDialogService 的便捷重载。</summary>
public static class IDialogServiceExtensions
{
    public static void ShowDialog(this IDialogService dialogService, string name) =>
        dialogService.ShowDialog(name, null, null);

    public static void ShowDialog(this IDialogService dialogService, string name, Action<IDialogResult> callback) =>
        dialogService.ShowDialog(name, null, callback);

    public static void ShowDialog(this IDialogService dialogService, string name, IDialogParameters parameters) =>
        dialogService.ShowDialog(name, parameters, null);
}
