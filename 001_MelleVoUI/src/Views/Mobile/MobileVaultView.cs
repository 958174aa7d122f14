/*
 * Builds a vault card for the mobile view and starts the view model's loading when the view
 * appears. Attaching the view to the visual tree calls the view model's InitializeAsync and logs
 * any failure. The nested builder assembles a bordered card in code: a header with amount and
 * status, a progress bar, and a footer with time remaining and incentive text. Each text and value
 * is bound by property name to whatever data context the card inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using MelleVo.UI.ViewModels;
using MelleVo.Core.Services;

namespace MelleVo.UI.Views.Mobile;

public partial class MobileVaultView : UserControl, IMobileOverlayPage
{
    /// <summary>
    /// Being async void, this override cannot be awaited by its caller, so the try block is the
    /// only place initialization errors are handled.
    /// </summary>
    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // The base attach runs first, so the control is fully in the tree before the view model
        // starts loading.
        base.OnAttachedToVisualTree(e);
        try
        {
            // With no view model set, attaching does nothing beyond the base behaviour.
            if (viewModel != null)
                await viewModel.InitializeAsync();
        }
        catch (Exception ex)
        {
            // The error is logged under the VAULT tag and not rethrown, so the view stays shown.
            LogService.Instance.LogError("VAULT", "MobileVaultView initialize failed", ex);
        }
    }

    private class XamlClosure
    {
        /// <summary>
        /// The bindings below have no explicit source, so they resolve against the card's inherited
        /// DataContext, such as the item it is templated for.
        /// </summary>
        public static object BuildVaultView(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0A1420),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(1),
                BorderBrush = new ImmutableSolidColorBrush(0xFF1F2F45)
            };

            var content = new StackPanel { Spacing = 8 };
            card.Child = content;

            // The status column sizes to its text while the amount takes all remaining width.
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            content.Children.Add(headerGrid);

            var amountText = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFE8F4FF),
                FontFamily = new FontFamily("Consolas,Monospace,monospace")
            };
            Grid.SetColumn(amountText, 0);
            // For example, 1234.5 shows as "1,234.50 IXLAZA" under a culture that groups with
            // commas.
            amountText.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:N2} IXLAZA" });
            headerGrid.Children.Add(amountText);

            var statusText = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusText, 1);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // The text colour comes from StatusColor, so color and label change together.
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusColor"));
            headerGrid.Children.Add(statusText);

            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Foreground = new ImmutableSolidColorBrush(0xFF00D4FF),
                Background = new ImmutableSolidColorBrush(0xFF16233A)
            };
            // With the range 0 to 100, ProgressPercent is read as a percentage: 42 fills 42
            // percent of the bar.
            progress.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
            content.Children.Add(progress);

            // The footer uses the same layout, with the incentive text right-aligned by its Auto
            // column.
            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            content.Children.Add(footerGrid);

            var timeText = new TextBlock
            {
                FontSize = 11.5,
                Foreground = new ImmutableSolidColorBrush(0xFF9DB8D6)
            };
            Grid.SetColumn(timeText, 0);
            timeText.Bind(TextBlock.TextProperty, new Binding("TimeRemainingText"));
            footerGrid.Children.Add(timeText);

            var incentiveText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFF00FFC8)
            };
            Grid.SetColumn(incentiveText, 1);
            incentiveText.Bind(TextBlock.TextProperty, new Binding("IncentiveText"));
            footerGrid.Children.Add(incentiveText);

            return card;
        }
    }
}
