/*
 * Code-behind for the send page. The constructor builds its own SendViewModel and hides the scan
 * button when no camera bridge is available. The send button opens the review only for a valid
 * form that is not already sending. Authorizing swaps the review for the password overlay and
 * awaits its true/false result. Esc backs out one level at a time, and the page background follows
 * the active theme.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MelleVo.Core.Helpers;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Controls;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views;

public partial class SendView : UserControl
{
    /// <summary>
    /// Pending result of the password overlay; Esc completes it with false, and TrySetResult
    /// ignores any later completion.
    /// </summary>
    private TaskCompletionSource<bool>? _pwTcs;
    private TopLevel? _escHost;
    private Grid? _rootGrid;
    private QuantumSendAnimation? _quantumAnimation;
    private bool _wasDetached;
    private int _pwAttempts;
    private bool _pwVerifying;

    public SendView()
    {
        InitializeComponent();
        var vm = new SendViewModel();
        vm.PropertyChanged += OnViewModelPropertyChanged;
        DataContext = vm;
        ScanButton.IsVisible = QrCameraBridge.IsAvailable;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _wasDetached = true;
    }

    /// <summary>A fresh form each time the page is shown; a recipient handed over by the address book is filled in.</summary>
    private async Task ResetAndInitializeAsync()
    {
        // Does nothing when the DataContext is not a SendViewModel.
        if (DataContext is not SendViewModel vm) return;
        ConfirmDialog.IsVisible = false;
        vm.ResetForm();
        await vm.InitializeAsync();
        // Runs after InitializeAsync so the send affordance reflects the freshly loaded form.
        UpdateSendAffordance();
    }

    /// <summary>Opens the review of the send once the form is complete.</summary>
    private void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        // Both conditions must hold; any other DataContext leaves the review closed.
        if (DataContext is SendViewModel { IsValid: true, IsSending: false })
            ConfirmDialog.IsVisible = true;
    }

    private void ConfirmCancel_Click(object? sender, RoutedEventArgs e) => ConfirmDialog.IsVisible = false;

    private async void ScanQr_Click(object? sender, RoutedEventArgs e) => await ScanQrWithCameraAsync();

    /// <summary>The send's password step: the review makes way for the password overlay.</summary>
    private Task<bool> AuthorizeSendAsync()
    {
        // The review is hidden first so only the password overlay is shown.
        ConfirmDialog.IsVisible = false;
        return ShowPasswordOverlayAsync();
    }

    private void OverlayAuthorize_Click(object? sender, RoutedEventArgs e) => HandleOverlayAuthorizeAsync();

    /// <summary>Esc steps one level back: out of the password step, else out of the review.</summary>
    private void OnEscapeBackOut(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // The password overlay is checked first, so it closes before the review when both are
        // open. The key is marked handled only when something closed.
        if (PasswordOverlay.IsVisible)
            _pwTcs?.TrySetResult(false);
        else if (ConfirmDialog.IsVisible)
            ConfirmDialog.IsVisible = false;
        else
            return;
        e.Handled = true;
    }

    /// <summary>The page background of the theme in force.</summary>
    private void ApplyThemeStyles()
    {
        if (_rootGrid == null) return;
        var theme = ThemeService.Instance;
        // Crimson wins if both themes are enabled; with neither, the local background is cleared
        // so the styled value applies.
        string[]? stops = theme.IsCrimsonDominionEnabled ? new[] { "#140505", "#0F0303", "#0A0000" }
            : theme.IsQuantumBlueEnabled ? new[] { "#001433", "#001829", "#000D1A" }
            : null;
        if (stops == null)
        {
            _rootGrid.ClearValue(Panel.BackgroundProperty);
            return;
        }
        // A diagonal gradient from top-left to bottom-right, with stops at 0, 0.5 and 1.
        _rootGrid.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse(stops[0]), 0),
                new GradientStop(Color.Parse(stops[1]), 0.5),
                new GradientStop(Color.Parse(stops[2]), 1),
            }
        };
    }
}
