/*
 * Picks one of two shared brushes for a row border: only a boxed true gets the violet brush, and
 * false, null or any other value gets the dark one.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace MelleVo.UI.Views;

/// <summary>The border of a Receive address row: violet for a wallet in privacy mode.</summary>
public class PrivacyBorderConverter : IValueConverter
{
    public static readonly PrivacyBorderConverter Instance = new();

    private static readonly IBrush Private = new SolidColorBrush(Color.Parse("#B44AFF"));
    private static readonly IBrush Public = new SolidColorBrush(Color.Parse("#2A2A4E"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Private : Public;

    /// <summary>
    /// Conversion runs one way only, so bindings that use this must not write back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
