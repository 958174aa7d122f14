/*
 * Picks one half of a "trueText|falseText" parameter by a bool value, or falls back to the value's
 * own text.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// Parameter form is "trueText|falseText"; a bool picks one of the two.
    /// </summary>
    public class BoolToStringConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var parts = (parameter as string)?.Split('|');
            // A non-bool value, or a parameter that does not split into exactly two parts (such as
            // "a|b|c"), returns the value as text, and null gives an empty string.
            if (value is not bool flag || parts is not { Length: 2 })
                return value?.ToString() ?? "";
            return flag ? parts[0] : parts[1];
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
