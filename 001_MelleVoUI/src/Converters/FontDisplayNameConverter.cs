using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// The name to show for a font: the family name of a FontFamily, or of a font reference
    /// such as "avares://…/Fonts#Family Name" (the part after '#').
    /// </summary>
    public class FontDisplayNameConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            string text = value is FontFamily family ? family.Name : value?.ToString() ?? "";
            int hash = text.LastIndexOf('#');
            return hash >= 0 ? text[(hash + 1)..] : text;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
