using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// <see cref="BoolToTabColorConverter"/> for the Crimson Dominion theme: the selected tab in
    /// crimson.
    /// </summary>
    public class BoolToCrimsonTabColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return new SolidColorBrush(Color.Parse(value is true ? "#DC143C" : "#2A2A3A"));
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
