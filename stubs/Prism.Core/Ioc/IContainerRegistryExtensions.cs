// Prism.Core 替身：IContainerRegistry 的泛型扩展方法。
namespace Prism.Ioc;

/// <summary><see cref="IContainerRegistry"/> 的泛型便捷方法。</summary>
public static class IContainerRegistryExtensions
{
    /// <summary>注册已有实例。</summary>
    public static IContainerRegistry RegisterInstance<TInterface>(this IContainerRegistry registry, TInterface instance) =>
        registry.RegisterInstance(typeof(TInterface), instance!);

    /// <summary>注册单例映射。</summary>
    public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
        registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

    /// <summary>把类型自身注册为单例。</summary>
    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry) =>
        registry.RegisterSingleton(typeof(T), typeof(T));

    /// <summary>注册瞬时映射。</summary>
    public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
        registry.Register(typeof(TFrom), typeof(TTo));

    /// <summary>类型是否已注册。</summary>
    public static bool IsRegistered<T>(this IContainerRegistry registry) => registry.IsRegistered(typeof(T));

    /// <summary>类型是否已按名称注册。</summary>
    public static bool IsRegistered<T>(this IContainerRegistry registry, string name) => registry.IsRegistered(typeof(T), name);
}
