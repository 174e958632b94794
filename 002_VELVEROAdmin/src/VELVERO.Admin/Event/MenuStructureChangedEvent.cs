using Prism.Events;
namespace VELVERO.Admin.Event;
//【菜单】菜单结构发生变化
public class MenuStructureChangedEvent : PubSubEvent<bool>
{
}
