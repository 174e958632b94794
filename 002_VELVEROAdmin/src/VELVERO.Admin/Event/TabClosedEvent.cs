using Prism.Events;
using VELVERO.Admin.Module;
namespace VELVERO.Admin.Event;
//标签关闭时触发关闭指定标签的视图
public class TabClosedEvent : PubSubEvent<TabItemModel>
{
}
