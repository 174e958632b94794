// SqlSugar 替身：特性、枚举与小型辅助类型（只包含代码用到的成员）。
namespace SqlSugar;

/// <summary>数据库类型；替身只支持 SQLite。</summary>
public enum DbType
{
    MySql = 0,
    SqlServer = 1,
    Sqlite = 2,
    Oracle = 3,
    PostgreSQL = 4,
}

/// <summary>排序方向。</summary>
public enum OrderByType
{
    Asc,
    Desc,
}

/// <summary>导航属性类型。</summary>
public enum NavigateType
{
    OneToOne,
    OneToMany,
    ManyToOne,
}

/// <summary>指定实体对应的表名；未指定时使用类名的蛇形写法。</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class SugarTable : Attribute
{
    public SugarTable(string tableName) => TableName = tableName;

    /// <summary>表名。</summary>
    public string TableName { get; set; }

    /// <summary>表说明（替身不使用）。</summary>
    public string? TableDescription { get; set; }
}

/// <summary>列设置；未指定列名时使用属性名的蛇形写法。</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class SugarColumn : Attribute
{
    /// <summary>是否主键。</summary>
    public bool IsPrimaryKey { get; set; }

    /// <summary>是否自增（替身不生成标识值，调用方自行赋主键）。</summary>
    public bool IsIdentity { get; set; }

    /// <summary>列名。</summary>
    public string? ColumnName { get; set; }

    /// <summary>不映射到列。</summary>
    public bool IsIgnore { get; set; }

    /// <summary>是否可空（替身建表时除主键外都允许 NULL）。</summary>
    public bool IsNullable { get; set; }

    /// <summary>长度（替身不使用）。</summary>
    public int Length { get; set; }

    /// <summary>列说明（替身不使用）。</summary>
    public string? ColumnDescription { get; set; }
}

/// <summary>导航属性：OneToOne/ManyToOne 时 <see cref="Name"/> 是本实体上的外键属性，OneToMany 时是子实体上的外键属性。</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class Navigate : Attribute
{
    public Navigate(NavigateType navigateType, string name)
    {
        NavigatType = navigateType;
        Name = name;
    }

    /// <summary>导航类型。</summary>
    public NavigateType NavigatType { get; }

    /// <summary>外键属性名。</summary>
    public string Name { get; }
}

/// <summary>异步方法的输出参数包装（如分页总数）。</summary>
public class RefAsync<T>
{
    public RefAsync() { }

    public RefAsync(T value) => Value = value;

    /// <summary>当前值。</summary>
    public T Value { get; set; }

    public static implicit operator RefAsync<T>(T value) => new(value);

    public static implicit operator T(RefAsync<T> value) => value.Value;

    public override string? ToString() => Value?.ToString();
}

/// <summary>SQL 参数。</summary>
public class SugarParameter
{
    public SugarParameter(string name, object? value)
    {
        ParameterName = name;
        Value = value;
    }

    /// <summary>参数名（可带或不带 @ 前缀）。</summary>
    public string ParameterName { get; set; }

    /// <summary>参数值。</summary>
    public object? Value { get; set; }
}

/// <summary>连接配置，例如 <c>Data Source=/path/Admin.NET.db</c>。</summary>
public class ConnectionConfig
{
    /// <summary>连接字符串。</summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>数据库类型（替身总是按 SQLite 处理）。</summary>
    public DbType DbType { get; set; } = DbType.Sqlite;

    /// <summary>是否自动关闭连接（替身保持一个打开的连接）。</summary>
    public bool IsAutoCloseConnection { get; set; }
}
