/*
 * Code-behind for an Avalonia offers screen that wires a view model, builder-made item templates
 * and a set of overlay dialogs. The constructor sets up templates and lifetime hooks; an Esc key
 * handler on the window closes the last open overlay in the `_overlays` table unless a buy,
 * withdraw or animation is in progress. View-model property changes drive the wallet strip reveal,
 * deposit QR image, deposit confirmation animation and swap animation. Theme methods recolour
 * cached element references, and teardown removes handlers from static events so they don't hold
 * the view.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Services;
using MelleVo.UI.Security;

namespace MelleVo.UI.Views
{
    public partial class OfferView : UserControl
    {
        /// <summary>
        /// Created in the constructor and also set as DataContext, so bindings and code-behind read
        /// the same instance.
        /// </summary>
        private OfferViewModel _viewModel;
        /// <summary>
        /// Theme targets: every theme method null-checks each of these, so an unset reference is
        /// skipped rather than failing.
        /// </summary>
        private Grid? _rootGrid;
        private Grid? _mainContentGrid;
        private Border? _headerBorder;
        private TextBlock? _titleText;
        private Border? _filterBarBorder;
        private TextBox? _searchBox;
        private Border? _offersListBorder;
        private Border? _statusBarBorder;
        private Border? _createOfferDialogBorder;
        private Border? _buyDialogBorder;
        private Border? _depositDialogBorder;
        /// <summary>
        /// Read both to block Esc-to-close and to stop a second deposit confirmation animation from
        /// starting while one runs.
        /// </summary>
        private bool _quantumAnimationRunning;
        /// <summary>
        /// Remembers the exact TopLevel that received the key handler so unload removes it from
        /// that same host.
        /// </summary>
        private TopLevel? _escHost;
        /// <summary>
        /// Gate that keeps the swap animation from restarting while the success modal is already
        /// animating.
        /// </summary>
        private bool _swapAnimationRunning;

        /// <summary>Restart the wallet strip reveal animation.</summary>
        private void PlayWalletStripReveal()
        {
            // Deferred to the UI thread so it is safe to call from property-change callbacks on
            // any thread.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Looked up by name each time; a strip that isn't in the tree yet just ends
                    // the call.
                    var strip = this.FindControl<ItemsControl>("WalletStrip");
                    if (strip is null) return;
                    // Removing the class and re-adding it in a later Render-priority job puts the
                    // two changes in separate dispatcher jobs, so the class-triggered animation
                    // starts over instead of seeing no change.
                    strip.Classes.Remove("reveal");
                    Dispatcher.UIThread.Post(() => strip.Classes.Add("reveal"), DispatcherPriority.Render);
                }
                catch { }
            });
        }

        /// <summary>Play the ripple splash on the clicked wallet card.</summary>
        private void WalletCard_Click(object? sender, RoutedEventArgs e)
        {
            // Visual effects only, so any failure is swallowed rather than interrupting the click.
            try
            {
                if (sender is not Button b) return;
                // Takes the first Ellipse with the "puddle" class among the button's visual
                // descendants; buttons without one do nothing.
                var ripple = b.GetVisualDescendants()
                    .OfType<Ellipse>()
                    .FirstOrDefault(el => el.Classes.Contains("puddle"));
                if (ripple is null) return;
                // Same remove-then-post-add pattern as the strip reveal, so repeated clicks replay
                // the splash.
                ripple.Classes.Remove("splash");
                Dispatcher.UIThread.Post(() => ripple.Classes.Add("splash"), DispatcherPriority.Render);
            }
            catch { }
        }

        public OfferView()
        {
            InitializeComponent();
            
            // Each view owns a fresh view model; nothing here shares it with other views.
            _viewModel = new OfferViewModel();
            DataContext = _viewModel;

            // Wallet cards and offer rows are built by OfferViewBuilder, with this view as their root.
            var builderContext = new BuilderContext(this);
            // The wrap panel and both item templates share one BuilderContext, so every builder
            // call gets the same view as its root.
            WalletStrip.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)OfferViewBuilder.CreateWrapPanel(builderContext));
            // The item argument is ignored and the second argument enables recycling, so each
            // container gets a tree of the same shape from the builder.
            WalletStrip.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)OfferViewBuilder.BuildOfferTree(builderContext), true);
            OffersList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)OfferViewBuilder.BuildContent(builderContext), true);
            
            // Attach Esc-to-close once the visual tree is live (TopLevel.GetTopLevel is null in the ctor).
            Loaded += OnLoadedAttachEsc;
            // Paired with Loaded so the Esc handler's lifetime follows this view's presence in the
            // tree.
            Unloaded += OnUnloadedDetachEsc;

            // Limit the overlay scrollers to their cards' height. Recomputed on load and on size-changed.
            Loaded += (_, _) => ClampOverlayCards();
            // Resizing the view changes card heights, so the scroller caps are recomputed here
            // too.
            SizeChanged += (_, _) => ClampOverlayCards();
        }

        /// <summary>Cap each overlay's scroller to its card's height.</summary>
        private void ClampOverlayCards()
        {
            // Layout tweak only; errors are swallowed so a bad name never breaks load or resize.
            try
            {
                // Each `_overlays` entry names a card Border, a scroller Border and a view-model
                // flag; only the first two are used here.
                foreach (var (card, scroller, _) in _overlays)
                {
                    if (this.FindControl<Border>(card) is not { } c) continue;
                    if (this.FindControl<Border>(scroller) is not { } sc) continue;
                    // Bounds is 0 before layout, so the 80 threshold leaves unmeasured cards
                    // alone; a 300-pixel card gives a scroller MaxHeight of 252.
                    var h = c.Bounds.Height;
                    if (h > 80) sc.MaxHeight = h - 48; // header + button row padding
                }
            }
            catch { }
        }

        // Register the Esc handler on the parent TopLevel and unregister it when this view unloads.
        private void OnLoadedAttachEsc(object? sender, RoutedEventArgs e)
        {
            // Resolved here and not in the constructor because the view only has a TopLevel once
            // it is attached.
            _escHost = TopLevel.GetTopLevel(this);
            // Tunnel plus Bubble with handledEventsToo means the handler runs even when a focused
            // child such as a TextBox has already handled the key.
            _escHost?.AddHandler(
                InputElement.KeyDownEvent,
                OnEscapeCloseOverlay,
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
                handledEventsToo: true);
        }

        private void OnUnloadedDetachEsc(object? sender, RoutedEventArgs e)
        {
            // A null host means nothing was attached, so the call is skipped; clearing the field
            // avoids removing from a stale window later.
            _escHost?.RemoveHandler(InputElement.KeyDownEvent, OnEscapeCloseOverlay);
            _escHost = null;
        }

        /// <summary>
        /// Closes the topmost open overlay when Esc is pressed.
        /// </summary>
        private void OnEscapeCloseOverlay(object? sender, KeyEventArgs e)
        {
            // Every other key passes through untouched and is not marked handled.
            if (e.Key != Key.Escape) return;
            if (_viewModel is null) return;

            // Block Esc-to-close while a quantum mint animation is in flight OR a real
            // operation (buy/withdraw) is processing. Closing the modal mid-burn would
            // orphan backend progress and let a re-launch happen with stale state.
            if (_quantumAnimationRunning || _viewModel.IsProcessingBuy || _viewModel.IsProcessingWithdraw)
            {
                // Esc is swallowed only in effect: it returns without setting Handled, so other
                // handlers still see the key.
                Console.WriteLine("[ESC] ignored — operation in flight (buy/withdraw/animation)");
                return;
            }

            // Scans from the end of `_overlays`, so later entries count as higher; the first open
            // one found is the one closed.
            for (int i = _overlays.Length - 1; i >= 0; i--)
            {
                var (_, scroller, vmFlag) = _overlays[i];
                // Maps the flag name to the live view-model value; an unknown name counts as
                // closed and is skipped.
                bool isOpen = vmFlag switch
                {
                    nameof(OfferViewModel.ShowCreateOfferDialog) => _viewModel.ShowCreateOfferDialog,
                    nameof(OfferViewModel.ShowBuyDialog)         => _viewModel.ShowBuyDialog,
                    nameof(OfferViewModel.ShowDepositDialog)     => _viewModel.ShowDepositDialog,
                    nameof(OfferViewModel.ShowWithdrawDialog)    => _viewModel.ShowWithdrawDialog,
                    _ => false,
                };
                if (!isOpen) continue;

                // Closing is done by clearing the same property that was read, which the bindings
                // then reflect by hiding the overlay.
                switch (vmFlag)
                {
                    case nameof(OfferViewModel.ShowCreateOfferDialog):
                        _viewModel.ShowCreateOfferDialog = false;
                        break;
                    case nameof(OfferViewModel.ShowBuyDialog):
                        _viewModel.ShowBuyDialog = false;
                        break;
                    case nameof(OfferViewModel.ShowDepositDialog):
                        _viewModel.ShowDepositDialog = false;
                        break;
                    case nameof(OfferViewModel.ShowWithdrawDialog):
                        _viewModel.ShowWithdrawDialog = false;
                        break;
                }
                Console.WriteLine("[ESC] closed overlay: " + vmFlag);
                // Marks the key handled after one overlay closes so later handlers don't act on
                // the same Esc.
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Detaching is the point where this view stops listening; without these removals the
        /// static events would keep the view and its view model reachable.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Clean up event handlers to prevent memory leaks
            OfferViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            
            if (_viewModel != null)
            {
                // Guarded because the view model field is only known to be set once the
                // constructor has run.
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            
            // Unsubscribe from theme changes
            ThemeService.OnThemeChanged -= OnThemeChanged;
            
            // Base call comes last so handlers are gone before the control finishes detaching.
            base.OnDetachedFromVisualTree(e);
        }

        private void OnThemeChanged()
        {
            // Simply reapplies whatever theme ThemeService now reports.
            ApplyThemeStyles();
        }

        /// <summary>
        /// async void, so every exception is caught inside; an uncaught one would escape to the
        /// dispatcher rather than to a caller.
        /// </summary>
        private async void OnCopyToClipboardRequested(string text)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // No clipboard on the host (or no host at all) means the request is dropped
                // silently.
                if (topLevel?.Clipboard != null)
                {
                    // Writing goes through ClipboardGuard rather than straight to the platform
                    // clipboard.
                    await ClipboardGuard.SetAndGuardAsync(topLevel.Clipboard, text);
                }
            }
            catch
            {
                // Ignore clipboard errors - non-critical operation
            }
        }

        /// <summary>
        /// Each recognised property is handled and returns early; any other property name falls
        /// through with no effect.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Fires for both expand and collapse; only the transition to false plays the reveal.
            if (e.PropertyName == nameof(OfferViewModel.IsWalletPickerCollapsed))
            {
                // Reveal ripple only on expand, not on Back-to-collapse.
                if (_viewModel?.IsWalletPickerCollapsed == false)
                    PlayWalletStripReveal();
                return;
            }

            if (e.PropertyName == nameof(OfferViewModel.DepositBurnerAddress))
            {
                // A new address means a new QR image; an empty one leaves the current image in
                // place.
                UpdateDepositQrCode();
                return;
            }

            // Reacts only to the flag turning true and only if no confirmation animation is
            // running, so repeated notifications don't stack animations.
            if (e.PropertyName == nameof(OfferViewModel.ShowDepositConfirmation)
                && _viewModel?.ShowDepositConfirmation == true
                && !_quantumAnimationRunning)
            {
                // Async lambda so the 200 ms delay yields the UI thread instead of blocking it.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        var topLevel = TopLevel.GetTopLevel(this);
                        if (topLevel is Avalonia.Controls.Window window)
                        {
                            // A minimized window can't come forward, so it is restored before
                            // activation.
                            if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                                window.WindowState = Avalonia.Controls.WindowState.Normal;
                            // Topmost is set briefly to force the window above others, then
                            // cleared after 200 ms so it doesn't stay pinned.
                            window.Topmost = true;
                            window.Activate();
                            await Task.Delay(200);
                            window.Topmost = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failing to raise the window is logged and not fatal; the animation still
                        // runs below.
                        Console.WriteLine($"[DEPOSIT-ANIM] Could not bring window to front: {ex.Message}");
                    }

                    // Runs after the focus attempt whether or not that succeeded.
                    RunDepositConfirmQuantumAnimation();
                });
                return;
            }

            // Quantum swap animation plays when the success modal opens.
            if (e.PropertyName == nameof(OfferViewModel.ShowQuantumSuccess)
                && _viewModel?.ShowQuantumSuccess == true
                && !_swapAnimationRunning)
            {
                // Posted to the UI thread and the returned task discarded, so this callback
                // returns without waiting for the animation.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _ = PlayQuantumSwapAnimationAsync();
                });
                return;
            }

        }
        
        /// <summary>
        /// Generate QR code for deposit address
        /// </summary>
        private void UpdateDepositQrCode()
        {
            try
            {
                // No view model or an empty address returns early, keeping whatever image was
                // shown before.
                if (_viewModel == null || string.IsNullOrEmpty(_viewModel.DepositBurnerAddress))
                    return;
                
                // The address text itself is the QR payload; nothing is added to it before
                // encoding.
                var solanaPayUri = _viewModel.DepositBurnerAddress;
                
                using var qrGenerator = new QRCoder.QRCodeGenerator();
                // Error correction level M, from QRCoder's QRCodeGenerator.ECCLevel.
                using var qrCodeData = qrGenerator.CreateQrCode(solanaPayUri, QRCoder.QRCodeGenerator.ECCLevel.M);
                using var qrCode = new QRCoder.PngByteQRCode(qrCodeData);
                // Returns PNG-encoded bytes; with 10 pixels per module, a 25-module code becomes
                // 250 pixels square.
                var qrBytes = qrCode.GetGraphic(10); // 10 pixels per module
                
                // Convert to Avalonia Bitmap
                using var stream = new MemoryStream(qrBytes);
                // Decoded from the in-memory PNG and assigned to the named image control.
                var bitmap = new Bitmap(stream);
                
                DepositQrCodeImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                // A generation or decode failure is logged and the previous image stays.
                Console.WriteLine($"[QR] Generation failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Apply selected theme styles (Default or Quantum Blue)
        /// </summary>
        private void ApplyThemeStyles()
        {
            // Quantum Blue is checked first, so if both flags are true it wins over Crimson
            // Dominion; with neither set the default theme applies.
            if (ThemeService.Instance.IsQuantumBlueEnabled)
            {
                ApplyQuantumBlueTheme();
            }
            else if (ThemeService.Instance.IsCrimsonDominionEnabled)
            {
                ApplyCrimsonDominionTheme();
            }
            else
            {
                ApplyDefaultTheme();
            }
        }
        
        /// <summary>
        /// Apply Quantum Blue theme to all UI elements
        /// </summary>
        private void ApplyQuantumBlueTheme()
        {
            // Quantum Blue Color Palette
            var deepSpaceSecondary = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0F1535"));
            // New brushes are built on every call, so reapplying a theme never shares brush
            // instances with an earlier call.
            var quantumCyan = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00D4FF"));
            var quantumGreen = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
            var cardGlow = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1a1f3a"));
            
            // Gradient background for header, filter bar, offers list and status bar
            var blueGradient = new Avalonia.Media.LinearGradientBrush
            {
                StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
                Opacity = 0.15
            };
            // One brush with 0.15 opacity is shared by the header, filter bar, offers list and
            // status bar, giving them the same faint tint.
            blueGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#001a33"), 0));
            blueGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#003366"), 0.5));
            blueGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#001a33"), 1));
            
            // Apply Quantum Blue gradient ONLY to view container
            if (_rootGrid != null)
            {
                // The root grid gets its own full-opacity gradient, separate from the translucent
                // one used on the bars.
                var viewContainerGradient = new Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                    EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative)
                };
                viewContainerGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#001433"), 0));
                viewContainerGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#001829"), 0.5));
                viewContainerGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#000D1A"), 1));
                _rootGrid.Background = viewContainerGradient;
            }
            
            // Header
            if (_headerBorder != null)
            {
                // Each element is set only if its reference is non-null; missing ones are skipped
                // silently.
                _headerBorder.Background = blueGradient;
                _headerBorder.BorderBrush = quantumCyan;
                _headerBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            if (_titleText != null)
            {
                _titleText.Foreground = quantumCyan;
            }
            
            // Filter bar
            if (_filterBarBorder != null)
            {
                _filterBarBorder.Background = blueGradient;
                _filterBarBorder.BorderBrush = quantumCyan;
                _filterBarBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            if (_searchBox != null)
            {
                // Search box uses the solid card colour rather than the translucent gradient so
                // text stays readable.
                _searchBox.Background = cardGlow;
                _searchBox.BorderBrush = quantumCyan;
                _searchBox.Foreground = quantumCyan;
            }
            
            // Offers list
            if (_offersListBorder != null)
            {
                _offersListBorder.Background = blueGradient;
                _offersListBorder.BorderBrush = quantumCyan;
                _offersListBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            // Status bar
            if (_statusBarBorder != null)
            {
                _statusBarBorder.Background = blueGradient;
                _statusBarBorder.BorderBrush = quantumCyan;
                _statusBarBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            // Create Offer Dialog
            if (_createOfferDialogBorder != null)
            {
                // Dialogs share the solid dark background with a 2-pixel border, twice the bars'
                // thickness.
                _createOfferDialogBorder.Background = deepSpaceSecondary;
                _createOfferDialogBorder.BorderBrush = quantumCyan;
                _createOfferDialogBorder.BorderThickness = new Avalonia.Thickness(2);
            }
            
            // Buy Dialog
            if (_buyDialogBorder != null)
            {
                _buyDialogBorder.Background = deepSpaceSecondary;
                // Only the buy dialog takes the green border; the create and deposit dialogs stay
                // cyan.
                _buyDialogBorder.BorderBrush = quantumGreen;
                _buyDialogBorder.BorderThickness = new Avalonia.Thickness(2);
            }
            
            // Deposit Dialog
            if (_depositDialogBorder != null)
            {
                _depositDialogBorder.Background = deepSpaceSecondary;
                _depositDialogBorder.BorderBrush = quantumCyan;
                _depositDialogBorder.BorderThickness = new Avalonia.Thickness(2);
            }
        }
        
        /// <summary>
        /// Apply Crimson Dominion theme to all UI elements
        /// </summary>
        private void ApplyCrimsonDominionTheme()
        {
            // Crimson Dominion Colors
            var crimsonRed = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#DC143C"));
            // Gold is used for the title and the buy dialog border only.
            var goldColor = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFD700"));
            
            // Crimson surface and border for header/footer and dialogs
            var crimsonSurface = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A0808"));
            var crimsonBorder = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8B0000"));
            var wineBlack = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0F0505"));
            
            // Apply Crimson gradient ONLY to view container
            if (_rootGrid != null)
            {
                // Same diagonal top-left to bottom-right direction as the Quantum Blue root
                // gradient, with dark red stops.
                var viewContainerGradient = new Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                    EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative)
                };
                viewContainerGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#140505"), 0));
                viewContainerGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#0F0303"), 0.5));
                viewContainerGradient.GradientStops.Add(new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#0A0000"), 1));
                _rootGrid.Background = viewContainerGradient;
            }
            
            // Header with Crimson border
            if (_headerBorder != null)
            {
                _headerBorder.Background = crimsonSurface;
                _headerBorder.BorderBrush = crimsonBorder;
                _headerBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            // Title with gold text
            if (_titleText != null)
            {
                _titleText.Foreground = goldColor;
                // Unlike the Quantum Blue method, this one also changes the title text, not just
                // its colour.
                _titleText.Text = "Synergy Sea Dex";
            }
            
            // Filter bar with transparent background
            if (_filterBarBorder != null)
            {
                // Filter bar and offers list go transparent here so the root gradient shows
                // through.
                _filterBarBorder.Background = Avalonia.Media.Brushes.Transparent;
                _filterBarBorder.BorderBrush = crimsonBorder;
                _filterBarBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            // Search box with crimson styling
            if (_searchBox != null)
            {
                _searchBox.Background = wineBlack;
                _searchBox.BorderBrush = crimsonBorder;
                _searchBox.Foreground = crimsonRed;
                // The search watermark is replaced as well; the other themes shown here leave it
                // alone.
                _searchBox.Watermark = "🔍 Search seller or price...";
            }
            
            // Offers list with transparent background
            if (_offersListBorder != null)
            {
                _offersListBorder.Background = Avalonia.Media.Brushes.Transparent;
                _offersListBorder.BorderBrush = Avalonia.Media.Brushes.Transparent;
                // Zero thickness removes the offers list frame entirely in this theme.
                _offersListBorder.BorderThickness = new Avalonia.Thickness(0);
            }
            
            // Status bar with Crimson border
            if (_statusBarBorder != null)
            {
                _statusBarBorder.Background = crimsonSurface;
                _statusBarBorder.BorderBrush = crimsonBorder;
                _statusBarBorder.BorderThickness = new Avalonia.Thickness(1);
            }
            
            // Create Offer Dialog with crimson styling
            if (_createOfferDialogBorder != null)
            {
                _createOfferDialogBorder.Background = crimsonSurface;
                // Create and deposit dialogs use the red border; the buy dialog is singled out
                // with gold below.
                _createOfferDialogBorder.BorderBrush = crimsonRed;
                _createOfferDialogBorder.BorderThickness = new Avalonia.Thickness(2);
            }
            
            // Buy Dialog with gold border
            if (_buyDialogBorder != null)
            {
                _buyDialogBorder.Background = crimsonSurface;
                _buyDialogBorder.BorderBrush = goldColor;
                _buyDialogBorder.BorderThickness = new Avalonia.Thickness(2);
            }
            
            // Deposit Dialog with crimson border
            if (_depositDialogBorder != null)
            {
                _depositDialogBorder.Background = crimsonSurface;
                _depositDialogBorder.BorderBrush = crimsonRed;
                _depositDialogBorder.BorderThickness = new Avalonia.Thickness(2);
            }
        }
    }
}
