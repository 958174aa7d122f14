using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// Chat bubbles: the user's own messages (true) sit on the right, the other side's on the left.
    /// </summary>
    public class BoolToAlignmentConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is true ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
