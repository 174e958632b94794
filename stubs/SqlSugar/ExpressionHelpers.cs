// SqlSugar 替身：表达式工具（空值安全的字符串匹配、排序键拆分、成员提取、值比较）。
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// Predicates and sort keys are compiled into delegates and evaluated over objects in memory,
/// whereas SqlSugar translates such expressions into SQL that the database runs.
/// </summary>
internal static class ExpressionHelpers
{
    /// <summary>编译条件；字符串 Contains/StartsWith/EndsWith 遇到 NULL 时视为不匹配（同 SQL LIKE）。</summary>
    public static Func<T, bool> CompilePredicate<T>(Expression<Func<T, bool>> predicate) =>
        ((Expression<Func<T, bool>>)new NullSafeStringVisitor().Visit(predicate)!).Compile();

    /// <summary>去掉 Convert/Quote 包装。</summary>
    public static Expression Unwrap(Expression e)
    {
        while (e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.Quote or ExpressionType.TypeAs } u)
            e = u.Operand;
        return e;
    }

    /// <summary>取 <c>u => u.Prop</c>（可带类型转换）中的属性。</summary>
    public static PropertyInfo PropertyOf(Expression e) =>
        Unwrap(e) is MemberExpression { Member: PropertyInfo p } ? p
            : throw new NotSupportedException($"SqlSugar 替身：表达式 {e} 不是属性访问");

    /// <summary>
    /// 取列表达式里的全部属性：<c>u => new { u.A, u.B }</c> 拆成多个，<c>u => u.A</c> 为一个。
    /// </summary>
    public static List<PropertyInfo> PropertiesOf(LambdaExpression e) => Unwrap(e.Body) switch
    {
        NewExpression ne => ne.Arguments.Select(PropertyOf).ToList(),
        MemberInitExpression mi => mi.Bindings.OfType<MemberAssignment>().Select(b => PropertyOf(b.Expression)).ToList(),
        var body => new List<PropertyInfo> { PropertyOf(body) },
    };

    /// <summary>排序键：匿名对象 <c>new { u.OrderNo, u.Id }</c> 拆成依次的多个键。</summary>
    public static List<Func<T, object?>> OrderKeys<T>(Expression<Func<T, object>> e)
    {
        var body = Unwrap(e.Body);
        var parts = body is NewExpression { Arguments.Count: > 0 } ne ? ne.Arguments.ToList() : new List<Expression> { body };
        return parts.Select(p => Expression.Lambda<Func<T, object?>>(Expression.Convert(p, typeof(object)), e.Parameters).Compile()).ToList();
    }

    /// <summary>按 SQL 的习惯比较值：NULL 最小，字符串按序数，数值跨类型按数值。</summary>
    public sealed class ValueComparer : IComparer<object?>
    {
        public static readonly ValueComparer Instance = new();

        public int Compare(object? x, object? y)
        {
            if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
            if (x is string sx && y is string sy) return string.CompareOrdinal(sx, sy);
            if (x.GetType() != y.GetType() && IsNumeric(x) && IsNumeric(y))
                return Convert.ToDecimal(x).CompareTo(Convert.ToDecimal(y));
            return Comparer<object>.Default.Compare(x, y);
        }

        private static bool IsNumeric(object v) => v is Enum || (v is IConvertible && v.GetType().IsPrimitive && v is not bool and not char) || v is decimal;
    }

    private sealed class NullSafeStringVisitor : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var visited = base.VisitMethodCall(node);
            if (visited is not MethodCallExpression call || call.Object == null || call.Object.Type != typeof(string)
                || call.Method.ReturnType != typeof(bool) || call.Method.Name is not ("Contains" or "StartsWith" or "EndsWith"))
                return visited;
            Expression test = Expression.NotEqual(call.Object, Expression.Constant(null, typeof(string)));
            foreach (var arg in call.Arguments.Where(a => a.Type == typeof(string)))
                test = Expression.AndAlso(test, Expression.NotEqual(arg, Expression.Constant(null, typeof(string))));
            return Expression.AndAlso(test, call);
        }
    }
}
