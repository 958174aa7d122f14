using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// A bool as an icon glyph: a check mark for true and a cross for false, or the two halves
    /// of a "trueIcon|falseIcon" parameter.
    /// </summary>
    public class BoolToIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var parts = (parameter as string)?.Split('|');
            bool flag = value is true;
            if (parts is { Length: 2 })
                return flag ? parts[0] : parts[1];
            return flag ? "✓" : "✗";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
