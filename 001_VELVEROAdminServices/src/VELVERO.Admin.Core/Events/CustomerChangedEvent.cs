/*
 * Prism pub/sub event for a customer change, carrying an Action string and the customer Id.
 */
using Prism.Events;

namespace VELVERO.Admin.Core.Events;

/// <summary>客户变更</summary>
public class CustomerChangedEvent : PubSubEvent<CustomerChangedPayload> { }

public class CustomerChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? CustomerId { get; set; }
}
