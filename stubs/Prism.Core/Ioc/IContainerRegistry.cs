// Prism.Core 替身：向容器注册类型。
namespace Prism.Ioc;

/// <summary>向容器注册类型与实例。</summary>
public interface IContainerRegistry
{
    /// <summary>注册已有实例。</summary>
    IContainerRegistry RegisterInstance(Type type, object instance);

    /// <summary>按名称注册已有实例。</summary>
    IContainerRegistry RegisterInstance(Type type, object instance, string name);

    /// <summary>注册单例映射。</summary>
    IContainerRegistry RegisterSingleton(Type from, Type to);

    /// <summary>按名称注册单例映射。</summary>
    IContainerRegistry RegisterSingleton(Type from, Type to, string name);

    /// <summary>用工厂注册单例。</summary>
    IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

    /// <summary>注册一个单例，实现类型本身与各服务类型共用同一个实例。</summary>
    IContainerRegistry RegisterManySingleton(Type type, params Type[] serviceTypes);

    /// <summary>注册瞬时映射。</summary>
    IContainerRegistry Register(Type from, Type to);

    /// <summary>按名称注册瞬时映射。</summary>
    IContainerRegistry Register(Type from, Type to, string name);

    /// <summary>类型是否已注册。</summary>
    bool IsRegistered(Type type);

    /// <summary>类型是否已按名称注册。</summary>
    bool IsRegistered(Type type, string name);
}
