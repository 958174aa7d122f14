/*
 * Paints the address book view's root grid background to match the active theme. The constructor
 * gives the view a new AddressBookViewModel and subscribes ApplyThemeStyles to
 * ThemeService.OnThemeChanged. Attaching to the visual tree finds the grid and applies the theme
 * once, and detaching removes the handler. ApplyThemeStyles queues its work on the UI thread and
 * picks a brush by checking theme flags in a fixed order.
 */
using Avalonia;
using Avalonia.Controls;
using MelleVo.UI.Services;
using MelleVo.UI.Views;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Markup;

namespace MelleVo.UI.Views
{
    public partial class AddressBookView : UserControl
    {
        /// <summary>
        /// Stays null until OnAttachedToVisualTree runs, so theme events that arrive before then
        /// change nothing.
        /// </summary>
        private Grid? _rootGrid;
        public AddressBookView()
        {
            InitializeComponent();

            DataContext = new AddressBookViewModel();

            // Subscribe to theme changes
            ThemeService.OnThemeChanged += ApplyThemeStyles;
        }

        /// <summary>
        /// Removing the handler stops the static event from holding a reference to this view after
        /// it leaves the tree.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribe from theme changes
            ThemeService.OnThemeChanged -= ApplyThemeStyles;
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The XAML must name the grid RootGrid; if no such grid is found, the field stays null
            // and styling is skipped.
            _rootGrid = this.FindControl<Grid>("RootGrid");
            ApplyThemeStyles();
        }

        /// <summary>
        /// Posting lets the theme event fire from any thread while the brush is still set on the UI
        /// thread, after the current work finishes.
        /// </summary>
        private void ApplyThemeStyles()
        {
            // Use Dispatcher to ensure we're on UI thread
            Dispatcher.UIThread.Post(() =>
            {
                // This is checked when the queued callback runs, not when it was posted.
                if (_rootGrid == null) return;

                // If more than one flag is true, the first match in the order Crimson Dominion,
                // Quantum Blue, Chrome wins.
                if (ThemeService.Instance.IsCrimsonDominionEnabled)
                {
                    // Crimson Dominion: Dark crimson gradient
                    var gradient = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
                    };
                    // Stops at 0, 0.5 and 1 run along the top-left to bottom-right diagonal set
                    // above.
                    gradient.GradientStops.Add(new GradientStop(Color.Parse("#140505"), 0));
                    gradient.GradientStops.Add(new GradientStop(Color.Parse("#0F0303"), 0.5));
                    gradient.GradientStops.Add(new GradientStop(Color.Parse("#0A0000"), 1));
                    _rootGrid.Background = gradient;
                }
                else if (ThemeService.Instance.IsQuantumBlueEnabled)
                {
                    // Quantum Blue: Dark blue gradient
                    var gradient = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
                    };
                    gradient.GradientStops.Add(new GradientStop(Color.Parse("#001433"), 0));
                    gradient.GradientStops.Add(new GradientStop(Color.Parse("#001829"), 0.5));
                    gradient.GradientStops.Add(new GradientStop(Color.Parse("#000D1A"), 1));
                    _rootGrid.Background = gradient;
                }
                else if (ThemeService.Instance.IsChromeEnabled)
                {
                    // Chrome: No custom background (clears the local value)
                    _rootGrid.ClearValue(Panel.BackgroundProperty);
                }
                else
                {
                    // Default: Fallback dark blue
                    _rootGrid.Background = new SolidColorBrush(Color.Parse("#0A1929"));
                }
            });
        }
    }
}
