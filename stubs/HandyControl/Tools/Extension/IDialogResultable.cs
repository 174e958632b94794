// HandyControl 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
namespace HandyControl.Tools.Extension;

/// <summary>对话框视图模型：Result 为结果，调用 CloseAction 关闭对话框（由 GetResultAsync 设置）。</summary>
public interface IDialogResultable<T>
{
    T Result { get; set; }

    Action CloseAction { get; set; }
}
