using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// Bottom-nav shell for the mobile view.
/// Tabs swap in-place inside PageHost; the setup view mounts as an overlay.
/// </summary>
public partial class MobileShellView : UserControl
{
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        HookViewModel();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ApplySafeArea();
        // Only defaults to Home when no tab is active, so reattaching keeps the current tab.
        if (string.IsNullOrEmpty(_activeTab))
            SwitchTab("Home");
        // Attachment can happen more than once; the flag keeps the intro to the first time.
        if (!_introPlayed)
        {
            _introPlayed = true;
            _ = PlayBootIntroAsync();
        }
    }

    // Tap-to-complete: an impatient tap cuts the boot animation and reveals the wallet.
    private void OnBootIntroPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BootIntro.IsVisible = false;
    }

    private void OnResetAckChanged(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; null counts as unticked.
        ResetConfirmBtn.IsEnabled = ResetAck.IsChecked == true;
    }

    private void OnResetWarnOverlayPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Each time the overlay is shown, the box starts unticked, so a tick from an earlier
        // opening cannot carry over.
        if (e.Property == IsVisibleProperty && ResetWarnOverlay.IsVisible)
            ResetAck.IsChecked = false;
    }
}
