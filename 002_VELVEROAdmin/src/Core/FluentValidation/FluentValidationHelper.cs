/*
 * Shows FluentValidation results on WPF controls by marking or clearing their binding expressions.
 * Attach uses reflection to find the view model's validator property and the model property whose
 * type is the validator's generic argument. On each LostFocus that bubbles up to root, it
 * validates the whole model but refreshes only the bindings on the focused element and its visual
 * ancestors. ValidateAll walks every visual descendant of root, marks each binding whose source is
 * the model, and shows the distinct error messages in one growl. Both paths use ModelBindings to
 * find the bindings and Show to match failures by property name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using FluentValidation;
using FluentValidation.Results;
using HandyControl.Controls;

namespace VELVERO.Admin.Core.FluentValidation;

/// <summary>
/// 把 FluentValidation 的校验结果标到界面上：绑定了出错属性的控件标红（错误文字为其 Validation 错误）
/// </summary>
public static class FluentValidationHelper
{
    /// <summary>
    /// 控件失去焦点时校验模型并刷新该控件的错误标记。
    /// 校验器与模型取自视图模型（vmType）中类型为 IValidator&lt;T&gt; 与 T 的属性
    /// </summary>
    public static void Attach(FrameworkElement root, Type vmType)
    {
        // Only the first property assignable to IValidator is used, even if the view model has
        // several.
        var validatorProperty = vmType.GetProperties().FirstOrDefault(p => typeof(IValidator).IsAssignableFrom(p.PropertyType));
        var modelType = validatorProperty?.PropertyType.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>))
            ?.GetGenericArguments()[0];
        // Requires an exact type match, so a property typed as a base class or interface of the
        // model is not found; with no validator, modelType is null, nothing matches and the guard
        // below returns.
        var modelProperty = vmType.GetProperties().FirstOrDefault(p => p.PropertyType == modelType);
        if (validatorProperty == null || modelProperty == null) return;

        // Registered as a routed handler on root so that LostFocus raised by any descendant
        // bubbles to this one handler.
        root.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(async (_, e) =>
        {
            var viewModel = root.DataContext;
            // DataContext is read at event time, so a view model swapped in later is used; any
            // other DataContext type is ignored.
            if (!vmType.IsInstanceOfType(viewModel) || e.OriginalSource is not DependencyObject element) return;
            var model = modelProperty.GetValue(viewModel);
            // Only bindings on the focused element and its ancestors are collected, so focus
            // leaving a control not bound to the model triggers no validation.
            var expressions = ModelBindings(OwnerChain(element, root), model).ToList();
            if (model == null || expressions.Count == 0) return;

            var validator = (IValidator)validatorProperty.GetValue(viewModel)!;
            // The whole model is validated, but only the focused control's bindings are updated;
            // errors on other properties appear when their controls lose focus or ValidateAll
            // runs.
            var result = await validator.ValidateAsync(new ValidationContext<object>(model));
            expressions.ForEach(x => Show(x, result.Errors));
        }));
    }

    /// <summary>
    /// 校验整个模型（含异步规则），标记 root 内全部绑定该模型的控件；不通过时提示全部错误
    /// </summary>
    public static bool ValidateAll<T>(FrameworkElement root, T model, IValidator<T> validator)
    {
        // 校验器含异步规则（如账号是否已存在），在线程池上执行，避免在界面线程上同步等待而死锁
        var result = Task.Run(() => validator.ValidateAsync(model)).GetAwaiter().GetResult();
        // Only controls in the current visual tree are visited; controls whose templates have not
        // been applied yet are not marked.
        foreach (var expression in ModelBindings(Descendants(root), model!))
        {
            Show(expression, result.Errors);
        }

        if (!result.IsValid)
        {
            // Distinct keeps a message that several rules produce from appearing twice; the
            // messages are joined one per line.
            Growl.Warning(string.Join(Environment.NewLine, result.Errors.Select(f => f.ErrorMessage).Distinct()));
        }
        return result.IsValid;
    }

    /// <summary>
    /// 元素上源对象为 model 的全部绑定
    /// </summary>
    private static IEnumerable<BindingExpression> ModelBindings(IEnumerable<DependencyObject> elements, object? model)
    {
        foreach (var element in elements)
        {
            var values = element.GetLocalValueEnumerator();
            while (values.MoveNext())
            {
                // Only locally set values are enumerated, so bindings applied through styles are
                // not found; the resolved source must be the very same model instance, and a copy
                // does not match.
                if (BindingOperations.GetBindingExpression(element, values.Current.Property) is { } expression
                    && expression.ResolvedSource != null && ReferenceEquals(expression.ResolvedSource, model))
                {
                    yield return expression;
                }
            }
        }
    }

    private static void Show(BindingExpression expression, IList<ValidationFailure> failures)
    {
        // Only the first failure for a property is shown; when no failure matches, any earlier
        // mark on that binding is removed.
        var failure = failures.FirstOrDefault(f => f.PropertyName == expression.ResolvedSourcePropertyName);
        if (failure == null)
        {
            Validation.ClearInvalid(expression);
            return;
        }
        // The failure message becomes the ValidationError's ErrorContent, which is what the
        // control's Validation.Errors exposes to its error template.
        Validation.MarkInvalid(expression, new ValidationError(new ExceptionValidationRule(), expression, failure.ErrorMessage, null));
    }

    /// <summary>
    /// 元素及其到 root 为止的上级（焦点可能落在控件模板内部，如日期框的输入框）
    /// </summary>
    private static IEnumerable<DependencyObject> OwnerChain(DependencyObject element, DependencyObject root)
    {
        // Stops before root, so root itself is never checked; walking up from a template part such
        // as a date picker's inner text box reaches the control that holds the binding.
        for (var current = element; current != null && !ReferenceEquals(current, root); current = VisualTreeHelper.GetParent(current))
        {
            yield return current;
        }
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        // Depth-first with each parent yielded before its children; the recursion depth equals the
        // depth of the visual tree.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }
}
