// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using Prism.Common;

namespace Prism.Navigation;

/// <summary>导航参数。</summary>
public interface INavigationParameters : IParameters
{
}

/// <summary>导航参数集合。</summary>
public class NavigationParameters : ParametersBase, INavigationParameters
{
    public NavigationParameters()
    {
    }

    /// <summary>从查询字符串（"id=1&amp;name=x"）构造。</summary>
    public NavigationParameters(string query) : base(query)
    {
    }
}
