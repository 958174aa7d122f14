using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// The selected tab (true) in the blue accent, the others in the dark inactive colour.
    /// </summary>
    public class BoolToTabColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return new SolidColorBrush(Color.Parse(value is true ? "#00D4FF" : "#2A2A3A"));
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
