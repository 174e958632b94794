using Prism.Events;

namespace VELVERO.Admin.Core.SysUserEvents;

/// <summary>
/// 退出登录（负载为退出的用户）
/// </summary>
public class LoginOutEvent : PubSubEvent<SysUser> { }
