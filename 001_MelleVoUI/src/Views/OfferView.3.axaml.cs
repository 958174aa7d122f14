using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MelleVo.Core.ViewModels;
using System;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views
{
    public partial class OfferView : UserControl
    {
        /// <summary>
        /// Data for each flying symbol in the shake system.
        /// </summary>
        private class SymbolData
        {
            public Avalonia.Controls.TextBlock? Element { get; set; }
            public double OriginX { get; set; }
            public double OriginY { get; set; }
            public double TargetX { get; set; }
            public double TargetY { get; set; }
            public double ShakeAngle { get; set; }
            public double ShakeSpeed { get; set; }
            public int ShakeRepeats { get; set; }
            public double CrackleMin { get; set; }
            public double ExplodeSpeed { get; set; }
            public double SpinRate { get; set; }
            public double CurrentAngle { get; set; }
        }

        /// <summary>
        /// Async void is the only option for this override, so every await sits inside the try
        /// below; an escaped exception would go to the dispatcher rather than a caller.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            try
            {
                // The event is static and holds this view; removing first keeps a single handler
                // when the view is attached again.
                MelleVo.Core.ViewModels.OfferViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
                MelleVo.Core.ViewModels.OfferViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;

                // Handlers are only added when _viewModel is already set; if it is null here, no
                // property changes reach this view.
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                }
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                }
                ThemeService.OnThemeChanged -= OnThemeChanged;
                ThemeService.OnThemeChanged += OnThemeChanged;

                // Find the themed containers
                _rootGrid = this.FindControl<Grid>("RootGrid");
                // FindControl returns null for names missing from the markup, so any of these
                // fields may be null.
                _mainContentGrid = this.FindControl<Grid>("MainContentGrid");
                _headerBorder = this.FindControl<Border>("HeaderBorder");
                _titleText = this.FindControl<TextBlock>("TitleText");
                _filterBarBorder = this.FindControl<Border>("FilterBarBorder");
                _searchBox = this.FindControl<TextBox>("SearchBox");
                _offersListBorder = this.FindControl<Border>("OffersListBorder");
                _statusBarBorder = this.FindControl<Border>("StatusBarBorder");
                _createOfferDialogBorder = this.FindControl<Border>("CreateOfferDialogBorder");
                _buyDialogBorder = this.FindControl<Border>("BuyDialogBorder");
                _depositDialogBorder = this.FindControl<Border>("DepositDialogBorder");

                ApplyThemeStyles();
                
                // Nothing is loaded unless DataContext is an OfferViewModel.
                if (DataContext is OfferViewModel vm)
                {
                    await vm.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OFFERVIEW] Attach failed (page degraded, app kept alive): {ex}");
            }
        }
    }
}
