// Prism.Core 替身：全局容器定位器。
namespace Prism.Ioc;

/// <summary>全局访问当前容器。</summary>
public static class ContainerLocator
{
    private static IContainerExtension? _current;

    /// <summary>当前容器扩展。</summary>
    public static IContainerExtension Current => _current!;

    /// <summary>当前容器（解析用）。</summary>
    public static IContainerProvider Container => Current;

    /// <summary>设置当前容器扩展。</summary>
    public static void SetContainerExtension(IContainerExtension container) => _current = container;

    /// <summary>清除当前容器（测试用）。</summary>
    public static void ResetContainer() => _current = null;
}
