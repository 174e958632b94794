// Prism 的替身（stand-in）：只实现 VELVERO Admin 客户端用到的成员。
using System.Collections.Concurrent;
using Prism.Ioc;

namespace Prism.Mvvm;

/// <summary>
/// 视图 → 视图模型的查找：先查显式注册，否则按约定
/// "…Views.X.YView" → "…ViewModels.X.YViewModel"（同一程序集；YWindow/YDialog → YWindowViewModel/YDialogViewModel）。
/// 视图模型经 ContainerLocator.Container 解析（未设置容器时用无参构造）。
/// </summary>
public static class ViewModelLocationProvider
{
    private static readonly ConcurrentDictionary<string, Type> TypeRegistrations = new();
    private static readonly ConcurrentDictionary<string, Func<object>> FactoryRegistrations = new();
    private static Func<Type, Type?> _viewTypeToViewModelType = DefaultViewTypeToViewModelType;
    private static Func<Type, object> _viewModelFactory = DefaultViewModelFactory;

    /// <summary>为视图类型（FullName）注册视图模型类型。</summary>
    public static void Register(string viewTypeName, Type viewModelType) => TypeRegistrations[viewTypeName] = viewModelType;

    /// <summary>为视图类型（FullName）注册视图模型工厂。</summary>
    public static void Register(string viewTypeName, Func<object> factory) => FactoryRegistrations[viewTypeName] = factory;

    public static void Register<TView, TViewModel>() => Register(typeof(TView).ToString(), typeof(TViewModel));

    public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type?> resolver) => _viewTypeToViewModelType = resolver;

    public static void SetDefaultViewModelFactory(Func<Type, object> factory) => _viewModelFactory = factory;

    /// <summary>为 view 找到并创建视图模型，交给 setDataContextCallback。</summary>
    public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContextCallback)
    {
        var viewType = view.GetType();
        var key = viewType.ToString();
        object? viewModel = null;
        if (FactoryRegistrations.TryGetValue(key, out var factory))
        {
            viewModel = factory();
        }
        else
        {
            var vmType = GetViewModelType(viewType);
            if (vmType == null) return;
            viewModel = _viewModelFactory(vmType);
        }
        setDataContextCallback(view, viewModel);
    }

    /// <summary>视图类型对应的视图模型类型；找不到时为 null。</summary>
    public static Type? GetViewModelType(Type viewType) =>
        TypeRegistrations.TryGetValue(viewType.ToString(), out var registered) ? registered : _viewTypeToViewModelType(viewType);

    private static Type? DefaultViewTypeToViewModelType(Type viewType)
    {
        var name = viewType.FullName;
        if (name == null) return null;
        name = name.Replace(".Views.", ".ViewModels.");
        var suffix = name.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
        return viewType.Assembly.GetType(name + suffix);
    }

    private static object DefaultViewModelFactory(Type viewModelType)
    {
        // This default already resolves through ContainerLocator.Container when one is set.
        // Prism's own default is Activator.CreateInstance, and container resolution there comes
        // from PrismApplication replacing the factory.
        var container = ContainerLocator.Container;
        return container != null ? container.Resolve(viewModelType) : Activator.CreateInstance(viewModelType)!;
    }
}
