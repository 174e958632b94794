// JeecgBoot 后端替身：通用内存表（加锁；增删改后发出变更通知，由 WebSocket 广播 {"cmd","action",<idField>}）
namespace JeecgBackend.Store;

/// <summary>一次数据变更：cmd 为客户端协调器识别的命令名，idField 为命令里携带 id 的字段名</summary>
public sealed record ChangeNotice(string Cmd, string Action, string IdField, string? Id)
{
    /// <summary>广播给客户端的 JSON 形状：{"cmd": …, "action": …, &lt;idField&gt;: …}</summary>
    public Dictionary<string, object?> ToCommand() => new()
    {
        ["cmd"] = Cmd,
        ["action"] = Action,
        [IdField] = Id
    };
}

/// <summary>表的广播约定：cmd、id 字段名、如何取 id（如字典项变更广播的是所属 dictId）</summary>
public sealed record ChangeSpec<T>(string Cmd, string IdField, Func<T, string?> IdOf);

public sealed class EntityTable<T> where T : class
{
    private readonly object _gate;
    private readonly List<T> _rows = new();
    private readonly Func<T, string> _keyOf;
    private readonly ChangeSpec<T>? _change;
    private readonly Action<ChangeNotice> _notify;

    internal EntityTable(string name, object gate, Func<T, string> keyOf, ChangeSpec<T>? change, Action<ChangeNotice> notify)
    {
        Name = name;
        _gate = gate;
        _keyOf = keyOf;
        _change = change;
        _notify = notify;
    }

    public string Name { get; }

    public int Count
    {
        get { lock (_gate) return _rows.Count; }
    }

    /// <summary>整表快照（行是不可变 record，可在锁外安全序列化）</summary>
    public List<T> Snapshot()
    {
        lock (_gate) return _rows.ToList();
    }

    public List<T> Where(Func<T, bool> predicate)
    {
        lock (_gate) return _rows.Where(predicate).ToList();
    }

    public T? FirstOrDefault(Func<T, bool> predicate)
    {
        lock (_gate) return _rows.FirstOrDefault(predicate);
    }

    public T? Find(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        lock (_gate) return _rows.FirstOrDefault(r => string.Equals(_keyOf(r), id, StringComparison.Ordinal));
    }

    /// <summary>新增一行（主键已由调用方分配）；主键重复时抛出</summary>
    public T Add(T row, string action = "add")
    {
        var key = _keyOf(row);
        lock (_gate)
        {
            if (_rows.Any(r => string.Equals(_keyOf(r), key, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException($"{Name} 主键重复：{key}");
            }

            _rows.Add(row);
        }

        Raise(action, row);
        return row;
    }

    /// <summary>整行替换（同 JeecgBoot updateById：新行里为 null 的字段保留库中原值）；返回新行，找不到返回 null。action 可传 "status" 等</summary>
    public T? Update(string id, Func<T, T> change, string action = "edit")
    {
        T updated;
        lock (_gate)
        {
            var index = _rows.FindIndex(r => string.Equals(_keyOf(r), id, StringComparison.Ordinal));
            if (index < 0) return null;
            updated = KeepStored(_rows[index], change(_rows[index]));
            if (!string.Equals(_keyOf(updated), id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"{Name} 不允许修改主键：{id}");
            }

            _rows[index] = updated;
        }

        Raise(action, updated);
        return updated;
    }

    /// <summary>编辑请求没带（为 null）的字段取库中原值，如卡片编辑弹窗不带的 splitDetailId</summary>
    public static T KeepStored(T stored, T incoming)
    {
        // Only properties that read null keep the stored value, so a non-nullable one such as
        // MesXslRow.TenantId always takes the incoming value, even 0.
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite && p.GetValue(incoming) is null))
        {
            property.SetValue(incoming, property.GetValue(stored));
        }

        return incoming;
    }

    /// <summary>按主键删除；返回被删行</summary>
    public T? Remove(string id, string action = "delete")
    {
        T removed;
        lock (_gate)
        {
            var index = _rows.FindIndex(r => string.Equals(_keyOf(r), id, StringComparison.Ordinal));
            if (index < 0) return null;
            removed = _rows[index];
            _rows.RemoveAt(index);
        }

        Raise(action, removed);
        return removed;
    }

    /// <summary>种子装载：不发通知</summary>
    internal void Load(IEnumerable<T>? rows)
    {
        lock (_gate)
        {
            _rows.Clear();
            if (rows != null) _rows.AddRange(rows);
        }
    }

    private void Raise(string action, T row)
    {
        if (_change is null) return;
        _notify(new ChangeNotice(_change.Cmd, action, _change.IdField, _change.IdOf(row)));
    }
}
