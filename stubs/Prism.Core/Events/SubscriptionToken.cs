// Prism.Core 替身：订阅凭据，用于取消订阅。
namespace Prism.Events;

/// <summary>一次订阅的凭据，交给 <see cref="EventBase.Unsubscribe"/> 取消订阅。</summary>
public sealed class SubscriptionToken
{
}
