namespace VELVERO.Admin.Core;

/// <summary>
/// 单例依赖标记：实现该接口的类在启动时自动按自身及其接口注册为单例
/// </summary>
public interface ISingletonDependency
{
}
