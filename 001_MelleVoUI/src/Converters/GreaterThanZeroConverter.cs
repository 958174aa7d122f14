using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// True for a number above zero; false for zero, a negative number, null or text that is not
    /// a number.
    /// </summary>
    public class GreaterThanZeroConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            try
            {
                return value is IConvertible number && number.ToDecimal(CultureInfo.InvariantCulture) > 0;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
