/*
 * Prism pub/sub event for a print template bind change, carrying an Action string and the bind Id.
 */
using Prism.Events;

namespace VELVERO.Admin.Core.Events;

/// <summary>业务打印模板绑定变更</summary>
public class PrintBizTemplateBindChangedEvent : PubSubEvent<PrintBizTemplateBindChangedPayload> { }

public class PrintBizTemplateBindChangedPayload
{
    public string Action { get; set; } = string.Empty;

    public string? BindId { get; set; }
}
