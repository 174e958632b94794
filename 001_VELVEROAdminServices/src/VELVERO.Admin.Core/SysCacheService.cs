/*
 * Keeps key/value pairs in a concurrent dictionary, each with a local-time expiry. An expired
 * entry is dropped only when Get reads it.
 */
using System.Collections.Concurrent;

namespace VELVERO.Admin.Core;

/// <summary>
/// 系统缓存服务：内存字典，读取时剔除已过期项
/// </summary>
public class SysCacheService : ISysCacheService, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, (object? Value, DateTime ExpireAt)> _cache = new();

    public T Get<T>(string key)
    {
        if (!_cache.TryGetValue(key, out var item)) return default!;
        if (item.ExpireAt <= DateTime.Now)
        {
            // Removes by key and value, so a newer value that another thread Set under the same
            // key is not deleted.
            _cache.TryRemove(new KeyValuePair<string, (object? Value, DateTime ExpireAt)>(key, item));
            return default!;
        }

        // A stored value of another type returns default, just as a missing key does.
        return item.Value is T value ? value : default!;
    }

    public bool Set<T>(string key, T value, TimeSpan expire)
    {
        // Overwrites any earlier entry and restarts its expiry from now.
        _cache[key] = (value, DateTime.Now.Add(expire));
        return true;
    }

    public bool Remove(string key) => _cache.TryRemove(key, out _);
}
