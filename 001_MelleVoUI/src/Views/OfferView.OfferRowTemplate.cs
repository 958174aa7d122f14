/*
 * Builds one offer row in code: a bordered card holding a six-column grid. The cells show the
 * trader name with a verified badge and trade count, then payment method, price, available amount,
 * limits and a trade button. Row values come from bindings by property name against the inherited
 * data context. Colors come from resource observables, so they resolve from theme resources once
 * the card sits in a tree that defines them.
 */
namespace MelleVo.UI.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

/// <summary>Offer row — trader + verified badge + payment method + price + available + limits + trade button.</summary>
public partial class OfferView : UserControl
{
    private partial class OfferViewBuilder
    {
        /// <summary>
        /// Each call creates a new control tree, so rows share no controls or state.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A2A3A),
                BorderThickness = new Thickness(1)
            };
            // The background is looked up by the "CardDark" resource key and follows that resource
            // if it changes, unlike the fixed border brush above.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardDark"));

            // The first column takes whatever width remains after the fixed columns, which use
            // 4×120 + 100 = 580. For example, an inner width of 800 leaves 220 for the trader
            // column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,120,120,120,120,100")
            };
            card.Child = grid;

            // Trader column: name with verified badge, and trade count below
            var traderPanel = new StackPanel();
            Grid.SetColumn(traderPanel, 0);
            grid.Children.Add(traderPanel);

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            traderPanel.Children.Add(nameRow);

            var traderName = new TextBlock { FontWeight = FontWeight.SemiBold };
            traderName.Bind(TextBlock.TextProperty, new Binding("TraderName"));
            traderName.Bind(TextBlock.ForegroundProperty, traderName.GetResourceObservable("TextWhite"));
            nameRow.Children.Add(traderName);

            var verifiedBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0x1A00FF88),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(8, 0, 0, 0)
            };
            // The badge is visible only while IsVerified is true, so unverified traders show just
            // their name.
            verifiedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsVerified"));
            nameRow.Children.Add(verifiedBadge);

            var verifiedMark = new TextBlock { Text = "✓", FontSize = 10 };
            verifiedMark.Bind(TextBlock.ForegroundProperty, verifiedMark.GetResourceObservable("SuccessGreen"));
            verifiedBadge.Child = verifiedMark;

            var tradeCount = new TextBlock { FontSize = 11 };
            // A trade count of 42 renders as "42 trades".
            tradeCount.Bind(TextBlock.TextProperty, new Binding("TradeCount") { StringFormat = "{0} trades" });
            tradeCount.Bind(TextBlock.ForegroundProperty, tradeCount.GetResourceObservable("TextMuted"));
            traderPanel.Children.Add(tradeCount);

            // Payment method
            var paymentMethod = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(paymentMethod, 1);
            paymentMethod.Bind(TextBlock.TextProperty, new Binding("PaymentMethod"));
            paymentMethod.Bind(TextBlock.ForegroundProperty, paymentMethod.GetResourceObservable("TextWhite"));
            grid.Children.Add(paymentMethod);

            // Price
            var price = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(price, 2);
            // The format keeps between two and six decimals with group separators. So 1234.5 shows
            // as "$1,234.50" and 0.12345678 rounds to "$0.123457".
            price.Bind(TextBlock.TextProperty, new Binding("Price") { StringFormat = "${0:#,##0.00####}" });
            price.Bind(TextBlock.ForegroundProperty, price.GetResourceObservable("NeonGreen"));
            grid.Children.Add(price);

            // Available amount
            var available = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(available, 3);
            // N0 rounds to whole tokens with group separators, so 12345.6 shows as 12,346 IXLAZA.
            available.Bind(TextBlock.TextProperty, new Binding("Available") { StringFormat = "{0:N0} IXLAZA" });
            available.Bind(TextBlock.ForegroundProperty, available.GetResourceObservable("TextWhite"));
            grid.Children.Add(available);

            // Limits
            var limits = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(limits, 4);
            // Limits is shown exactly as the item supplies it, with no formatting applied.
            limits.Bind(TextBlock.TextProperty, new Binding("Limits"));
            limits.Bind(TextBlock.ForegroundProperty, limits.GetResourceObservable("TextMuted"));
            grid.Children.Add(limits);

            // Trade button
            var tradeButton = new Button
            {
                Padding = new Thickness(16, 8, 16, 8),
                CornerRadius = new CornerRadius(6),
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(tradeButton, 5);
            tradeButton.Bind(Button.ForegroundProperty, tradeButton.GetResourceObservable("TextWhite"));
            tradeButton.Bind(ContentControl.ContentProperty, new Binding("ButtonText"));
            // Unlike the other colors, the button brush comes from the item itself rather than
            // from resources, so each row can color its own button.
            tradeButton.Bind(Button.BackgroundProperty, new Binding("ButtonBackground"));
            tradeButton.Bind(Button.CommandProperty, new Binding("TradeCommand"));
            // An empty Binding resolves to the data context itself, so TradeCommand receives the
            // whole offer item as its parameter.
            tradeButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(tradeButton);

            // The card is the root of the row, and every binding above resolves against the
            // DataContext it inherits from its host.
            return card;
        }
    }
}
