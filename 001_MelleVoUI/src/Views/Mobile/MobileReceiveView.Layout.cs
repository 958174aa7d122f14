/*
 * Builds the mobile Receive page's layout in code, takes its named controls from that tree and
 * gives it its own ReceiveViewModel as DataContext. Row buttons and the stealth toggle write to
 * that view model, and selecting a row or a change to PaymentUri or SelectedAddress redraws the QR
 * image. Clipboard and QR failures are logged and do not escape the handlers.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using QRCoder;

namespace MelleVo.UI.Views.Mobile;

public partial class MobileReceiveView : UserControl, IMobileOverlayPage
{
    private readonly ReceiveViewModel? _vm;
    private bool _qrTouchAttached;
    /// <summary>
    /// PNG bytes of the last QR drawn; kept as they were when there is no content or generation
    /// throws.
    /// </summary>
    private byte[]? _currentQrBytes;
    private bool _isAnimatingBalances;

    private readonly Image QrImage;
    private readonly TextBlock CopyCtaLabel;
    private readonly Button CopyCtaButton;
    private readonly Path StealthDot;

    /// <summary>There is no MobileReceiveView.axaml: PopulateComponent builds the layout it would hold.</summary>
    public MobileReceiveView()
    {
        // The named controls exist only once PopulateComponent has built the tree, so the lookups
        // below must follow it.
        PopulateComponent(new ViewBuilderServices(this), this);
        QrImage = this.FindControl<Image>("QrImage")!;
        CopyCtaLabel = this.FindControl<TextBlock>("CopyCtaLabel")!;
        CopyCtaButton = this.FindControl<Button>("CopyCtaButton")!;
        StealthDot = this.FindControl<Path>("StealthDot")!;

        _vm = new ReceiveViewModel();
        DataContext = _vm;
    }

    /// <summary>Back closes the new-address sheet, unless an address is being forged.</summary>
    public bool TryCloseTopOverlay()
    {
        // Returning false leaves Back to the caller when no sheet is open or an address is being
        // generated.
        if (_vm is not { ShowNewAddressDialog: true } || _vm.IsGeneratingAddress) return false;
        _vm.CancelNewAddressCommand.Execute(null);
        return true;
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ReceiveViewModel.PaymentUri) or nameof(ReceiveViewModel.SelectedAddress))
            UpdateQrCode();
    }

    private async void OnCopyToClipboardRequested(string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await MelleVo.UI.Security.ClipboardGuard.SetAndGuardAsync(clipboard, text);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("RECEIVE", "Clipboard copy failed", ex);
        }
    }

    private void OnBalanceRefreshed(WalletDisplayInfo wallet) => _ = AnimateWalletBalanceAsync(wallet);

    /// <summary>The QR of the payment URI, or of the selected address; its PNG is kept for "copy image".</summary>
    private void UpdateQrCode()
    {
        try
        {
            // PaymentUri wins when it is non-empty: with an empty PaymentUri and a selected
            // address, the address is encoded; with both empty, the old image stays.
            var content = string.IsNullOrEmpty(_vm?.PaymentUri) ? _vm?.SelectedAddress : _vm.PaymentUri;
            if (string.IsNullOrEmpty(content)) return;
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            // Error-correction level M, and GetGraphic(10) draws each QR module as 10 pixels.
            _currentQrBytes = png.GetGraphic(10);
            // The bitmap is decoded from the same bytes kept in _currentQrBytes, so the copied
            // image matches the one shown.
            using var stream = new System.IO.MemoryStream(_currentQrBytes);
            QrImage.Source = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("RECEIVE", "QR generation failed", ex);
        }
    }

    /// <summary>The balance's digits scramble and settle left to right, fading in, as on the desktop page.</summary>
    private static Task AnimateWalletBalanceAsync(WalletDisplayInfo wallet) => ReceiveView.AnimateWalletBalanceAsync(wallet);

    /// <summary>The copy button's command copies the address; this shows that it did.</summary>
    private void OnCopyClick(object? sender, RoutedEventArgs e) => AnimateCopyFeedback();

    private void OnStealthToggleClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        _vm.IsStealthModeEnabled = !_vm.IsStealthModeEnabled;
        // The dot's colour is set from the flag's new value, so it stays in step with the toggle.
        StealthDot.Fill = new SolidColorBrush(Color.Parse(_vm.IsStealthModeEnabled ? "#B44AFF" : "#444466"));
    }

    private void OnPostGenesisBannerTap(object? sender, RoutedEventArgs e) => _vm?.RequestViewNewWalletRecovery();

    /// <summary>A row's Select: that address becomes the one shown and received on.</summary>
    private void OnSelectRowClick(object? sender, RoutedEventArgs e)
    {
        // Tag carries the row item through the row template's empty binding; other senders or tags
        // are ignored.
        if (_vm == null || sender is not Button { Tag: WalletDisplayInfo wallet }) return;
        _vm.SelectWallet(wallet);
        UpdateQrCode();
    }

    private void OnRowCopyClick(object? sender, RoutedEventArgs e) => MobileCopyAddressRow_Click(sender, e);
}
