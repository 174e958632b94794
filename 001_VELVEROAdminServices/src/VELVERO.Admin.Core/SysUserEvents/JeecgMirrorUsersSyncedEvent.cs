using Prism.Events;

namespace VELVERO.Admin.Core.SysUserEvents;

/// <summary>
/// Jeecg 用户镜像已同步到本地（负载为写入行数）
/// </summary>
public class JeecgMirrorUsersSyncedEvent : PubSubEvent<int> { }
