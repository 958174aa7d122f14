/*
 * Builds in code the visual tree of one offer card for the mobile swap feed, with every changing
 * value bound to properties of the offer item that becomes the card's DataContext. BuildVisualTree
 * creates a Border holding a two-by-two grid: trader identity at top left, price at top right,
 * availability and limits at bottom left, and the trade button at bottom right. Theme colours go
 * through BindResource, so they follow resource changes instead of being read once. Item bindings
 * only resolve after the returned card receives its DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// Mobile Swap — P2P offer marketplace.
/// Feed view: offers (BUY/SELL) from traders.
/// </summary>
public partial class MobileSwapView : UserControl, IMobileOverlayPage
{
    private partial class XamlBuildClosure
    {
        /// <summary>
        /// Shared by every card this class builds. An immutable brush is never changed, so one
        /// instance can serve many controls at once.
        /// </summary>
        private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF5E7A99);

        /// <summary>
        /// Each call creates a fresh set of controls, so no control or binding is shared between
        /// two cards.
        /// </summary>
        public static object BuildVisualTree(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("OfferCard");
            card.Classes.Add("rise");
            // The "mine" class is present only while the item's IsMyOffer is true. Styles that
            // target OfferCard.mine can then restyle the user's own offers without any code here.
            card.BindClass("mine", new Binding("IsMyOffer"), null);

            // Row 0 holds the trader and the price, and row 1 holds availability and the button.
            // Column 0 (*) takes whatever width is left after column 1 (Auto) has sized to the
            // price and button. A long name or limits text therefore narrows the left column
            // rather than pushing the button off the card.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            card.Child = grid;

            // Trader: avatar, name, verified badge, trade count
            var traderPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(traderPanel, 0);
            Grid.SetColumn(traderPanel, 0);
            grid.Children.Add(traderPanel);

            var avatar = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17)
            };
            // Bound rather than set from a one-time lookup, so the avatar background updates when
            // the AccentSurface resource changes.
            BindResource(avatar, Border.BackgroundProperty, "AccentSurface");
            var avatarGlyph = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                FontWeight = FontWeight.Bold
            };
            BindResource(avatarGlyph, TextBlock.ForegroundProperty, "AccentPrimary");
            // The glyph is fixed text and is not bound, so every trader gets the same avatar.
            avatarGlyph.Text = "◈";
            avatar.Child = avatarGlyph;
            traderPanel.Children.Add(avatar);

            var infoPanel = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            traderPanel.Children.Add(infoPanel);

            var nameRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            infoPanel.Children.Add(nameRow);

            var traderName = new TextBlock
            {
                FontSize = 13.5,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFE8F4FF)
            };
            traderName.Bind(TextBlock.TextProperty, new Binding("TraderName"));
            nameRow.Children.Add(traderName);

            var verifiedBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0x26F59E0B),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(5, 1.5, 5, 1.5),
                VerticalAlignment = VerticalAlignment.Center
            };
            // When IsVerified is false the badge is invisible and takes no layout space, so the
            // name row shrinks to just the name.
            verifiedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsVerified"));
            nameRow.Children.Add(verifiedBadge);

            var badgeContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3
            };
            verifiedBadge.Child = badgeContent;

            var checkIcon = new Avalonia.Controls.Shapes.Path
            {
                Width = 8,
                Height = 8,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(checkIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "NeonGold");
            // The path is parsed once per card. Stretch.Uniform scales its coordinates to fit the
            // 8x8 box while keeping the aspect ratio.
            checkIcon.Data = Geometry.Parse("M21,7L9,19L3.5,13.5L4.91,12.09L9,16.17L19.59,5.59L21,7Z");
            badgeContent.Children.Add(checkIcon);

            var verifiedText = new TextBlock
            {
                Text = "VERIFIED",
                FontSize = 8,
                FontWeight = FontWeight.Bold
            };
            BindResource(verifiedText, TextBlock.ForegroundProperty, "NeonGold");
            verifiedText.VerticalAlignment = VerticalAlignment.Center;
            badgeContent.Children.Add(verifiedText);

            var tradeCount = new TextBlock
            {
                FontSize = 10.5,
                Foreground = MutedBrush
            };
            // A TradeCount of 42 renders as "42 trades · USDC".
            tradeCount.Bind(TextBlock.TextProperty, new Binding("TradeCount") { StringFormat = "{0} trades · USDC" });
            infoPanel.Children.Add(tradeCount);

            // Price per token
            var pricePanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            Grid.SetRow(pricePanel, 0);
            Grid.SetColumn(pricePanel, 1);
            grid.Children.Add(pricePanel);

            var priceRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            pricePanel.Children.Add(priceRow);

            var price = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeight.Bold
            };
            price.Classes.Add("Mono");
            BindResource(price, TextBlock.ForegroundProperty, "AccentPrimary");
            // N4 always shows four decimals: 0.5 becomes "0.5000" and 1234.5 becomes "1,234.5000"
            // in an en-US culture. The separators follow the current culture.
            price.Bind(TextBlock.TextProperty, new Binding("Price") { StringFormat = "{0:N4}" });
            priceRow.Children.Add(price);

            var priceUnit = new TextBlock
            {
                FontSize = 10.5,
                Foreground = MutedBrush,
                Text = "USDC",
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2.5)
            };
            priceUnit.Classes.Add("Mono");
            priceRow.Children.Add(priceUnit);

            pricePanel.Children.Add(new TextBlock
            {
                FontSize = 9.5,
                Foreground = MutedBrush,
                Text = "per IXLAZA",
                HorizontalAlignment = HorizontalAlignment.Right
            });

            // Availability and limits
            var availabilityPanel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 12, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(availabilityPanel, 1);
            Grid.SetColumn(availabilityPanel, 0);
            grid.Children.Add(availabilityPanel);

            var availableRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            availabilityPanel.Children.Add(availableRow);

            availableRow.Children.Add(new TextBlock
            {
                FontSize = 10.5,
                Foreground = MutedBrush,
                Text = "Available"
            });

            var available = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFBFD8F2)
            };
            available.Classes.Add("Mono");
            // N2 with the unit appended, so 1500 renders as "1,500.00 IXLAZA" in an en-US culture.
            available.Bind(TextBlock.TextProperty, new Binding("Available") { StringFormat = "{0:N2} IXLAZA" });
            availableRow.Children.Add(available);

            var limits = new TextBlock
            {
                FontSize = 10,
                Foreground = MutedBrush
            };
            limits.Bind(TextBlock.TextProperty, new Binding("Limits"));
            // When column 0 is narrower than the text, the limits line is cut with an ellipsis
            // instead of wrapping and growing the row.
            limits.TextTrimming = TextTrimming.CharacterEllipsis;
            availabilityPanel.Children.Add(limits);

            // Trade button
            var tradeButton = new Button
            {
                MinHeight = 46,
                MinWidth = 104,
                Margin = new Thickness(12, 12, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderThickness = new Thickness(0),
                Foreground = new ImmutableSolidColorBrush(0xFF04121C)
            };
            tradeButton.Classes.Add("Sea");
            Grid.SetRow(tradeButton, 1);
            Grid.SetColumn(tradeButton, 1);
            // A binding set on the control takes priority over style setters. The per-item
            // ButtonBackground therefore wins over any background the Sea class style may supply.
            tradeButton.Bind(Button.BackgroundProperty, new Binding("ButtonBackground"));
            tradeButton.Bind(Button.CommandProperty, new Binding("TradeCommand"));
            // An empty Binding yields the DataContext itself, so the command receives the offer
            // this card shows as its parameter.
            tradeButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(tradeButton);

            var buttonText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold
            };
            // The label comes from the item, so the same button can read differently per offer,
            // for example depending on whether it is a buy or sell offer.
            buttonText.Bind(TextBlock.TextProperty, new Binding("ButtonText"));
            tradeButton.Content = buttonText;

            // The Border is the root the caller receives. Until it is attached to a tree and given
            // an offer as DataContext, its item bindings show nothing and its resource bindings
            // have no value.
            return card;
        }

        /// <summary>
        /// GetResourceObservable produces the value found for the key from the control's position
        /// in the tree. It emits again when that value changes or the control is attached
        /// elsewhere, and the binding pushes each new value into the property.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));
    }
}
