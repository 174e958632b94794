/*
 * Key-value cache contract with per-entry expiry; Set and Remove report success as a bool.
 */
namespace VELVERO.Admin.Core;

/// <summary>
/// 系统缓存服务（进程内键值缓存，带过期时间）
/// </summary>
public interface ISysCacheService
{
    T Get<T>(string key);

    bool Set<T>(string key, T value, TimeSpan expire);

    bool Remove(string key);
}
