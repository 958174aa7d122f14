/*
 * Maps an int password-strength score to a brush that runs from red at the low end to green at the
 * high end, with a neutral brush for anything that is not an int.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelleVo.UI.Converters
{
    public class PasswordStrengthColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int strength)
            {
                // Arms are tested in order. A score of 0 or 1 shares the lowest brush, and any
                // score of 5 or more, such as 7, gets the top brush. A negative score matches no
                // numbered arm and falls to the neutral default.
                return strength switch
                {
                    0 or 1 => new SolidColorBrush(Color.Parse("#FF4444")), // Red
                    2 => new SolidColorBrush(Color.Parse("#FFB800")),      // Orange
                    3 => new SolidColorBrush(Color.Parse("#FFDD00")),      // Yellow
                    4 => new SolidColorBrush(Color.Parse("#00DD88")),      // Light green
                    >= 5 => new SolidColorBrush(Color.Parse("#00FF88")),   // Green
                    _ => new SolidColorBrush(Color.Parse("#A0A0B0"))
                };
            }
            // A non-int value, such as null or a boxed long, is not matched by the pattern.
            return new SolidColorBrush(Color.Parse("#A0A0B0"));
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
