// Prism.Core 替身：带负载的发布/订阅事件。
namespace Prism.Events;

/// <summary>携带 <typeparamref name="TPayload"/> 负载的事件。</summary>
public class PubSubEvent<TPayload> : EventBase
{
    /// <summary>在发布者线程上订阅。</summary>
    public SubscriptionToken Subscribe(Action<TPayload> action) =>
        Subscribe(action, ThreadOption.PublisherThread, false);

    /// <summary>在指定线程上订阅。</summary>
    public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) =>
        Subscribe(action, threadOption, false);

    /// <summary>在指定线程上订阅；本替身始终保持对订阅者的强引用。</summary>
    public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
    {
        ArgumentNullException.ThrowIfNull(action);
        var context = SynchronizationContext;
        Action<object?> invoke = threadOption switch
        {
            ThreadOption.BackgroundThread => p => Task.Run(() => action((TPayload)p!)),
            ThreadOption.UIThread when context is not null => p => context.Post(_ => action((TPayload)p!), null),
            _ => p => action((TPayload)p!)
        };
        return InternalSubscribe(invoke);
    }

    /// <summary>向所有订阅者发布负载。</summary>
    public virtual void Publish(TPayload payload) => InternalPublish(payload);
}
