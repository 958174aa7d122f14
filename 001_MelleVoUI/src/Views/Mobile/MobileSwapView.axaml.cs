/*
 * Hosts the mobile peer-to-peer trading page on an OfferViewModel created in the constructor, and
 * turns that model's state into view effects. Property changes drive the deposit QR image, the
 * empty-offers panel and the reveal animation of whichever overlay flag just turned on. Scrim taps
 * and the back button go back into the model's close commands. The model's static
 * copy-to-clipboard event is unhooked on detach and hooked again on each attach, while loading
 * starts only on the first attach.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using QRCoder;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Security;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// Mobile P2P trade surface — offers feed with a verified filter, buy/sell,
/// deposits and withdrawals.
///
/// Each overlay is a bottom sheet over a scrim that animates in through the
/// <c>.open</c> class; the class is re-added one render turn later so the
/// keyframe reveal restarts every time the sheet opens.
/// </summary>
public partial class MobileSwapView : UserControl, IMobileOverlayPage
{
    private OfferViewModel? _vm;
    private bool _initialized;

    public MobileSwapView()
    {
        InitializeComponent();

        // If the model itself fails to construct, the error is logged rather than thrown, _vm
        // stays null and the handlers below return early.
        try
        {
            _vm = new OfferViewModel();
            DataContext = _vm;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Offers.CollectionChanged += OnOffersChanged;
            // Removing before adding keeps this instance subscribed at most once to the static
            // event.
            OfferViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            OfferViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", "MobileSwapView construction failed", ex);
        }
    }

    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        await SafeLifecycle.Init("MobileSwapView", 3000, (ct) =>
        {
            base.OnAttachedToVisualTree(e);
            // The detach unhooks the static copy event, so every attach hooks it again (once).
            OfferViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            OfferViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;
            // _initialized makes the model load only on the first attach; later re-attaches only
            // hook the copy event again.
            if (_initialized || _vm == null) return;
            _initialized = true;
            // The trading wallet is picked first (as on the desktop page), then the offers load.
            _ = _vm.InitializeAsync();
            UpdateEmptyState();
        });
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        try
        {
            OfferViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
        }
        catch { }
    }

    // Every VM flag the overlays use, mapped to its sheet + scrim.
    private readonly (string Prop, string Sheet, string Scrim)[] _sheets =
    {
        (nameof(OfferViewModel.ShowBuyDialog), "BuySheet", "BuyScrim"),
        (nameof(OfferViewModel.ShowCreateOfferDialog), "SellSheet", "SellScrim"),
        (nameof(OfferViewModel.ShowDepositDialog), "DepositSheet", "DepositScrim"),
        (nameof(OfferViewModel.ShowWithdrawDialog), "WithdrawSheet", "WithdrawScrim"),
        (nameof(OfferViewModel.ShowQuantumSuccess), "SuccessCard", "SuccessScrim"),
        (nameof(OfferViewModel.ShowUSDCReceived), "UsdcCard", "UsdcScrim"),
    };

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (e.PropertyName == nameof(OfferViewModel.DepositBurnerAddress))
            {
                UpdateDepositQrCode();
            }
            else if (e.PropertyName == nameof(OfferViewModel.IsLoading))
            {
                // IsLoading is one of the two inputs of the empty-offers panel; the Offers
                // collection handler covers the other.
                UpdateEmptyState();
            }
            else if (e.PropertyName == nameof(OfferViewModel.ShowDepositConfirmation))
            {
                // This page has no "deposit verified" card: a verified deposit goes on to the success card.
                if (_vm?.ShowDepositConfirmation == true) _vm.CompleteDepositConfirmation();
            }
            else
            {
                // Only a flag that turns true restarts the reveal of its sheet and scrim; a flag
                // turning false does nothing here, and a property matching no entry falls through
                // the loop untouched.
                foreach (var (prop, sheet, scrim) in _sheets)
                {
                    if (e.PropertyName != prop) continue;
                    if (IsSheetOpen(prop)) { Reveal(sheet); Reveal(scrim); }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", $"Property reaction failed ({e.PropertyName})", ex);
        }
    }

    private void OnOffersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove or reset on Offers recomputes the empty panel, and errors from it are
        // dropped.
        try { UpdateEmptyState(); } catch { }
    }

    private void UpdateEmptyState()
    {
        if (_vm == null) return;
        var empty = this.FindControl<StackPanel>("EmptyState");
        if (empty == null) return;
        // Example: IsLoading false with zero offers shows the panel; while loading, or with one or
        // more offers, it stays hidden.
        empty.IsVisible = !_vm.IsLoading && _vm.Offers.Count == 0;
    }

    /// <summary>
    /// Reads the current value of the flag named by prop, giving false for a name outside the six
    /// or for a null model.
    /// </summary>
    private bool IsSheetOpen(string prop) => prop switch
    {
        nameof(OfferViewModel.ShowBuyDialog) => _vm?.ShowBuyDialog == true,
        nameof(OfferViewModel.ShowCreateOfferDialog) => _vm?.ShowCreateOfferDialog == true,
        nameof(OfferViewModel.ShowDepositDialog) => _vm?.ShowDepositDialog == true,
        nameof(OfferViewModel.ShowWithdrawDialog) => _vm?.ShowWithdrawDialog == true,
        nameof(OfferViewModel.ShowQuantumSuccess) => _vm?.ShowQuantumSuccess == true,
        nameof(OfferViewModel.ShowUSDCReceived) => _vm?.ShowUSDCReceived == true,
        _ => false,
    };

    /// <summary>Restart the keyframe reveal.</summary>
    private void Reveal(string controlName)
    {
        var c = this.FindControl<Border>(controlName);
        // A control name not found in the view skips the reveal without error.
        if (c == null) return;
        c.Classes.Remove("open");
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try { c.Classes.Add("open"); } catch { }
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    // Tapping the scrim around a sheet dismisses it.
    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // The scrim's Tag names its overlay; a sender without a string Tag, or a Tag outside
            // the six names, runs nothing.
            if (_vm == null || sender is not Control { Tag: string which }) return;
            ICommand? cmd = which switch
            {
                "Buy" => _vm.CloseBuyDialogCommand,
                "Sell" => _vm.CloseCreateOfferDialogCommand,
                "Deposit" => _vm.CloseDepositDialogCommand,
                "Withdraw" => _vm.CloseWithdrawDialogCommand,
                "Success" => _vm.CloseQuantumSuccessCommand,
                "Usdc" => _vm.CloseUSDCReceivedCommand,
                _ => null,
            };
            // CanExecute is checked first, so a disabled close command leaves the sheet open.
            if (cmd?.CanExecute(null) == true) cmd.Execute(null);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", "Scrim dismiss failed", ex);
        }
    }

    private void OnVerifiedToggle(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Flips the filter on the model; nothing in this view rebuilds the list.
            if (_vm != null) _vm.VerifiedOnly = !_vm.VerifiedOnly;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", "Verified filter toggle failed", ex);
        }
    }

    /// <summary>
    /// Back button: dismiss the topmost open sheet. Returns false when
    /// no sheet is open.
    /// </summary>
    public bool TryCloseTopOverlay()
    {
        try
        {
            if (_vm == null) return false;
            // The success and USDC cards are checked before the four sheets, so they count as
            // topmost: with ShowBuyDialog and ShowQuantumSuccess both true, one press closes the
            // success card and a second closes the buy sheet.
            if (_vm.ShowQuantumSuccess) return ExecuteCommandIfEnabled(_vm.CloseQuantumSuccessCommand);
            if (_vm.ShowUSDCReceived) return ExecuteCommandIfEnabled(_vm.CloseUSDCReceivedCommand);
            if (_vm.ShowBuyDialog) return ExecuteCommandIfEnabled(_vm.CloseBuyDialogCommand);
            if (_vm.ShowCreateOfferDialog) return ExecuteCommandIfEnabled(_vm.CloseCreateOfferDialogCommand);
            if (_vm.ShowDepositDialog) return ExecuteCommandIfEnabled(_vm.CloseDepositDialogCommand);
            if (_vm.ShowWithdrawDialog) return ExecuteCommandIfEnabled(_vm.CloseWithdrawDialogCommand);
            return false;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", "Back-button overlay close failed", ex);
            return false;
        }
    }

    private void UpdateDepositQrCode()
    {
        try
        {
            // A null or empty address returns early and leaves any earlier QR image in place.
            if (_vm == null || string.IsNullOrEmpty(_vm.DepositBurnerAddress)) return;

            using var generator = new QRCodeGenerator();
            // ECC level M is the QR standard's medium error-correction level.
            using var data = generator.CreateQrCode(_vm.DepositBurnerAddress, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            // GetGraphic(10, true) draws 10 pixels per module with the quiet-zone border, and the
            // PNG bytes are wrapped in a stream for Avalonia's Bitmap to decode.
            using var stream = new MemoryStream(png.GetGraphic(10, true));
            var image = this.FindControl<Image>("DepositQrCodeImage");
            if (image != null) image.Source = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", "Deposit QR generation failed", ex);
        }
    }

    private async void OnCopyToClipboardRequested(string text)
    {
        try
        {
            // TopLevel is null while the view is detached, and then the copy is skipped without an
            // error.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await ClipboardGuard.SetAndGuardAsync(clipboard, text);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("P2P", "Clipboard copy failed", ex);
        }
    }

    internal static bool ExecuteCommandIfEnabled(ICommand cmd)
    {
        // Returns true even when CanExecute is false, so TryCloseTopOverlay reports the back press
        // as handled whenever it found a flag set, whether or not the overlay closed.
        if (cmd.CanExecute(null)) cmd.Execute(null);
        return true;
    }
}
