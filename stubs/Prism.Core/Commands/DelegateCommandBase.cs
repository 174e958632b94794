// Prism.Core 替身：委托命令基类。
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;

namespace Prism.Commands;

/// <summary>委托命令基类；CanExecuteChanged 在构造时所在的同步上下文上触发。</summary>
public abstract class DelegateCommandBase : ICommand
{
    private readonly SynchronizationContext? _synchronizationContext = SynchronizationContext.Current;

    /// <inheritdoc />
    public virtual event EventHandler? CanExecuteChanged;

    /// <summary>触发 <see cref="CanExecuteChanged"/>。</summary>
    protected virtual void OnCanExecuteChanged()
    {
        var handler = CanExecuteChanged;
        if (handler is null) return;
        if (_synchronizationContext is not null && _synchronizationContext != SynchronizationContext.Current)
            _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
        else
            handler(this, EventArgs.Empty);
    }

    /// <summary>通知界面重新查询 CanExecute。</summary>
    public void RaiseCanExecuteChanged() => OnCanExecuteChanged();

    void ICommand.Execute(object? parameter) => Execute(parameter);

    bool ICommand.CanExecute(object? parameter) => CanExecute(parameter);

    /// <summary>执行命令。</summary>
    protected abstract void Execute(object? parameter);

    /// <summary>命令能否执行。</summary>
    protected abstract bool CanExecute(object? parameter);

    /// <summary>监听 <c>() =&gt; Property</c> 所指对象的该属性变化，变化时触发 CanExecuteChanged。</summary>
    protected internal void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
    {
        if (propertyExpression.Body is not MemberExpression { Member: PropertyInfo property } member)
            throw new ArgumentException("表达式必须是属性访问，例如 () => Property。", nameof(propertyExpression));
        // The owner is evaluated once, here, so for () => A.B.C only the B read at this moment is
        // watched. Prism's ObservesProperty follows the whole chain and re-subscribes when A or B
        // is replaced.
        var owner = member.Expression switch
        {
            null => null,
            ConstantExpression constant => constant.Value,
            var expression => Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object))).Compile()()
        };
        if (owner is not INotifyPropertyChanged notifier)
            throw new ArgumentException("属性所属对象必须实现 INotifyPropertyChanged。", nameof(propertyExpression));
        notifier.PropertyChanged += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property.Name)
                RaiseCanExecuteChanged();
        };
    }
}
