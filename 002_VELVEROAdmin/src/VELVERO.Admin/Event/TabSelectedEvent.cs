using Prism.Events;
using VELVERO.Admin.Module;
namespace VELVERO.Admin.Event;
//标签切换时触发激活指定标签的视图
public class TabSelectedEvent : PubSubEvent<TabItemModel>
{
}
