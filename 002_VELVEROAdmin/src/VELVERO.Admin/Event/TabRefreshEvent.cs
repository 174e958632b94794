using Prism.Events;
using VELVERO.Admin.Module;
namespace VELVERO.Admin.Event;
//刷新标签
public class TabRefreshEvent : PubSubEvent<TabItemModel> { }
