// Prism.Core 替身：事件基类，保存订阅并按线程选项分发。
namespace Prism.Events;

/// <summary>所有事件的基类。</summary>
public abstract class EventBase
{
    /// <summary>
    /// Every subscription is held by a strong reference until Unsubscribe, unlike Prism, whose
    /// default subscriptions are weak.
    /// </summary>
    private readonly List<(SubscriptionToken Token, Action<object?> Invoke)> _subscriptions = new();

    /// <summary>UI 线程的同步上下文，由 <see cref="EventAggregator"/> 设置。</summary>
    public SynchronizationContext? SynchronizationContext { get; set; }

    /// <summary>添加一个订阅，返回其凭据。</summary>
    protected SubscriptionToken InternalSubscribe(Action<object?> invoke)
    {
        var token = new SubscriptionToken();
        lock (_subscriptions) _subscriptions.Add((token, invoke));
        return token;
    }

    /// <summary>向当前所有订阅者发布（先在锁内复制订阅列表）。</summary>
    protected void InternalPublish(object? payload)
    {
        Action<object?>[] targets;
        lock (_subscriptions) targets = _subscriptions.Select(s => s.Invoke).ToArray();
        foreach (var invoke in targets) invoke(payload);
    }

    /// <summary>按凭据取消订阅。</summary>
    public virtual void Unsubscribe(SubscriptionToken token)
    {
        lock (_subscriptions) _subscriptions.RemoveAll(s => s.Token == token);
    }
}
