// Prism.Core 替身：事件订阅者被调用的线程。
namespace Prism.Events;

/// <summary>订阅者在哪个线程上接收事件。</summary>
public enum ThreadOption
{
    /// <summary>在发布者线程上同步调用。</summary>
    PublisherThread,
    /// <summary>投递到事件聚合器创建时所在的 UI 线程。</summary>
    UIThread,
    /// <summary>在线程池上异步调用。</summary>
    BackgroundThread
}
