/*
 * Handles the receive screen's copy and QR interactions: addresses go to the clipboard through
 * ClipboardGuard with a short button colour change, and the QR image can be copied or saved. When
 * the view is attached to the visual tree, it subscribes its view-model, static and theme
 * handlers, looks up named controls and hooks QR pointer and touch input. It then initializes the
 * wallet and the view model before building the QR code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Controls;
using MelleVo.UI.Security;
using MelleVo.UI.Services;
using MelleVo.UI.Views.Mobile;

namespace MelleVo.UI.Views;

public partial class ReceiveView : UserControl
{
    private async void CopyAddressButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds the address string does anything; any other sender is
        // ignored.
        if (sender is Button button && button.Tag is string fullAddress)
        {
            try
            {
                // With no top-level window or clipboard, nothing is copied and no feedback or
                // notification appears.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await ClipboardGuard.SetAndGuardAsync(clipboard, fullAddress);
                    // Visual feedback: change button color temporarily
                    var originalContent = button.Content;
                    button.Content = "✓";
                    button.Background = new SolidColorBrush(Color.Parse("#00AA00")); // Green
                    // The success notification is raised only after the 1.5-second feedback ends,
                    // and the background is reset to fixed cyan rather than its earlier brush.
                    await Task.Delay(1500);
                    button.Content = originalContent;
                    button.Background = new SolidColorBrush(Color.Parse("#00D4FF")); // Original cyan
                    NotificationService.Instance.Success("Copied", "Address copied to clipboard");
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the console, so the user sees no message.
                System.Console.WriteLine($"[CLIPBOARD] Copy failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Acts on the named CopyAddressButton with localized labels and holds the green state for 3
    /// seconds, unlike the Tag-based handler above.
    /// </summary>
    private async void ShowCopyAddressFeedback()
    {
        CopyAddressButton.Content = _viewModel.LocalizedCopied;
        CopyAddressButton.Background = new SolidColorBrush(Color.Parse("#00AA00")); // Green
        await Task.Delay(3000);
        CopyAddressButton.Content = _viewModel.LocalizedCopyAddress;
        CopyAddressButton.Background = new SolidColorBrush(Color.Parse("#00D4FF")); // Original cyan
    }

    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Removing each handler before adding it keeps one subscription when the view is detached
        // and reattached; three of these events are static, so they outlive this view instance.
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        ReceiveViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
        ReceiveViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;
        ReceiveViewModel.OnBalanceRefreshed -= OnBalanceRefreshed;
        ReceiveViewModel.OnBalanceRefreshed += OnBalanceRefreshed;
        ThemeService.OnThemeChanged -= ApplyThemeStyles;
        ThemeService.OnThemeChanged += ApplyThemeStyles;

        // FindControl returns null when no control has that name, so these fields may be null.
        _rootGrid = this.FindControl<Grid>("RootGrid");
        _qrCodePanel = this.FindControl<Border>("QrCodePanel");
        _addressListPanel = this.FindControl<Border>("AddressListPanel");
        _currentAddressBorder = this.FindControl<Border>("CurrentAddressBorder");
        _addressDetailsPanel = this.FindControl<Border>("AddressDetailsPanel");
        _receiveTitle = this.FindControl<TextBlock>("ReceiveTitle");
        _addressDetailsTitle = this.FindControl<TextBlock>("AddressDetailsTitle");
        _addressCountText = this.FindControl<TextBlock>("AddressCountText");
        _currentAddressText = this.FindControl<TextBlock>("CurrentAddressText");

        QrCodeImage.PointerPressed -= QrCodeImage_PointerPressed;
        QrCodeImage.PointerPressed += QrCodeImage_PointerPressed;
        // The flag makes the touch behavior attach once per view instance, since it is never
        // detached here.
        if (!_qrTouchAttached)
        {
            _qrTouchAttached = true;
            QrTouchBehavior.Attach(QrCodeImage, ShowQrOptions);
        }

        ApplyThemeStyles();

        // Wallet setup is awaited first, then the view model, so the QR code below is built only
        // after both finish.
        await WalletService.Instance.InitializeAsync(null);
        await _viewModel.InitializeAsync();

        UpdateQrCode();
        // This call is not awaited, so attachment finishes while it runs.
        StartQuantumMaterializationAsync();
    }

    private async void CopyQrToClipboardAsync()
    {
        var lang = LanguageService.Instance;
        // Uses the last generated QR bytes and the selected address; the returned text describing
        // what was copied becomes the notification body.
        var copiedText = await QrTouchBehavior.CopyImageOrTextAsync(
                         TopLevel.GetTopLevel(this), _currentQrBytes, _viewModel.SelectedAddress);
        NotificationService.Instance.Success(lang.Get("qr_menu_title"), copiedText);
    }

    private async void SaveQrToFileAsync()
    {
        await SaveQrCodeAsync();
    }

    private async void CopyAddressToClipboardAsync()
    {
        var lang = LanguageService.Instance;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            // Copies the view model's selected address by the same guarded path, and does nothing
            // when no clipboard is available.
            await ClipboardGuard.SetAndGuardAsync(clipboard, _viewModel.SelectedAddress);
            NotificationService.Instance.Success(lang.Get("qr_menu_title"), lang.Get("qr_copy_address"));
        }
    }
}
