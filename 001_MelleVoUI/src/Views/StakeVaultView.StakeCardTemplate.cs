/*
 * Builds in code the visual tree for one stake card: an outer Border holding a vertical StackPanel
 * of rows for amount and status, location, time remaining, a progress bar with overlaid text, an
 * incentive line and a short UTXO hash. Item data arrives only through Bindings by property name,
 * resolved against whatever DataContext the card inherits once it is hosted. Brushes come from
 * named resources through GetResourceObservable. Each call creates new controls and returns the
 * outer Border, so every displayed item gets its own tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace MelleVo.UI.Views
{
    public partial class StakeVaultView : UserControl
    {
        private partial class XamlClosure
        {
            /// <summary>
            /// Nothing is cached between calls, so changing one card's controls never touches
            /// another. The bound names are plain strings, so renaming a property on the data
            /// object breaks its binding at runtime rather than at compile time.
            /// </summary>
            public static object BuildContent(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 8),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1)
                };
                // GetResourceObservable looks the key up through the control's ancestors and the
                // application resources. It yields a value once the card is attached to a tree and
                // pushes new values if the resource changes. The card is not attached yet, so the
                // brush arrives later.
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardDark"));
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderColor"));

                var content = new StackPanel();
                card.Child = content;

                // Header: icon, amount and status badge
                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                // Children stack top to bottom in the order they are added here, so moving an Add
                // call moves that row on the card.
                content.Children.Add(header);

                var headerIcon = new TextBlock
                {
                    Text = "◈",
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                headerIcon.Bind(TextBlock.ForegroundProperty, headerIcon.GetResourceObservable("PrimaryColor"));
                header.Children.Add(headerIcon);

                var amountText = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // N2 formats with the current culture and rounds to two decimals. For example,
                // 1234.567 shows as "1,234.57 IXLAZA" under en-US, and group and decimal separators
                // differ elsewhere.
                amountText.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:N2} IXLAZA" });
                amountText.Bind(TextBlock.ForegroundProperty, amountText.GetResourceObservable("TextWhite"));
                header.Children.Add(amountText);

                // This background is a fixed brush rather than a resource lookup, so it does not
                // follow resource changes the way the card and text brushes do.
                var statusBadge = new Border
                {
                    Padding = new Thickness(8, 3, 8, 3),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(12, 0, 0, 0),
                    Background = new ImmutableSolidColorBrush(0x1AFFCC00),
                    VerticalAlignment = VerticalAlignment.Center
                };
                header.Children.Add(statusBadge);

                var statusText = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.Bold
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                // The foreground comes from the item itself rather than from a resource, so each
                // stake can color its badge text differently. StatusColor must therefore yield a
                // value that Foreground accepts, such as an IBrush.
                statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusColor"));
                statusBadge.Child = statusText;

                // Location row
                var locationRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                content.Children.Add(locationRow);

                var locationIcon = new TextBlock
                {
                    Text = "📍",
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                locationIcon.Bind(TextBlock.ForegroundProperty, locationIcon.GetResourceObservable("PrimaryColor"));
                locationRow.Children.Add(locationIcon);

                // The prefix, the owner and the closing parenthesis are three separate TextBlocks.
                // Only the owner is trimmed, so the parenthesis stays visible however long
                // OwnerAddress is.
                var locationPrefix = new TextBlock
                {
                    Text = "Quantum Ark (",
                    FontSize = 10
                };
                locationPrefix.Bind(TextBlock.ForegroundProperty, locationPrefix.GetResourceObservable("PrimaryColor"));
                locationRow.Children.Add(locationPrefix);

                // With MaxWidth 200 and CharacterEllipsis, an owner string wider than 200 units is
                // cut and ends in an ellipsis. This keeps the location row from stretching the
                // card.
                var ownerText = new TextBlock
                {
                    FontSize = 10,
                    MaxWidth = 200,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ownerText.Bind(TextBlock.TextProperty, new Binding("OwnerAddress"));
                ownerText.Bind(TextBlock.ForegroundProperty, ownerText.GetResourceObservable("PrimaryColor"));
                locationRow.Children.Add(ownerText);

                var locationSuffix = new TextBlock
                {
                    Text = ")",
                    FontSize = 10
                };
                locationSuffix.Bind(TextBlock.ForegroundProperty, locationSuffix.GetResourceObservable("PrimaryColor"));
                locationRow.Children.Add(locationSuffix);

                // Time remaining row
                var timeRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                // Bottom margins space the rows: 6 under the header, 4 under location, and 8 under
                // the time row and the progress grid.
                content.Children.Add(timeRow);

                var timeIcon = new TextBlock
                {
                    Text = "⏳",
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                timeIcon.Bind(TextBlock.ForegroundProperty, timeIcon.GetResourceObservable("SuccessGreen"));
                timeRow.Children.Add(timeIcon);

                var timeText = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.Bold
                };
                timeText.Bind(TextBlock.TextProperty, new Binding("TimeRemainingText"));
                timeText.Bind(TextBlock.ForegroundProperty, timeText.GetResourceObservable("SuccessGreen"));
                timeRow.Children.Add(timeText);

                // Progress
                var progressGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 8)
                };
                content.Children.Add(progressGrid);

                // With Minimum 0 and Maximum 100, ProgressPercent is read as a percentage: a value
                // of 25 fills a quarter of the bar's width.
                var progressBar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Height = 20,
                    CornerRadius = new CornerRadius(4)
                };
                progressBar.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
                progressBar.Bind(ProgressBar.BackgroundProperty, progressBar.GetResourceObservable("CardDark"));
                progressBar.Bind(ProgressBar.ForegroundProperty, progressBar.GetResourceObservable("PrimaryColor"));
                progressGrid.Children.Add(progressBar);

                // Center alignment places the label in the middle of the 20-high bar regardless of
                // the fill level. Its TextWhite foreground is drawn against both the PrimaryColor
                // fill and the CardDark track.
                var progressText = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
                progressText.Bind(TextBlock.ForegroundProperty, progressText.GetResourceObservable("TextWhite"));
                progressGrid.Children.Add(progressText);

                // Incentive
                var incentiveText = new TextBlock
                {
                    FontSize = 11
                };
                incentiveText.Bind(TextBlock.TextProperty, new Binding("IncentiveText"));
                incentiveText.Bind(TextBlock.ForegroundProperty, incentiveText.GetResourceObservable("WarningYellow"));
                // Added directly to the content panel without its own margin, so the 8 below the
                // progress grid and the 4 above the UTXO row set its spacing.
                content.Children.Add(incentiveText);

                // UTXO row
                var utxoRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                content.Children.Add(utxoRow);

                var utxoLabel = new TextBlock
                {
                    Text = "UTXO: ",
                    FontSize = 9
                };
                utxoLabel.Bind(TextBlock.ForegroundProperty, utxoLabel.GetResourceObservable("TextMuted"));
                utxoRow.Children.Add(utxoLabel);

                var utxoHash = new TextBlock
                {
                    FontSize = 9
                };
                // No MaxWidth or trimming is applied here, so ShortUtxoHash is shown exactly as
                // provided and any shortening must already be done in that value.
                utxoHash.Bind(TextBlock.TextProperty, new Binding("ShortUtxoHash"));
                utxoHash.Bind(TextBlock.ForegroundProperty, utxoHash.GetResourceObservable("TextMuted"));
                utxoRow.Children.Add(utxoHash);

                // The Border is the root that the caller places into the view; all rows hang
                // beneath it through card.Child.
                return card;
            }
        }
    }
}
