// Prism.Core 替身：把 Prism 的容器调用转交给 Unity.Container。
using Prism.Ioc;
using Unity;
using Unity.Lifetime;

namespace Prism.Container.Unity;

/// <summary>基于 Unity 的容器扩展；未注册的具体类由 Unity 自动构造。</summary>
public class UnityContainerExtension : IContainerExtension<IUnityContainer>
{
    /// <summary>使用新的 Unity 容器。</summary>
    public UnityContainerExtension() : this(new UnityContainer())
    {
    }

    /// <summary>包装已有的 Unity 容器，并把自身注册为 IContainerExtension/IContainerProvider/IContainerRegistry。</summary>
    public UnityContainerExtension(IUnityContainer container)
    {
        Instance = container;
        Instance.RegisterInstance<IContainerExtension>(this);
        Instance.RegisterInstance<IContainerProvider>(this);
        Instance.RegisterInstance<IContainerRegistry>(this);
    }

    /// <inheritdoc />
    public IUnityContainer Instance { get; }

    /// <inheritdoc />
    public void FinalizeExtension()
    {
    }

    /// <inheritdoc />
    public IContainerRegistry RegisterInstance(Type type, object instance)
    {
        Instance.RegisterInstance(type, instance);
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry RegisterInstance(Type type, object instance, string name)
    {
        Instance.RegisterInstance(type, name, instance);
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry RegisterSingleton(Type from, Type to)
    {
        Instance.RegisterSingleton(from, to);
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry RegisterSingleton(Type from, Type to, string name)
    {
        Instance.RegisterSingleton(from, to, name);
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
    {
        Instance.RegisterFactory(type, _ => factoryMethod(this), new ContainerControlledLifetimeManager());
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry RegisterManySingleton(Type type, params Type[] serviceTypes)
    {
        Instance.RegisterSingleton(type);
        if (serviceTypes.Length == 0) serviceTypes = type.GetInterfaces();
        foreach (var serviceType in serviceTypes)
            Instance.RegisterFactory(serviceType, c => c.Resolve(type), new ContainerControlledLifetimeManager());
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry Register(Type from, Type to)
    {
        Instance.RegisterType(from, to);
        return this;
    }

    /// <inheritdoc />
    public IContainerRegistry Register(Type from, Type to, string name)
    {
        Instance.RegisterType(from, to, name);
        return this;
    }

    /// <inheritdoc />
    public bool IsRegistered(Type type) => Instance.IsRegistered(type);

    /// <inheritdoc />
    public bool IsRegistered(Type type, string name) => Instance.IsRegistered(type, name);

    /// <inheritdoc />
    public object Resolve(Type type) => Instance.Resolve(type);

    /// <inheritdoc />
    public object Resolve(Type type, string name) => Instance.Resolve(type, name);
}
