using HandyControl.Data;
using Prism.Events;

namespace VELVERO.Admin.Core.EventBus;

/// <summary>
/// 皮肤已切换（负载为新皮肤）
/// </summary>
public class ThemeChangedEvent : PubSubEvent<SkinType> { }
