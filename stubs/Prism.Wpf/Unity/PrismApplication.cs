// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using Prism.Container.Unity;
using Prism.Ioc;

namespace Prism.Unity;

/// <summary>以 Unity（UnityContainerExtension）为容器的 Prism 应用（同 Prism.Unity.Wpf 的 Prism.Unity.PrismApplication）。</summary>
public abstract class PrismApplication : PrismApplicationBase
{
    protected override IContainerExtension CreateContainerExtension() => new UnityContainerExtension();
}
