/*
 * Looks each converter up by its key in the application resources and calls it with the invariant
 * culture, so the tests exercise the declared instances. The Convert helper turns brushes and
 * colours into lowercase eight-digit hex and anything else into its string, so the theories
 * compare plain strings. They cover choosing by a bool, comparing enums by name, glyphs, colours
 * and names per transaction type, and text and number rules.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using Xunit;

namespace MelleVo.Tests.UI;

/// <summary>The converters as App.axaml declares them, one theory a family of rules.</summary>
public class ConverterTests
{
    private static string? Convert(string key, object? value, object? parameter = null)
    {
        var converter = (IValueConverter)Application.Current!.FindResource(key)!;
        // A brush and a bare Color give the same text, so the colour theory checks the returned
        // type separately.
        return converter.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture) switch
        {
            ISolidColorBrush brush => $"#{brush.Color.ToUInt32():x8}",
            Color color => $"#{color.ToUInt32():x8}",
            var other => other?.ToString()
        };
    }

    [AvaloniaTheory]
    [InlineData("BoolToStringConverter", true, "Shown|Hidden", "Shown")]
    [InlineData("BoolToStringConverter", false, "Shown|Hidden", "Hidden")]
    [InlineData("BoolToIconConverter", true, null, "✓")]
    [InlineData("BoolToIconConverter", false, "▲|▼", "▼")]
    [InlineData("BoolToAlignmentConverter", true, null, "Right")]
    [InlineData("BoolToAlignmentConverter", false, null, "Left")]
    [InlineData("BoolToLoadingConverter", false, "Create Swap Offer", "Create Swap Offer")]
    [InlineData("BoolToLoadingConverter", true, "Create Swap Offer", "⏳ Processing...")]
    [InlineData("BoolToTabColorConverter", true, null, "#ff00d4ff")]
    [InlineData("BoolToCrimsonTabColorConverter", true, null, "#ffdc143c")]
    [InlineData("BoolToCrimsonTabColorConverter", false, null, "#ff2a2a3a")]
    public void BoolConverters_PickBySwitch(string key, bool value, string? parameter, string expected)
    {
        Assert.Equal(expected, Convert(key, value, parameter));
    }

    [AvaloniaTheory]
    [InlineData("EnumEqualConverter", TransactionType.Stake, "stake", "True")]
    [InlineData("EnumEqualConverter", TransactionType.Stake, "Unstake", "False")]
    [InlineData("EnumNotEqualConverter", TransactionType.Stake, "Stake", "False")]
    [InlineData("EnumNotEqualConverter", null, "Stake", "True")]
    public void EnumConverters_CompareByName(string key, object? value, string parameter, string expected)
    {
        Assert.Equal(expected, Convert(key, value, parameter));
    }

    [AvaloniaTheory]
    [InlineData(TransactionType.Receive, "↓", "#ff00ff88", "received")]
    [InlineData(TransactionType.Send, "↑", "#ffff4444", "sent")]
    [InlineData(TransactionType.Unstake, "🔓", "#ffffcc00", "unstake")]
    [InlineData(TransactionType.Mining, "⛏", "#ffbf00ff", "mining")]
    public void TransactionTypeConverters_GiveGlyphColourAndName(TransactionType type, string glyph, string colour, string nameKey)
    {
        Assert.Equal(glyph, Convert("TxTypeIconConverter", type));
        // A Color, not a brush: the dashboard binds it to SolidColorBrush.Color.
        var colourConverter = (IValueConverter)Application.Current!.FindResource("TxAmountColorConverter")!;
        Assert.IsType<Color>(colourConverter.Convert(type, typeof(Color), null, CultureInfo.InvariantCulture));
        Assert.Equal(colour, Convert("TxAmountColorConverter", type));
        Assert.Equal(LanguageService.Instance.Get(nameKey), Convert("TxTypeLocalizedConverter", type));
    }

    [AvaloniaTheory]
    [InlineData("TruncateConverter", "SX1BgBAxQE4VuZoGnEUV8LH35JFwT12oNrf", "SX1BgBA...2oNrf")]
    [InlineData("TruncateConverter", "SX1short", "SX1short")]
    [InlineData("FontDisplayNameConverter", "avares://MelleVo.UI/Assets/Fonts#Noto Color Emoji Flags", "Noto Color Emoji Flags")]
    [InlineData("GreaterThanZeroConverter", 0.5, "True")]
    [InlineData("GreaterThanZeroConverter", 0, "False")]
    [InlineData("GreaterThanZeroConverter", "not a number", "False")]
    [InlineData("GreaterThanZeroConverter", null, "False")]
    public void TextAndNumberConverters(string key, object? value, string expected)
    {
        Assert.Equal(expected, Convert(key, value));
    }
}
