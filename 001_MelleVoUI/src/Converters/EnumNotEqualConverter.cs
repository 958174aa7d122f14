/*
 * Negates EnumEqualConverter's result, using one shared static instance of it.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// The opposite of <see cref="EnumEqualConverter"/>.
    /// </summary>
    public class EnumNotEqualConverter : IValueConverter
    {
        private static readonly EnumEqualConverter Equal = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Testing "is not true" means a null value or a null parameter yields true, because
            // EnumEqualConverter returns false for those.
            return Equal.Convert(value, targetType, parameter, culture) is not true;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
