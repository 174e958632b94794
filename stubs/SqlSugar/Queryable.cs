// SqlSugar 替身：查询。读出整张表后在内存中执行条件、排序、投影、分页与建树。
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

/// <summary>查询构造器；与 SqlSugar 一样是可变的，链式方法返回同一个查询。</summary>
public interface ISugarQueryable<T>
{
    /// <summary>清除全局过滤器（替身没有过滤器，不做任何事）。</summary>
    ISugarQueryable<T> ClearFilter();

    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);

    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);

    /// <summary>排序；多次调用依次追加排序键，匿名对象拆成多个键。</summary>
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);

    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);

    ISugarQueryable<T> Take(int num);

    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);

    /// <summary>加载导航属性（见 <see cref="Navigate"/>）。</summary>
    ISugarQueryable<T> Includes<TReturn1>(Expression<Func<T, TReturn1>> include1);

    /// <summary><paramref name="isJoin"/> 为 true 时只保留至少有一行 <typeparamref name="T2"/> 满足连接条件的行。</summary>
    ISugarQueryable<T, T2> InnerJoinIF<T2>(bool isJoin, Expression<Func<T, T2, bool>> joinExpression);

    List<T> ToList();

    List<TResult> ToList<TResult>(Expression<Func<T, TResult>> expression);

    Task<List<T>> ToListAsync();

    /// <summary>第一行；没有时返回 null。</summary>
    Task<T> FirstAsync();

    Task<bool> AnyAsync();

    Task<bool> AnyAsync(Expression<Func<T, bool>> expression);

    Task<int> CountAsync();

    /// <summary>最大值；没有行时返回默认值（可空类型为 null）。</summary>
    Task<TResult> MaxAsync<TResult>(Expression<Func<T, TResult>> expression);

    /// <summary>分页（页码从 1 开始），<paramref name="totalNumber"/> 得到分页前的总数。</summary>
    Task<List<T>> ToPageListAsync(int pageNumber, int pageSize, RefAsync<int> totalNumber);

    /// <summary>建树：返回父键等于 <paramref name="rootValue"/> 的节点，子节点放入子列表属性。</summary>
    Task<List<T>> ToTreeAsync(Expression<Func<T, IEnumerable<object>>> childListExpression, Expression<Func<T, object>> parentIdExpression, object rootValue);

    /// <summary>建树，只保留主键在 <paramref name="childIds"/> 中的节点及其祖先。</summary>
    Task<List<T>> ToTreeAsync(Expression<Func<T, IEnumerable<object>>> childListExpression, Expression<Func<T, object>> parentIdExpression, object rootValue, object[] childIds);
}

/// <summary>两表查询（InnerJoinIF 的结果）。</summary>
public interface ISugarQueryable<T, T2> : ISugarQueryable<T>
{
    new ISugarQueryable<T, T2> Where(Expression<Func<T, bool>> expression);

    new ISugarQueryable<T, T2> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
}

internal sealed class QueryState<T>
{
    public Func<List<T>>? Loader;   // 为 null 时读实体表
    public readonly List<Func<T, bool>> Wheres = new();
    public readonly List<Func<IEnumerable<T>, IEnumerable<T>>> Joins = new();
    public readonly List<(Func<T, object?> Key, bool Desc)> Orders = new();
    public readonly List<PropertyInfo> Includes = new();
    public int? Take;
}

internal class SugarQueryable<T> : ISugarQueryable<T>
{
    protected readonly SqlSugarClient Client;
    protected readonly QueryState<T> State;

    public SugarQueryable(SqlSugarClient client, QueryState<T>? state)
    {
        Client = client;
        State = state ?? new QueryState<T>();
    }

    public ISugarQueryable<T> ClearFilter() => this;

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        // The predicate runs as compiled C# over loaded rows, so member access on a null value
        // (for example calling Contains on a null string column) throws here, where the translated
        // SQL would just treat NULL as no match.
        State.Wheres.Add(ExpressionHelpers.CompilePredicate(expression));
        return this;
    }

    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;

    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
    {
        foreach (var key in ExpressionHelpers.OrderKeys(expression)) State.Orders.Add((key, type == OrderByType.Desc));
        return this;
    }

    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression) => OrderBy(expression, OrderByType.Desc);

    public ISugarQueryable<T> Take(int num)
    {
        State.Take = num;
        return this;
    }

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression)
    {
        var selector = expression.Compile();
        return new SugarQueryable<TResult>(Client, new QueryState<TResult> { Loader = () => ExecuteCore().Select(selector).ToList() });
    }

    public ISugarQueryable<T> Includes<TReturn1>(Expression<Func<T, TReturn1>> include1)
    {
        State.Includes.Add(ExpressionHelpers.PropertyOf(include1.Body));
        return this;
    }

    public ISugarQueryable<T, T2> InnerJoinIF<T2>(bool isJoin, Expression<Func<T, T2, bool>> joinExpression)
    {
        if (isJoin)
        {
            var on = joinExpression.Compile();
            State.Joins.Add(rows =>
            {
                var others = Client.ReadTable<T2>();
                // Each T row is kept at most once, however many T2 rows match, unlike the SQL
                // INNER JOIN SqlSugar generates, which returns one row per matching pair.
                return rows.Where(r => others.Any(o => on(r, o))).ToList();
            });
        }
        return new SugarQueryable<T, T2>(Client, State);
    }

    public List<T> ToList() => Client.Run(ExecuteCore);

    public List<TResult> ToList<TResult>(Expression<Func<T, TResult>> expression)
    {
        var selector = expression.Compile();
        return ToList().Select(selector).ToList();
    }

    public Task<List<T>> ToListAsync() => Client.RunAsync(ExecuteCore);

    public async Task<T> FirstAsync() => (await ToListAsync().ConfigureAwait(false)).FirstOrDefault()!;

    public async Task<bool> AnyAsync() => (await ToListAsync().ConfigureAwait(false)).Count > 0;

    public Task<bool> AnyAsync(Expression<Func<T, bool>> expression) => Where(expression).AnyAsync();

    public async Task<int> CountAsync() => (await ToListAsync().ConfigureAwait(false)).Count;

    public async Task<TResult> MaxAsync<TResult>(Expression<Func<T, TResult>> expression)
    {
        var selector = expression.Compile();
        var values = (await ToListAsync().ConfigureAwait(false)).Select(selector).Where(v => v != null).ToList();
        return values.Count == 0 ? default! : values.Aggregate((a, b) => ExpressionHelpers.ValueComparer.Instance.Compare(a, b) >= 0 ? a : b);
    }

    public async Task<List<T>> ToPageListAsync(int pageNumber, int pageSize, RefAsync<int> totalNumber)
    {
        var all = await ToListAsync().ConfigureAwait(false);
        if (totalNumber != null) totalNumber.Value = all.Count;
        return all.Skip((Math.Max(pageNumber, 1) - 1) * Math.Max(pageSize, 0)).Take(Math.Max(pageSize, 0)).ToList();
    }

    public async Task<List<T>> ToTreeAsync(Expression<Func<T, IEnumerable<object>>> childListExpression, Expression<Func<T, object>> parentIdExpression, object rootValue) =>
        BuildTree(await ToListAsync().ConfigureAwait(false), childListExpression, parentIdExpression, rootValue, null);

    public async Task<List<T>> ToTreeAsync(Expression<Func<T, IEnumerable<object>>> childListExpression, Expression<Func<T, object>> parentIdExpression, object rootValue, object[] childIds) =>
        BuildTree(await ToListAsync().ConfigureAwait(false), childListExpression, parentIdExpression, rootValue, childIds ?? Array.Empty<object>());

    /// <summary>执行整个查询（调用方已独占连接）。</summary>
    internal List<T> ExecuteCore()
    {
        IEnumerable<T> rows = State.Loader != null ? State.Loader() : Client.ReadTable<T>();
        if (State.Loader == null && State.Includes.Count > 0) rows = LoadIncludes((List<T>)rows);
        foreach (var join in State.Joins) rows = join(rows);
        foreach (var where in State.Wheres) rows = rows.Where(where);
        IOrderedEnumerable<T>? ordered = null;
        foreach (var (key, desc) in State.Orders)
        {
            var cmp = ExpressionHelpers.ValueComparer.Instance;
            ordered = ordered == null
                ? (desc ? rows.OrderByDescending(key, cmp) : rows.OrderBy(key, cmp))
                : (desc ? ordered.ThenByDescending(key, cmp) : ordered.ThenBy(key, cmp));
        }
        rows = ordered ?? rows;
        if (State.Take is { } take) rows = rows.Take(take);
        return rows.ToList();
    }

    /// <summary>加载导航属性；没有 [Navigate] 的属性忽略，找不到目标行时保持 null。</summary>
    private List<T> LoadIncludes(List<T> rows)
    {
        var info = EntityInfo.Get(typeof(T));
        foreach (var prop in State.Includes)
        {
            var nav = info.Navigates.FirstOrDefault(n => n.Property.Name == prop.Name);
            if (nav == null) continue;
            if (nav.Type == NavigateType.OneToMany)
            {
                var itemType = prop.PropertyType.IsGenericType ? prop.PropertyType.GetGenericArguments()[0] : throw new NotSupportedException($"{prop.Name} 不是列表");
                var childFk = Mapping.PublicProperties(itemType).First(p => p.Name == nav.ForeignKeyName);
                var groups = ((IEnumerable)Client.ReadTable(itemType)).Cast<object>().ToLookup(c => Mapping.KeyOf(childFk.GetValue(c)));
                var pk = info.RequirePrimaryKey().Property;
                foreach (var row in rows)
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
                    foreach (var c in groups[Mapping.KeyOf(pk.GetValue(row))]) list.Add(c);
                    prop.SetValue(row, list);
                }
            }
            else
            {
                var targetPk = EntityInfo.Get(prop.PropertyType).RequirePrimaryKey().Property;
                var fk = Mapping.PublicProperties(typeof(T)).First(p => p.Name == nav.ForeignKeyName);
                var targets = ((IEnumerable)Client.ReadTable(prop.PropertyType)).Cast<object>()
                    .GroupBy(t => Mapping.KeyOf(targetPk.GetValue(t)) ?? "").ToDictionary(g => g.Key, g => g.First());
                foreach (var row in rows)
                    prop.SetValue(row, targets.TryGetValue(Mapping.KeyOf(fk.GetValue(row)) ?? "\0", out var t) ? t : null);
            }
        }
        return rows;
    }

    private static List<T> BuildTree(List<T> items, Expression<Func<T, IEnumerable<object>>> childListExpression,
        Expression<Func<T, object>> parentIdExpression, object? rootValue, object[]? childIds)
    {
        var pk = EntityInfo.Get(typeof(T)).RequirePrimaryKey().Property;
        var childProp = ExpressionHelpers.PropertyOf(childListExpression.Body);
        var parentOf = parentIdExpression.Compile();
        string? IdKey(T x) => Mapping.KeyOf(pk.GetValue(x));
        string? ParentKey(T x) => Mapping.KeyOf(parentOf(x));

        if (childIds != null)
        {
            var byId = items.GroupBy(x => IdKey(x) ?? "").ToDictionary(g => g.Key, g => g.First());
            var keep = new HashSet<string>();
            foreach (var id in childIds)
            {
                var key = Mapping.KeyOf(id);
                while (key != null && byId.TryGetValue(key, out var node) && keep.Add(key)) key = ParentKey(node);
            }
            items = items.Where(x => keep.Contains(IdKey(x) ?? "")).ToList();
        }

        const string NullKey = "\0null";
        var children = items.GroupBy(x => ParentKey(x) ?? NullKey).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var item in items)
        {
            if (children.TryGetValue(IdKey(item) ?? NullKey, out var list)) childProp.SetValue(item, list);
            else if (childProp.GetValue(item) == null) childProp.SetValue(item, new List<T>());
        }
        var rootKey = Mapping.KeyOf(rootValue);
        if (rootKey != null) return children.TryGetValue(rootKey, out var roots) ? roots : new List<T>();
        return items.Where(x => ParentKey(x) is null or "" or "0" || ParentKey(x) == Guid.Empty.ToString()).ToList();
    }
}

internal sealed class SugarQueryable<T, T2> : SugarQueryable<T>, ISugarQueryable<T, T2>
{
    public SugarQueryable(SqlSugarClient client, QueryState<T> state) : base(client, state) { }

    ISugarQueryable<T, T2> ISugarQueryable<T, T2>.Where(Expression<Func<T, bool>> expression)
    {
        Where(expression);
        return this;
    }

    ISugarQueryable<T, T2> ISugarQueryable<T, T2>.OrderBy(Expression<Func<T, object>> expression, OrderByType type)
    {
        OrderBy(expression, type);
        return this;
    }
}
