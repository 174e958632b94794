// Prism.Core 替身：带参数的委托命令。
namespace Prism.Commands;

/// <summary>参数类型为 <typeparamref name="T"/> 的委托命令。</summary>
public class DelegateCommand<T> : DelegateCommandBase
{
    private readonly Action<T> _executeMethod;
    private readonly Func<T, bool> _canExecuteMethod;

    /// <summary>创建总是可执行的命令。</summary>
    public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true)
    {
    }

    /// <summary>创建带可执行判断的命令。</summary>
    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        // Prism's DelegateCommand<T> constructor rejects a non-nullable value-type T such as int,
        // but this stub accepts it.
        ArgumentNullException.ThrowIfNull(executeMethod);
        ArgumentNullException.ThrowIfNull(canExecuteMethod);
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    /// <inheritdoc />
    protected override void Execute(object? parameter) => _executeMethod((T)parameter!);

    /// <inheritdoc />
    protected override bool CanExecute(object? parameter) => _canExecuteMethod((T)parameter!);
}
