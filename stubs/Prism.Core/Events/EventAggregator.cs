// Prism.Core 替身：事件聚合器，每种事件类型一个实例。
namespace Prism.Events;

/// <summary>事件聚合器；构造时记下当前同步上下文，供 <see cref="ThreadOption.UIThread"/> 使用。</summary>
public class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;

    /// <inheritdoc />
    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEventType), out var existing))
            {
                existing = new TEventType { SynchronizationContext = _syncContext };
                _events[typeof(TEventType)] = existing;
            }
            return (TEventType)existing;
        }
    }
}
