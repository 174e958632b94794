// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Collections;
using System.Globalization;

namespace Prism.Common;

/// <summary>键值参数集合（导航参数与对话框参数的共同接口）。</summary>
public interface IParameters : IEnumerable<KeyValuePair<string, object>>
{
    void Add(string key, object value);
    bool ContainsKey(string key);
    int Count { get; }
    IEnumerable<string> Keys { get; }
    T GetValue<T>(string key);
    IEnumerable<T> GetValues<T>(string key);
    bool TryGetValue<T>(string key, out T value);
}

/// <summary>参数集合的基类；可用查询字符串（"a=1&amp;b=2"）构造。键不区分大小写。</summary>
public abstract class ParametersBase : IParameters
{
    private readonly List<KeyValuePair<string, object>> _entries = new();

    protected ParametersBase()
    {
    }

    protected ParametersBase(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return;
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(i < 0 ? pair : pair[..i]);
            var value = i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..]);
            Add(key, value);
        }
    }

    /// <summary>按键取第一个值，没有时为 null。</summary>
    public object? this[string key] => _entries.FirstOrDefault(e => Same(e.Key, key)).Value;

    public int Count => _entries.Count;

    public IEnumerable<string> Keys => _entries.Select(e => e.Key).Distinct(StringComparer.OrdinalIgnoreCase);

    public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

    public bool ContainsKey(string key) => _entries.Any(e => Same(e.Key, key));

    public T GetValue<T>(string key) => TryGetValue<T>(key, out var value) ? value : default!;

    public IEnumerable<T> GetValues<T>(string key) =>
        _entries.Where(e => Same(e.Key, key)).Select(e => Convert<T>(e.Value, out var v) ? v : default!).ToList();

    public bool TryGetValue<T>(string key, out T value)
    {
        foreach (var e in _entries)
            if (Same(e.Key, key) && Convert(e.Value, out value)) return true;
        value = default!;
        return false;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Convert<T>(object? source, out T value)
    {
        if (source is T t) { value = t; return true; }
        value = default!;
        if (source == null) return default(T) == null;
        try
        {
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object converted = target.IsEnum
                ? Enum.Parse(target, source.ToString()!, true)
                : System.Convert.ChangeType(source, target, CultureInfo.InvariantCulture);
            value = (T)converted;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
