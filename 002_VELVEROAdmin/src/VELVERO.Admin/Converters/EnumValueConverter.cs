/*
 * Turns an enum into its description for string targets and into its int value for any other
 * target, and turns an int back into the target enum type, unwrapping Nullable.
 */
using System.Globalization;
using System.Windows.Data;
using VELVERO.Admin.Core.Extension;

namespace VELVERO.Admin.Converters;

/// <summary>
/// 枚举与界面值互转：显示为文字时取描述（[Description]），作下拉框的值时取 int（与 StatusList 等 KeyValuePair&lt;string, int&gt; 的 Value 对应）；
/// 选中的 int 写回时转成属性的枚举类型（可空）
/// </summary>
public class EnumValueConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Enum e) return null;
        return targetType == typeof(string) ? e.GetDescription() : System.Convert.ToInt32(e);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not int i) return null;
        // For a Status? target and the value 2, the underlying type Status is used and the result
        // is (Status)2, even when no member has that value.
        return Enum.ToObject(Nullable.GetUnderlyingType(targetType) ?? targetType, i);
    }
}
