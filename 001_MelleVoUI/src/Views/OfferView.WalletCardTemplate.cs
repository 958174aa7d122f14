/*
 * Builds in code the visual tree for one wallet card in the offer wallet list, and returns a
 * Button whose data context is a wallet item. Bindings read the item's IsSelected, SelectCommand,
 * Name, ShortAddress, UsdcCaption, UsdcAmountText, HasOffer and IxlazaOfferedText, so one template
 * serves every wallet. The owning OfferView comes from the service provider's root object, and its
 * click handler is attached to each card. Inside the card, a clipping Panel layers a ripple
 * ellipse, a selection bar and the text content in that order. Most colours come from dynamic
 * resources so that they follow theme changes.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace MelleVo.UI.Views;

public partial class OfferView : UserControl
{
    // Item template for a wallet card in the offer wallet list.
    private partial class OfferViewBuilder
    {
        public static object BuildOfferTree(IServiceProvider serviceProvider)
        {
            // The provider must supply an IRootObjectProvider whose root is an OfferView;
            // otherwise the casts or the property access throw while the tree is being built.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var root = (OfferView)rootProvider.RootObject;

            var card = new Button();
            card.Classes.Add("walletCard");
            // BindClass adds the "selected" style class while IsSelected is true and removes it
            // when it is false, so card styles can react to the selection.
            card.BindClass("selected", new Binding("IsSelected"), null);
            card.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            // An empty Binding passes the data context itself, the wallet item, as the command
            // parameter.
            card.Bind(Button.CommandParameterProperty, new Binding());
            // Click is handled in addition to SelectCommand: the command selects the wallet, the
            // handler plays the ripple on the card's "puddle" ellipse.
            card.AddHandler(Button.ClickEvent, root.WalletCard_Click,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            // ClipToBounds keeps the puddle ellipse, and any transform later applied to it, inside
            // the card. MinWidth gives the card a floor width of 184.
            var body = new Panel
            {
                ClipToBounds = true,
                MinWidth = 184
            };
            card.Content = body;

            // The ellipse is added first, so it draws beneath the bar and the text. Turning off
            // hit testing lets presses pass through to the button, and the centred origin makes a
            // scale transform grow from the middle.
            var puddle = new Ellipse
            {
                Width = 26,
                Height = 26,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
            };
            // The "puddle" class lets styles target this ellipse.
            puddle.Classes.Add("puddle");
            puddle.Bind(Shape.FillProperty, new DynamicResourceExtension("AccentColor"));
            body.Children.Add(puddle);

            // Panel children all fill the card, so a width of 3 with left alignment gives a thin
            // strip on the left edge, rounded only on that side. It is visible only while
            // IsSelected is true.
            var selectionBar = new Border
            {
                Width = 3,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(10, 0, 0, 10)
            };
            selectionBar.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            // The relative points (0,0) to (0,1) run the gradient from top to bottom. Its two
            // colours are fixed literals, not resources, so they do not change with the theme.
            var barBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
            };
            barBrush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0xFF00E5D0), Offset = 0 });
            barBrush.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0xFF9B7DFF), Offset = 1 });
            selectionBar.Background = barBrush;
            body.Children.Add(selectionBar);

            // The content panel is added last, so it draws above the puddle and the bar.
            var content = new StackPanel
            {
                Margin = new Thickness(16, 11, 14, 12),
                Spacing = 6
            };
            body.Children.Add(content);

            // The star column gives the name all remaining width, so a long name is trimmed with
            // an ellipsis before it can push out the badge in the Auto column.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            content.Children.Add(header);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            header.Children.Add(nameText);

            var activeBadge = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the Auto column, which sizes the badge to its text.
            Grid.SetColumn(activeBadge, 1);
            activeBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            activeBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TintPanelAlt"));
            var activeText = new TextBlock
            {
                Text = "ACTIVE",
                FontSize = 8,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 1.1
            };
            activeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentColor"));
            activeBadge.Child = activeText;
            header.Children.Add(activeBadge);

            // A monospace family keeps the characters of the short address evenly spaced.
            var addressText = new TextBlock
            {
                FontSize = 10,
                FontFamily = new FontFamily("Consolas,monospace")
            };
            addressText.Bind(TextBlock.TextProperty, new Binding("ShortAddress"));
            addressText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentColor"));
            content.Children.Add(addressText);

            var balancePanel = new StackPanel
            {
                Spacing = 1,
                Margin = new Thickness(0, 3, 0, 0)
            };
            content.Children.Add(balancePanel);

            var usdcCaption = new TextBlock();
            // The text's look comes from the shared "microLabel" style class, not from local
            // properties.
            usdcCaption.Classes.Add("microLabel");
            usdcCaption.Bind(TextBlock.TextProperty, new Binding("UsdcCaption"));
            balancePanel.Children.Add(usdcCaption);

            var amountRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            balancePanel.Children.Add(amountRow);

            var amountText = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.Bold
            };
            amountText.Bind(TextBlock.TextProperty, new Binding("UsdcAmountText"));
            amountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentColor"));
            amountRow.Children.Add(amountText);

            // Bottom alignment plus a 3-pixel bottom margin sets the small "USDC" label near the
            // baseline of the 18-point amount beside it.
            var unitText = new TextBlock
            {
                Text = "USDC",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 0.8,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 3)
            };
            unitText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentColor"));
            amountRow.Children.Add(unitText);

            // The badge is shown only when HasOffer is true. Left alignment makes it shrink to its
            // content instead of stretching across the StackPanel's width.
            var offerBadge = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 3, 7, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0)
            };
            offerBadge.Bind(Visual.IsVisibleProperty, new Binding("HasOffer"));
            offerBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TintWarn"));
            offerBadge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("TintWarnEdge"));
            content.Children.Add(offerBadge);

            var offerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            offerBadge.Child = offerRow;

            var offerMarker = new TextBlock
            {
                Text = "◆",
                FontSize = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            offerMarker.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("NeonGold"));
            offerRow.Children.Add(offerMarker);

            var offeredText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            offeredText.Bind(TextBlock.TextProperty, new Binding("IxlazaOfferedText"));
            offeredText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("NeonGold"));
            offerRow.Children.Add(offeredText);

            // Only the Button is returned; every other element is reached through its Content.
            return card;
        }
    }
}
