using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// True when the enum value has the name given as the parameter (case ignored).
    /// </summary>
    public class EnumEqualConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value != null && parameter != null &&
                   string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
