using System;
using System.Globalization;
using Avalonia.Data.Converters;
using MelleVo.Core.Models;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// The glyph in a transaction row's icon circle: arrows for money out and in, a lock for
    /// staking, a pick for mining.
    /// </summary>
    public class TxTypeIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value switch
            {
                TransactionType.Send => "↑",
                TransactionType.Receive => "↓",
                TransactionType.Swap => "⇄",
                TransactionType.Buy => "+",
                TransactionType.Stake => "🔒",
                TransactionType.Unstake => "🔓",
                TransactionType.Mining => "⛏",
                _ => "•"
            };
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
