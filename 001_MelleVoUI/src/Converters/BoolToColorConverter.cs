/*
 * Turns a bool into a brush. A "true|false" pair of colour strings given as the parameter
 * overrides the built-in pair, and any value that is not a bool gets a neutral brush.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelleVo.UI.Converters
{
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                var colors = parameter as string;
                if (colors != null)
                {
                    // The override applies only when splitting on '|' gives exactly two parts:
                    // "#111111|#222222" gives the first for true and the second for false.
                    // "#111111" alone, or three parts, falls back to the fixed pair.
                    var parts = colors.Split('|');
                    if (parts.Length == 2)
                    {
                        return new SolidColorBrush(Color.Parse(boolValue ? parts[0] : parts[1]));
                    }
                }
                return new SolidColorBrush(boolValue ? Color.Parse("#00FF88") : Color.Parse("#FF4444"));
            }
            // Null and non-bool values, such as a string "true", land here.
            return new SolidColorBrush(Color.Parse("#A0A0B0"));
        }

        /// <summary>
        /// One-way only; two-way bindings must not use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
