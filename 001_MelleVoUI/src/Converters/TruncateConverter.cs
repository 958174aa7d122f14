using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// Shortens an address to its first 7 and last 5 characters, as the header shows the active
    /// wallet; short text is left whole.
    /// </summary>
    public class TruncateConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            string text = value?.ToString() ?? "";
            return text.Length > 15 ? text[..7] + "..." + text[^5..] : text;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
