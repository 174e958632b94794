// Prism.Core 替身：从容器解析对象。
namespace Prism.Ioc;

/// <summary>从容器解析对象。</summary>
public interface IContainerProvider
{
    /// <summary>解析 <paramref name="type"/>。</summary>
    object Resolve(Type type);

    /// <summary>按名称解析 <paramref name="type"/>。</summary>
    object Resolve(Type type, string name);
}
