/*
 * Connects the receive page to its view model when it enters the visual tree, then handles copy
 * actions and a staggered balance animation. On attach it re-subscribes view-model and static
 * ReceiveViewModel events and hooks the QR touch behavior. It then awaits wallet and view-model
 * initialization before refreshing the QR code and starting the animation. Copy actions go through
 * ClipboardGuard and report through NotificationService. Temporary button feedback reverts after a
 * fixed delay. A shared flag makes a second animation start return at once while one is running.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media.Imaging;
using MelleVo.Core.Services;
using System.Threading.Tasks;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views.Mobile;

public partial class MobileReceiveView : UserControl, IMobileOverlayPage
{
    /// <summary>
    /// Because this override is async void, no caller can observe its failures, so exceptions are
    /// caught and logged below.
    /// </summary>
    protected override async void OnAttachedToVisualTree(
        VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        try
        {
            // Without a view model, nothing is subscribed or initialized.
            if (_vm == null)
            {
                return;
            }

            // Unsubscribe first to prevent duplicate handlers on re-attach
            _vm.PropertyChanged -= ViewModel_PropertyChanged;
            _vm.PropertyChanged += ViewModel_PropertyChanged;
            // These handlers hang off static ReceiveViewModel events, so they are shared at type
            // level rather than scoped to _vm.
            ReceiveViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            ReceiveViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;
            ReceiveViewModel.OnBalanceRefreshed -= OnBalanceRefreshed;
            ReceiveViewModel.OnBalanceRefreshed += OnBalanceRefreshed;

            // The flag limits the touch hookup to once per view instance, even when the view is
            // attached again.
            if (!_qrTouchAttached)
            {
                _qrTouchAttached = true;
                MelleVo.UI.Controls.QrTouchBehavior.Attach(QrImage, ShowQrOptions);
            }
            // UpdateQrCode and the animation run only after both initializations finish.
            await WalletService.Instance.InitializeAsync();

            await _vm.InitializeAsync();

            UpdateQrCode();
            // Not awaited, so attach completes while the animation runs; that method catches its
            // own exceptions.
            StartQuantumMaterializationAsync();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError(
                "RECEIVE",
                "MobileReceiveView initialize failed",
                ex);
        }
    }

    private async void ShowQrOptions()
    {
        var lang = LanguageService.Instance;
        string copyItem = lang.Get("qr_copy_image");
        string copyAddressItem = lang.Get("qr_copy_address");

        var picked = await MelleVo.UI.Controls.MobileListPickerSheet.ShowAsync(
            MelleVo.UI.Controls.MobileShellHost.SheetHost,
            lang.Get("qr_menu_title"),
            copyItem, copyAddressItem);
        // The choice is matched by localized string equality, so a dismissed picker or any other
        // result does nothing.
        if (picked == copyItem)
        {
            // With no view model, an empty address is passed alongside the current QR bytes.
            string feedback = await MelleVo.UI.Controls.QrTouchBehavior.CopyImageOrTextAsync(
                TopLevel.GetTopLevel(this), _currentQrBytes, _vm?.SelectedAddress ?? "");
            NotificationService.Instance.Success(lang.Get("qr_menu_title"), feedback);
        }
        else if (picked == copyAddressItem && _vm != null)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await MelleVo.UI.Security.ClipboardGuard.SetAndGuardAsync(clipboard, _vm.SelectedAddress);
                NotificationService.Instance.Success(lang.Get("qr_menu_title"),
                    lang.Get("qr_copy_address"));
            }
        }
    }

    private async void MobileCopyAddressRow_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;
            // The row button's Tag carries the address to copy; a non-string Tag exits silently.
            if (btn.Tag is not string address) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return;
            await MelleVo.UI.Security.ClipboardGuard.SetAndGuardAsync(clipboard, address);

            object? content = btn.Content;
            if (content is global::Avalonia.Controls.TextBlock iconTb)
            {
                // The icon shows a check for 1.2 s, then goes back to the copy glyph.
                iconTb.Text = "✓";
                await Task.Delay(1200);
                iconTb.Text = "⧉";
            }

            NotificationService.Instance.Success("Copied", "Address copied to clipboard");
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("RECEIVE", "Row copy failed", ex);
        }
    }

    private async void AnimateCopyFeedback()
    {
        try
        {
            if (_vm == null)
            {
                return;
            }

            CopyCtaLabel.Text = _vm.LocalizedCopied;
            // Removing "ok" now and adding it back in a later Render-priority post applies the
            // change in two steps instead of in the same pass.
            CopyCtaButton.Classes.Remove("ok");

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    CopyCtaButton.Classes.Add("ok");
                }
                catch
                {
                }
            }, DispatcherPriority.Render);

            // After 1.6 s the class is removed and the label goes back to its copy-address text.
            await Task.Delay(1600);
            CopyCtaButton.Classes.Remove("ok");
            CopyCtaLabel.Text = _vm.LocalizedCopyAddress;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("RECEIVE", "Copy CTA feedback failed", ex);
        }
    }

    private async Task StartQuantumMaterializationAsync()
    {
        try
        {
            // Guard against overlapping runs, for example when the view is attached again while an
            // animation is still going.
            if (_isAnimatingBalances)
            {
                return;
            }

            _isAnimatingBalances = true;

            try
            {
                await Task.Delay(300);

                // ToList takes a snapshot, so changes to WalletAddresses during the awaits cannot
                // break the loop.
                var wallets = _vm?.WalletAddresses.ToList();
                if (wallets == null)
                {
                    return;
                }

                // With three wallets: a 300 ms start delay, then each animation followed by a 100
                // ms pause.
                foreach (var w in wallets)
                {
                    await AnimateWalletBalanceAsync(w);
                    await Task.Delay(100);
                }
            }
            finally
            {
                // The finally block clears the flag even after the early return or an exception,
                // so the animation can start again later.
                _isAnimatingBalances = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[QUANTUM] Animation error: {ex.Message}");
        }
    }
}
