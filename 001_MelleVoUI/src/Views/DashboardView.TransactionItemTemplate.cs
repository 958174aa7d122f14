using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace MelleVo.UI.Views
{
    public partial class DashboardView : UserControl
    {
#if DUPLICATE // Left out: DashboardView.axaml.cs holds the constructor built, which also sets the view model.
        public DashboardView()
        {
            InitializeComponent();
        }
#endif

        public string? PreloadedAddress    { get; set; }
        public string? PreloadedFingerprint { get; set; }

        // Item template of the transaction list.
        private static class TransactionItemTemplate
        {
            /// <summary>
            /// Builds one transaction card bound to the item's DataContext. The serviceProvider is
            /// needed only to resolve the converter resources by key.
            /// </summary>
            public static object BuildContent(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    Padding = new Thickness(15, 14, 15, 14),
                    Margin = new Thickness(0, 0, 0, 10),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1)
                };
                // Dynamic resources let the card recolour when the theme resources change, without
                // rebuilding it.
                card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardDark"));
                card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentColor"));

                // The columns are icon, then details taking the remaining width, then the amount
                // pinned to the right.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                card.Child = grid;

                // Round icon showing the transaction type.
                var iconBorder = new Border
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(22),
                    Margin = new Thickness(0, 0, 15, 0),
                    BorderThickness = new Thickness(0)
                };
                Grid.SetColumn(iconBorder, 0);
                grid.Children.Add(iconBorder);

                var iconBackground = new SolidColorBrush { Opacity = 0.15 };
                // A brush is not a control, so iconBorder is passed as the anchor that supplies
                // the item DataContext for the binding. Opacity 0.15 turns the type colour into a
                // faint tint behind the full-strength glyph.
                iconBackground.Bind(SolidColorBrush.ColorProperty, TypeBinding("TxAmountColorConverter", serviceProvider), iconBorder);
                iconBorder.Background = iconBackground;

                var iconText = new TextBlock
                {
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                iconText.Bind(TextBlock.TextProperty, TypeBinding("TxTypeIconConverter", serviceProvider));
                var iconForeground = new SolidColorBrush();
                // Same type colour as the icon background, but at full opacity. It is anchored to
                // iconText for the same DataContext reason.
                iconForeground.Bind(SolidColorBrush.ColorProperty, TypeBinding("TxAmountColorConverter", serviceProvider), iconText);
                iconText.Foreground = iconForeground;
                iconBorder.Child = iconText;

                // Type, time and hash.
                var details = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 3
                };
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                var typeText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.Bold
                };
                typeText.Bind(TextBlock.TextProperty, TypeBinding("TxTypeLocalizedConverter", serviceProvider));
                typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextWhite"));
                details.Children.Add(typeText);

                var meta = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                details.Children.Add(meta);

                var timestampText = new TextBlock { FontSize = 11 };
                // The month name follows the current culture. The year is never shown.
                timestampText.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:MMM dd, HH:mm}" });
                timestampText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                meta.Children.Add(timestampText);

                var separatorText = new TextBlock
                {
                    Text = "•",
                    FontSize = 11
                };
                separatorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                meta.Children.Add(separatorText);

                // The 120 px cap with ellipsis is what shortens long hashes. The full TxHash is
                // still the bound value.
                var hashText = new TextBlock
                {
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 120
                };
                hashText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryColor"));
                hashText.Bind(TextBlock.TextProperty, new Binding("TxHash"));
                meta.Children.Add(hashText);

                // Amount and status.
                var amountPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(amountPanel, 2);
                grid.Children.Add(amountPanel);

                var amountText = new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // N4 gives four decimals with the culture's group separator, e.g. 1234.5 shows as
                // "1,234.5000 IXLAZA" in an English culture.
                amountText.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:N4} IXLAZA" });
                var amountForeground = new SolidColorBrush();
                // The amount uses the same type colour as the icon, so both always match for a
                // given transaction type.
                amountForeground.Bind(SolidColorBrush.ColorProperty, TypeBinding("TxAmountColorConverter", serviceProvider), amountText);
                amountText.Foreground = amountForeground;
                amountPanel.Children.Add(amountText);

                var statusText = new TextBlock
                {
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                // Reads from the ItemsControl's DataContext, not from the transaction item. Every
                // card therefore shows the same localized "completed" label.
                statusText.Bind(TextBlock.TextProperty, new Binding("DataContext.LocalizedCompleted")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessGreen"));
                amountPanel.Children.Add(statusText);

                return card;
            }

            private static Binding TypeBinding(string converterKey, IServiceProvider serviceProvider)
            {
                return new Binding("Type")
                {
                    Converter = (IValueConverter)new StaticResourceExtension(converterKey).ProvideValue(serviceProvider)
                };
            }
        }
    }
}
