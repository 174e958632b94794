using Prism.Events;
using VELVERO.Admin.Module;
namespace VELVERO.Admin.Event;
//标签源切换时触发激活指定标签的视图集合
public class TabSourceSelectedEvent: PubSubEvent<TabSource>
{
}
