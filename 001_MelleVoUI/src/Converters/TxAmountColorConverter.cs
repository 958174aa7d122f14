/*
 * Maps a TransactionType to a parsed Color through a switch over hex strings.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MelleVo.Core.Models;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// A transaction type's colour, as a Color (it is bound to SolidColorBrush.Color), the same
    /// colours as TransactionDisplayItem.TypeColor.
    /// </summary>
    public class TxAmountColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The result is a Color struct, not a brush, so the binding target must be a Color
            // property. Stake and Unstake share one colour, while Buy, null and any value that is
            // not a TransactionType fall to the default.
            return Color.Parse(value switch
            {
                TransactionType.Receive => "#00FF88",
                TransactionType.Send => "#FF4444",
                TransactionType.Swap => "#00D4FF",
                TransactionType.Stake or TransactionType.Unstake => "#FFCC00",
                TransactionType.Mining => "#BF00FF",
                _ => "#FFFFFF"
            });
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
