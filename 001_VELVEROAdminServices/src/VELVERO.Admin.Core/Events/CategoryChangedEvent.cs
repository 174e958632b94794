/*
 * Prism pub/sub event for a category dictionary change, carrying an Action string and the category
 * Id.
 */
using Prism.Events;

namespace VELVERO.Admin.Core.Events;

/// <summary>分类字典变更</summary>
public class CategoryChangedEvent : PubSubEvent<CategoryChangedPayload> { }

public class CategoryChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? CategoryId { get; set; }
}
