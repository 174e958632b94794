// SqlSugar 替身：插入、更新、删除。写入都是真实的 SQL；带条件的更新/删除先在内存中选出行，再按主键写。
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

/// <summary>插入。</summary>
public interface IInsertable<T>
{
    /// <summary>执行插入，返回受影响行数。</summary>
    Task<int> ExecuteCommandAsync();
}

/// <summary>更新。</summary>
public interface IUpdateable<T> where T : class, new()
{
    /// <summary>按对象初始化器设置列：<c>u => new T { A = x, B = y }</c>。</summary>
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);

    /// <summary>按相等式设置一列：<c>t => t.A == expr</c>，右侧可以读取该行当前的值；可多次调用。</summary>
    IUpdateable<T> SetColumns(Expression<Func<T, bool>> columns);

    /// <summary>只更新这些列（<c>u => new { u.A, u.B }</c>），值取自实体，条件为主键。</summary>
    IUpdateable<T> UpdateColumns(Expression<Func<T, object>> columns);

    IUpdateable<T> Where(Expression<Func<T, bool>> expression);

    /// <summary>执行更新，返回受影响行数。</summary>
    Task<int> ExecuteCommandAsync();
}

/// <summary>删除。</summary>
public interface IDeleteable<T> where T : class, new()
{
    IDeleteable<T> Where(Expression<Func<T, bool>> expression);

    /// <summary>删除 <paramref name="inField"/> 的值在 <paramref name="primaryKeyValues"/> 中的行。</summary>
    IDeleteable<T> In<PkType>(Expression<Func<T, object>> inField, List<PkType> primaryKeyValues);

    /// <summary>执行删除（没有任何条件时删除全部行），返回受影响行数。</summary>
    Task<int> ExecuteCommandAsync();
}

internal static class CommandHelpers
{
    public static KeyValuePair<string, object?> P(string name, object? value) => new(name, value);

    /// <summary>按主键更新一行的若干列。</summary>
    public static int UpdateByPk(SqlSugarClient client, EntityInfo info, object pkValue, IReadOnlyList<(ColumnInfo Column, object? Value)> sets)
    {
        if (sets.Count == 0) return 0;
        var pk = info.RequirePrimaryKey();
        var ps = sets.Select((s, i) => P("@c" + i, s.Value)).Append(P("@pk", pkValue)).ToList();
        var assignments = string.Join(", ", sets.Select((s, i) => $"{Mapping.Quote(s.Column.Name)} = @c{i}"));
        return client.Execute($"UPDATE {info.QuotedTable} SET {assignments} WHERE {Mapping.Quote(pk.Name)} = @pk", ps);
    }
}

internal sealed class SugarInsertable<T>(SqlSugarClient client, T entity) : IInsertable<T>
{
    public Task<int> ExecuteCommandAsync() => client.RunAsync(() =>
    {
        var info = EntityInfo.Get(typeof(T));
        client.EnsureTable(info);
        // Every mapped column is written, the primary key included. Real SqlSugar leaves columns
        // marked IsIdentity out of the INSERT.
        var names = string.Join(", ", info.Columns.Select(c => Mapping.Quote(c.Name)));
        var values = string.Join(", ", info.Columns.Select((_, i) => "@v" + i));
        var ps = info.Columns.Select((c, i) => CommandHelpers.P("@v" + i, c.Property.GetValue(entity))).ToList();
        return client.Execute($"INSERT INTO {info.QuotedTable} ({names}) VALUES ({values})", ps);
    });
}

internal sealed class SugarUpdateable<T>(SqlSugarClient client, T? entity) : IUpdateable<T> where T : class, new()
{
    private readonly List<(ColumnInfo Column, Func<T, object?> Value)> _setters = new();
    private readonly List<Func<T, bool>> _wheres = new();
    private List<ColumnInfo>? _updateColumns;
    private static EntityInfo Info => EntityInfo.Get(typeof(T));

    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        if (ExpressionHelpers.Unwrap(columns.Body) is not MemberInitExpression init)
            throw new NotSupportedException($"SqlSugar 替身：SetColumns 需要对象初始化器，实际为 {columns.Body}");
        foreach (var binding in init.Bindings.OfType<MemberAssignment>())
            _setters.Add((Info.Column(binding.Member.Name), Compile(binding.Expression, columns.Parameters[0])));
        return this;
    }

    public IUpdateable<T> SetColumns(Expression<Func<T, bool>> columns)
    {
        if (ExpressionHelpers.Unwrap(columns.Body) is not BinaryExpression { NodeType: ExpressionType.Equal } eq)
            throw new NotSupportedException($"SqlSugar 替身：SetColumns 需要 列 == 值 的形式，实际为 {columns.Body}");
        var column = Info.Column(ExpressionHelpers.PropertyOf(eq.Left).Name);   // 去掉 (int)t.Status 这样的转换
        _setters.Add((column, Compile(eq.Right, columns.Parameters[0])));
        return this;
    }

    public IUpdateable<T> UpdateColumns(Expression<Func<T, object>> columns)
    {
        _updateColumns ??= new List<ColumnInfo>();
        _updateColumns.AddRange(ExpressionHelpers.PropertiesOf(columns).Select(p => Info.Column(p.Name)));
        return this;
    }

    public IUpdateable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(ExpressionHelpers.CompilePredicate(expression));
        return this;
    }

    public Task<int> ExecuteCommandAsync() => client.RunAsync(() =>
    {
        var info = Info;
        var pk = info.RequirePrimaryKey();
        if (entity != null && _setters.Count == 0)
        {
            var columns = (_updateColumns ?? info.Columns).Where(c => !c.IsPrimaryKey).Distinct().ToList();
            client.EnsureTable(info);
            return CommandHelpers.UpdateByPk(client, info, pk.Property.GetValue(entity)!,
                columns.Select(c => (c, c.Property.GetValue(entity))).ToList());
        }
        if (_setters.Count == 0) return 0;
        IEnumerable<T> rows = client.ReadTable<T>();
        if (entity != null) rows = rows.Where(r => Mapping.KeyOf(pk.Property.GetValue(r)) == Mapping.KeyOf(pk.Property.GetValue(entity)));
        foreach (var where in _wheres) rows = rows.Where(where);
        var affected = 0;
        foreach (var row in rows.ToList())
        {
            var sets = _setters.Select(s => (s.Column, s.Value(row))).ToList();
            affected += CommandHelpers.UpdateByPk(client, info, pk.Property.GetValue(row)!, sets);
        }
        return affected;
    });

    private static Func<T, object?> Compile(Expression body, ParameterExpression parameter) =>
        Expression.Lambda<Func<T, object?>>(Expression.Convert(body, typeof(object)), parameter).Compile();
}

internal sealed class SugarDeleteable<T>(SqlSugarClient client) : IDeleteable<T> where T : class, new()
{
    private readonly List<Func<T, bool>> _wheres = new();

    public IDeleteable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(ExpressionHelpers.CompilePredicate(expression));
        return this;
    }

    public IDeleteable<T> In<PkType>(Expression<Func<T, object>> inField, List<PkType> primaryKeyValues)
    {
        var prop = ExpressionHelpers.PropertyOf(inField.Body);
        var keys = new HashSet<string?>((primaryKeyValues ?? new List<PkType>()).Select(v => Mapping.KeyOf(v)));
        _wheres.Add(row => keys.Contains(Mapping.KeyOf(prop.GetValue(row))));
        return this;
    }

    public Task<int> ExecuteCommandAsync() => client.RunAsync(() =>
    {
        var info = EntityInfo.Get(typeof(T));
        var rows = client.ReadTable<T>();   // 同时确保表存在
        if (_wheres.Count == 0) return client.Execute($"DELETE FROM {info.QuotedTable}");
        var pk = info.RequirePrimaryKey();
        var ids = rows.Where(r => _wheres.All(w => w(r))).Select(r => pk.Property.GetValue(r)).ToList();
        var affected = 0;
        foreach (var chunk in ids.Chunk(500))
        {
            var names = string.Join(", ", chunk.Select((_, i) => "@k" + i));
            affected += client.Execute($"DELETE FROM {info.QuotedTable} WHERE {Mapping.Quote(pk.Name)} IN ({names})",
                chunk.Select((v, i) => CommandHelpers.P("@k" + i, v)));
        }
        return affected;
    });
}
