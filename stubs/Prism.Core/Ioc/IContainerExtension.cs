// Prism.Core 替身：容器扩展，集解析与注册于一身。
namespace Prism.Ioc;

/// <summary>容器扩展：既能注册也能解析。</summary>
public interface IContainerExtension : IContainerProvider, IContainerRegistry
{
    /// <summary>注册结束后调用。</summary>
    void FinalizeExtension();
}

/// <summary>包装具体容器 <typeparamref name="TContainer"/> 的容器扩展。</summary>
public interface IContainerExtension<TContainer> : IContainerExtension
{
    /// <summary>底层容器。</summary>
    TContainer Instance { get; }
}
