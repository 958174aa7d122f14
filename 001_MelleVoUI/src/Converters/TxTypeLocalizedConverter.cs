/*
 * Turns a TransactionType into its display name by looking the key up in LanguageService each time
 * a conversion runs.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.UI.Converters
{
    /// <summary>
    /// A transaction type's name in the current language, the same texts as
    /// TransactionDisplayItem.TypeLabel.
    /// </summary>
    public class TxTypeLocalizedConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The instance is read on every call, so each conversion uses whatever language is
            // current at that moment.
            var lang = LanguageService.Instance;
            // Buy has no case here, so it shows its enum name, as does any unmatched value; null
            // gives an empty string.
            return value switch
            {
                TransactionType.Send => lang.Get("sent"),
                TransactionType.Receive => lang.Get("received"),
                TransactionType.Swap => lang.Get("swap"),
                TransactionType.Stake => lang.Get("stake"),
                TransactionType.Unstake => lang.Get("unstake"),
                TransactionType.Mining => lang.Get("mining"),
                _ => value?.ToString() ?? ""
            };
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
