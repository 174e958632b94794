// Prism.Core 替身：事件聚合器接口。
namespace Prism.Events;

/// <summary>按类型获取事件实例的事件聚合器。</summary>
public interface IEventAggregator
{
    /// <summary>获取 <typeparamref name="TEventType"/> 的唯一实例。</summary>
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}
