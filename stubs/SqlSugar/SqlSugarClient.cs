// SqlSugar 替身：客户端、Ado（原生 SQL 与事务）与 CodeFirst（建表），基于 Microsoft.Data.Sqlite。
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar;

/// <summary>数据库客户端。</summary>
public interface ISqlSugarClient
{
    /// <summary>原生 SQL 与事务。</summary>
    IAdo Ado { get; }

    /// <summary>按实体建表。</summary>
    ICodeFirst CodeFirst { get; }

    /// <summary>查询一张表。</summary>
    ISugarQueryable<T> Queryable<T>();

    /// <summary>插入一个实体。</summary>
    IInsertable<T> Insertable<T>(T insertObj) where T : class, new();

    /// <summary>按主键更新一个实体。</summary>
    IUpdateable<T> Updateable<T>(T updateObj) where T : class, new();

    /// <summary>按条件更新（配合 SetColumns/Where）。</summary>
    IUpdateable<T> Updateable<T>() where T : class, new();

    /// <summary>删除（无 Where 时删除全部行）。</summary>
    IDeleteable<T> Deleteable<T>() where T : class, new();
}

/// <summary>原生 SQL 与事务。</summary>
public interface IAdo
{
    Task BeginTranAsync();

    Task CommitTranAsync();

    Task RollbackTranAsync();

    /// <summary>执行 SQL，返回受影响行数。</summary>
    Task<int> ExecuteCommandAsync(string sql, params SugarParameter[] parameters);

    /// <summary>执行 SQL；参数取自对象的公开属性（<c>new { newId }</c> → <c>@newId</c>）。</summary>
    Task<int> ExecuteCommandAsync(string sql, object parameters);
}

/// <summary>按实体建表。</summary>
public interface ICodeFirst
{
    /// <summary>表不存在时创建；表已存在时补上缺少的列。</summary>
    void InitTables(params Type[] entityTypes);
}

/// <summary>
/// 基于 SQLite 的客户端。单例、多线程使用：保持一个打开的连接，每次操作串行执行；
/// 事务打开期间，只有开启事务的异步流程能访问连接，其他流程等待事务结束。
/// </summary>
public class SqlSugarClient : ISqlSugarClient, IAdo, ICodeFirst, IDisposable
{
    /// <summary>
    /// Every operation waits on these gates, so one shared instance serializes work across threads;
    /// SqlSugar's own SqlSugarClient does no such locking and is not meant to be used from several
    /// threads at once.
    /// </summary>
    private readonly SemaphoreSlim _tranGate = new(1, 1);   // 非事务操作与整个事务互斥
    private readonly SemaphoreSlim _connGate = new(1, 1);   // 连接上一次只执行一个操作
    private readonly AsyncLocal<object?> _tranOwner = new();
    private readonly object _openLock = new();
    private SqliteConnection? _connection;
    private SqliteTransaction? _transaction;
    private object? _currentOwner;

    public SqlSugarClient(ConnectionConfig config)
    {
        CurrentConnectionConfig = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>连接配置。</summary>
    public ConnectionConfig CurrentConnectionConfig { get; }

    public IAdo Ado => this;

    public ICodeFirst CodeFirst => this;

    public ISugarQueryable<T> Queryable<T>() => new SugarQueryable<T>(this, null);

    public IInsertable<T> Insertable<T>(T insertObj) where T : class, new() => new SugarInsertable<T>(this, insertObj);

    public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => new SugarUpdateable<T>(this, updateObj);

    public IUpdateable<T> Updateable<T>() where T : class, new() => new SugarUpdateable<T>(this, null);

    public IDeleteable<T> Deleteable<T>() where T : class, new() => new SugarDeleteable<T>(this);

    public void Dispose()
    {
        _transaction?.Dispose();
        _connection?.Dispose();
    }

    // ---------------- 连接与串行化 ----------------

    private bool OwnsTransaction => _transaction != null && _tranOwner.Value != null && ReferenceEquals(_tranOwner.Value, _currentOwner);

    private SqliteConnection Connection
    {
        get
        {
            lock (_openLock)
            {
                if (_connection != null) return _connection;
                var builder = new SqliteConnectionStringBuilder(CurrentConnectionConfig.ConnectionString);
                var source = builder.DataSource;
                if (!string.IsNullOrEmpty(source) && source != ":memory:" && builder.Mode != SqliteOpenMode.Memory)
                {
                    var dir = Path.GetDirectoryName(Path.GetFullPath(source));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                }
                var conn = new SqliteConnection(CurrentConnectionConfig.ConnectionString);
                conn.Open();
                return _connection = conn;
            }
        }
    }

    /// <summary>在独占连接的情况下执行同步工作（异步等待）。</summary>
    internal async Task<TResult> RunAsync<TResult>(Func<TResult> work)
    {
        var owner = OwnsTransaction;
        if (!owner) await _tranGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _connGate.WaitAsync().ConfigureAwait(false);
            try { return work(); }
            finally { _connGate.Release(); }
        }
        finally
        {
            if (!owner) _tranGate.Release();
        }
    }

    /// <summary>在独占连接的情况下执行同步工作（同步等待）。</summary>
    internal TResult Run<TResult>(Func<TResult> work)
    {
        var owner = OwnsTransaction;
        if (!owner) _tranGate.Wait();
        try
        {
            _connGate.Wait();
            try { return work(); }
            finally { _connGate.Release(); }
        }
        finally
        {
            if (!owner) _tranGate.Release();
        }
    }

    /// <summary>建立命令（须在 Run/RunAsync 内调用）。</summary>
    internal SqliteCommand Command(string sql, IEnumerable<KeyValuePair<string, object?>>? parameters = null)
    {
        var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _transaction;
        if (parameters != null)
        {
            foreach (var (name, value) in parameters)
            {
                var n = name.Length > 0 && name[0] is '@' or ':' or '$' ? name : "@" + name;
                cmd.Parameters.AddWithValue(n, Mapping.ToDb(value));
            }
        }
        return cmd;
    }

    internal int Execute(string sql, IEnumerable<KeyValuePair<string, object?>>? parameters = null)
    {
        using var cmd = Command(sql, parameters);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>读出整张表并生成实体（须在 Run/RunAsync 内调用）。表不存在时按实体建表。</summary>
    internal List<T> ReadTable<T>()
    {
        var info = EntityInfo.Get(typeof(T));
        // A missing table is created on the first read, so querying it gives an empty list,
        // whereas SqlSugar sends the SELECT unchanged and the database reports that the table does
        // not exist.
        EnsureTable(info);
        var list = new List<T>();
        using var cmd = Command("SELECT * FROM " + info.QuotedTable);
        using var reader = cmd.ExecuteReader();
        var map = new ColumnInfo?[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
            map[i] = info.Columns.FirstOrDefault(c => string.Equals(c.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
        while (reader.Read())
        {
            var entity = (T)Activator.CreateInstance(typeof(T), true)!;
            for (var i = 0; i < map.Length; i++)
            {
                if (map[i] is { } col) col.SetFromDb(entity!, reader.GetValue(i));
            }
            list.Add(entity);
        }
        return list;
    }

    internal object ReadTable(Type type) =>
        typeof(SqlSugarClient).GetMethod(nameof(ReadTable), BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!
            .MakeGenericMethod(type).Invoke(this, null)!;

    // ---------------- CodeFirst ----------------

    public void InitTables(params Type[] entityTypes) =>
        Run(() =>
        {
            foreach (var type in entityTypes) EnsureTable(EntityInfo.Get(type));
            return 0;
        });

    /// <summary>表不存在时按实体建表，已存在时补上缺少的列（须在 Run/RunAsync 内调用）。</summary>
    internal void EnsureTable(EntityInfo info)
    {
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = Command($"PRAGMA table_info({info.QuotedTable})"))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read()) existing.Add(reader.GetString(1));
        }
        if (existing.Count == 0)
        {
            var defs = info.Columns.Select(c => $"{Mapping.Quote(c.Name)} {c.SqlType}{(c.IsPrimaryKey ? " PRIMARY KEY NOT NULL" : "")}");
            Execute($"CREATE TABLE IF NOT EXISTS {info.QuotedTable} ({string.Join(", ", defs)})");
            return;
        }
        foreach (var c in info.Columns.Where(c => !existing.Contains(c.Name)))
            Execute($"ALTER TABLE {info.QuotedTable} ADD COLUMN {Mapping.Quote(c.Name)} {c.SqlType}");
    }

    // ---------------- Ado ----------------

    /// <summary>开启事务；之后同一异步流程中的所有命令都在这个事务中执行。</summary>
    public Task BeginTranAsync()
    {
        if (OwnsTransaction) throw new InvalidOperationException("当前流程已开启事务，替身不支持嵌套事务");
        var owner = new object();
        _tranOwner.Value = owner;   // 非 async 方法中设置，调用方的后续代码可见
        return BeginCoreAsync(owner);
    }

    private async Task BeginCoreAsync(object owner)
    {
        await _tranGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _connGate.WaitAsync().ConfigureAwait(false);
            try { _transaction = Connection.BeginTransaction(); }
            finally { _connGate.Release(); }
            _currentOwner = owner;
        }
        catch
        {
            _tranGate.Release();
            throw;
        }
    }

    public Task CommitTranAsync() => EndTranAsync(commit: true);

    public Task RollbackTranAsync() => EndTranAsync(commit: false);

    private Task EndTranAsync(bool commit)
    {
        var owns = OwnsTransaction;
        _tranOwner.Value = null;
        if (!owns) return Task.CompletedTask;   // 没有本流程开启的事务：与 SqlSugar 一样静默忽略
        return EndCoreAsync(commit);
    }

    private async Task EndCoreAsync(bool commit)
    {
        await _connGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var tx = _transaction!;
            _transaction = null;
            _currentOwner = null;
            try
            {
                if (commit) tx.Commit();
                else
                {
                    try { tx.Rollback(); }
                    catch (SqliteException) { }   // SQLite 可能已自行回滚；不掩盖调用方正在处理的异常
                }
            }
            finally { tx.Dispose(); }
        }
        finally
        {
            _connGate.Release();
            _tranGate.Release();
        }
    }

    public Task<int> ExecuteCommandAsync(string sql, params SugarParameter[] parameters) =>
        RunAsync(() => Execute(sql, parameters?.Select(p => new KeyValuePair<string, object?>(p.ParameterName, p.Value))));

    public Task<int> ExecuteCommandAsync(string sql, object parameters) =>
        RunAsync(() => Execute(sql, ParametersOf(parameters)));

    private static IEnumerable<KeyValuePair<string, object?>>? ParametersOf(object? parameters) => parameters switch
    {
        null => null,
        IEnumerable<SugarParameter> list => list.Select(p => new KeyValuePair<string, object?>(p.ParameterName, p.Value)),
        IDictionary<string, object?> dict => dict,
        _ => parameters.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Select(p => new KeyValuePair<string, object?>(p.Name, p.GetValue(parameters))).ToList(),
    };
}
