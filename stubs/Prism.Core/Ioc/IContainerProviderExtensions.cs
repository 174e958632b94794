// Prism.Core 替身：IContainerProvider 的泛型扩展方法。
namespace Prism.Ioc;

/// <summary><see cref="IContainerProvider"/> 的泛型便捷方法。</summary>
public static class IContainerProviderExtensions
{
    /// <summary>解析 <typeparamref name="T"/>。</summary>
    public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

    /// <summary>按名称解析 <typeparamref name="T"/>。</summary>
    public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);
}
