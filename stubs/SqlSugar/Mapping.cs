// SqlSugar 替身：实体到 SQLite 表的映射（表名、列名、类型转换），按类型缓存。
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SqlSugar;

/// <summary>一个映射到列的属性。</summary>
internal sealed class ColumnInfo
{
    public required PropertyInfo Property { get; init; }
    public required string Name { get; init; }
    public required string SqlType { get; init; }
    public bool IsPrimaryKey { get; init; }

    public object? GetDbValue(object entity) => Mapping.ToDb(Property.GetValue(entity));

    public void SetFromDb(object entity, object? dbValue) => Property.SetValue(entity, Mapping.FromDb(dbValue, Property.PropertyType));
}

/// <summary>一个导航属性。</summary>
internal sealed record NavigateInfo(PropertyInfo Property, NavigateType Type, string ForeignKeyName);

/// <summary>实体的表映射信息。</summary>
internal sealed class EntityInfo
{
    private static readonly ConcurrentDictionary<Type, EntityInfo> Cache = new();

    public required Type Type { get; init; }
    public required string TableName { get; init; }
    public required List<ColumnInfo> Columns { get; init; }
    public ColumnInfo? PrimaryKey { get; init; }
    public required List<NavigateInfo> Navigates { get; init; }

    public string QuotedTable => Mapping.Quote(TableName);

    public ColumnInfo RequirePrimaryKey() =>
        PrimaryKey ?? throw new InvalidOperationException($"实体 {Type.Name} 没有主键（IsPrimaryKey 或名为 Id 的属性）");

    /// <summary>按属性名找列；找不到时抛出。</summary>
    public ColumnInfo Column(string propertyName) =>
        Columns.FirstOrDefault(c => c.Property.Name == propertyName)
        ?? throw new InvalidOperationException($"{Type.Name}.{propertyName} 不是映射到列的属性");

    public static EntityInfo Get(Type type) => Cache.GetOrAdd(type, Build);

    private static EntityInfo Build(Type type)
    {
        var table = type.GetCustomAttribute<SugarTable>(true)?.TableName;
        var columns = new List<ColumnInfo>();
        var navigates = new List<NavigateInfo>();
        foreach (var p in Mapping.PublicProperties(type))
        {
            var nav = p.GetCustomAttribute<Navigate>(true);
            if (nav != null)
            {
                navigates.Add(new NavigateInfo(p, nav.NavigatType, nav.Name));
                continue;
            }
            var col = p.GetCustomAttribute<SugarColumn>(true);
            if (col?.IsIgnore == true || !p.CanRead || p.SetMethod?.IsPublic != true || p.GetIndexParameters().Length > 0) continue;
            var sqlType = Mapping.SqlTypeOf(p.PropertyType);
            if (sqlType == null) continue;
            // Without a ColumnName, the column takes the snake_case form of the property name, so
            // CreateTime becomes create_time. SqlSugar by default keeps the property name
            // unchanged.
            columns.Add(new ColumnInfo
            {
                Property = p,
                Name = string.IsNullOrWhiteSpace(col?.ColumnName) ? Mapping.SnakeCase(p.Name) : col!.ColumnName!,
                SqlType = sqlType,
                IsPrimaryKey = col?.IsPrimaryKey == true,
            });
        }
        var pk = columns.FirstOrDefault(c => c.IsPrimaryKey);
        if (pk == null)
        {
            var id = columns.FirstOrDefault(c => c.Property.Name == "Id");
            if (id != null)
            {
                pk = new ColumnInfo { Property = id.Property, Name = id.Name, SqlType = id.SqlType, IsPrimaryKey = true };
                columns[columns.IndexOf(id)] = pk;
            }
        }
        if (pk != null)
        {
            columns.Remove(pk);
            columns.Insert(0, pk);   // 主键放在第一列，便于阅读表结构
        }
        // Without a SugarTable name, the table takes the snake_case form of the type name, so
        // OrderItem becomes order_item. SqlSugar by default uses the class name as it stands.
        return new EntityInfo
        {
            Type = type,
            TableName = string.IsNullOrWhiteSpace(table) ? Mapping.SnakeCase(type.Name) : table!,
            Columns = columns,
            PrimaryKey = pk,
            Navigates = navigates,
        };
    }
}

/// <summary>名称与值的转换。</summary>
internal static class Mapping
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    private static readonly string[] DateFormats = { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "O" };

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>SysUser → sys_user，JeecgPasswordSalt → jeecg_password_salt，HTMLName → html_name。</summary>
    public static string SnakeCase(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                var prevLowerOrDigit = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                var acronymEnd = i > 0 && char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]);
                if ((prevLowerOrDigit || acronymEnd) && sb.Length > 0 && sb[^1] != '_') sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>公开实例属性；被 new 隐藏的同名属性只保留最派生的一个。</summary>
    public static IEnumerable<PropertyInfo> PublicProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .GroupBy(p => p.Name)
            .Select(g => g.OrderByDescending(p => Depth(p.DeclaringType)).First());

    private static int Depth(Type? t)
    {
        var d = 0;
        for (; t != null; t = t.BaseType) d++;
        return d;
    }

    /// <summary>标量类型对应的 SQLite 列类型；非标量返回 null。</summary>
    public static string? SqlTypeOf(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t.IsEnum || t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort)
            || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong)) return "INTEGER";
        if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return "REAL";
        if (t == typeof(string) || t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(Guid) || t == typeof(TimeSpan)) return "TEXT";
        if (t == typeof(byte[])) return "BLOB";
        return null;
    }

    /// <summary>CLR 值 → 写入 SQLite 的值。</summary>
    public static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        DBNull => DBNull.Value,
        string or byte[] or long or double => value,
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
        Guid g => g.ToString(),
        TimeSpan ts => ts.ToString("c", CultureInfo.InvariantCulture),
        float or decimal => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        ulong u => unchecked((long)u),
        IConvertible c when value.GetType().IsPrimitive => c.ToInt64(CultureInfo.InvariantCulture),
        _ => value,
    };

    /// <summary>SQLite 读出的值 → 属性类型的值。</summary>
    public static object? FromDb(object? value, Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || value is DBNull)
            return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
        if (t.IsInstanceOfType(value) && t != typeof(object)) return value;
        var inv = CultureInfo.InvariantCulture;
        if (t == typeof(string)) return Convert.ToString(value, inv);
        if (t.IsEnum) return Enum.ToObject(t, value is string s0 ? long.Parse(s0, inv) : Convert.ToInt64(value, inv));
        if (t == typeof(bool)) return value is string sb ? sb is "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(value, inv) != 0;
        if (t == typeof(DateTime))
        {
            var s = Convert.ToString(value, inv)!;
            return DateTime.TryParseExact(s, DateFormats, inv, DateTimeStyles.None, out var d) ? d : DateTime.Parse(s, inv);
        }
        if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse(Convert.ToString(value, inv)!, inv);
        if (t == typeof(Guid)) return Guid.Parse(Convert.ToString(value, inv)!);
        if (t == typeof(TimeSpan)) return TimeSpan.Parse(Convert.ToString(value, inv)!, inv);
        if (t == typeof(ulong) && value is long l) return unchecked((ulong)l);
        return Convert.ChangeType(value, t, inv);
    }

    /// <summary>用于比较键值的规范形式：整数与枚举按数值，其他按不变文化的字符串（long 0 与 int 0 相等）。</summary>
    public static string? KeyOf(object? value) => value switch
    {
        null or DBNull => null,
        string s => s,
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        double or float or decimal => Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("0.############################", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}
