// Prism.Core 替身：无参数的委托命令。
using System.Linq.Expressions;

namespace Prism.Commands;

/// <summary>无参数的委托命令。</summary>
public class DelegateCommand : DelegateCommandBase
{
    private readonly Action _executeMethod;
    private readonly Func<bool> _canExecuteMethod;

    /// <summary>创建总是可执行的命令。</summary>
    public DelegateCommand(Action executeMethod) : this(executeMethod, () => true)
    {
    }

    /// <summary>创建带可执行判断的命令。</summary>
    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        ArgumentNullException.ThrowIfNull(executeMethod);
        ArgumentNullException.ThrowIfNull(canExecuteMethod);
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    /// <summary>属性变化时自动触发 CanExecuteChanged。</summary>
    public DelegateCommand ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
    {
        ObservesPropertyInternal(propertyExpression);
        return this;
    }

    /// <inheritdoc />
    protected override void Execute(object? parameter) => _executeMethod();

    /// <inheritdoc />
    protected override bool CanExecute(object? parameter) => _canExecuteMethod();
}
