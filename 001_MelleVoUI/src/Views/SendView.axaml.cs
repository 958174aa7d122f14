using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
#if VAULT_GATE // Left out: the send's password step is the overlay of SendView.ConfirmSend.cs (WalletService.VerifyPasswordAsync); this one needs a native vault gate that does not exist.
using MelleVo.Core.Interop;
#endif
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Services;
using System;
using System.Threading.Tasks;

namespace MelleVo.UI.Views;

public partial class SendView : UserControl
{
    private async Task ScanQrWithCameraAsync()
    {
        var lang = LanguageService.Instance;
        var vm = DataContext as SendViewModel;
        try
        {
            var capture = MelleVo.Core.Helpers.QrCameraBridge.CapturePhotoAsync;
            if (capture == null) return;
            var path = await capture();
            // A null or empty path means the photo was not taken; return quietly without setting
            // an error.
            if (string.IsNullOrEmpty(path)) return; // camera dismissed
            string? data = null;
            // The bitmap is disposed when this block ends, which happens only after the background
            // decode has been awaited, so the decode never reads a disposed bitmap.
            using (var bmp = SkiaSharp.SKBitmap.Decode(path))
            {
                if (bmp != null)
                    data = await System.Threading.Tasks.Task.Run(() => Controls.QrDecode.TryDecode(bmp));
            }
            if (string.IsNullOrEmpty(data))
            {
                LogService.Instance.LogWarning("SEND-SCAN", "No QR found in captured photo");
                if (vm != null) vm.ErrorMessage = lang.Get("send_scan_no_qr");
                return;
            }
            // Extract a clean IXLAZA address from the QR content.
            var address = ExtractAddressFromQr(data);
            // The prefix is checked again here with a case-insensitive comparison, although
            // ExtractAddressFromQr only returns strings it already matched against "SX"
            // case-sensitively.
            if (string.IsNullOrWhiteSpace(address) || !address.StartsWith("SX", StringComparison.OrdinalIgnoreCase))
            {
                LogService.Instance.LogWarning("SEND-SCAN", "Scanned QR carried no IXLAZA address");
                if (vm != null) vm.ErrorMessage = lang.Get("send_scan_no_address");
                return;
            }
            if (vm != null)
            {
                vm.RecipientAddress = address.Trim();
                vm.ErrorMessage = null;
            }
            NotificationService.Instance.Success(lang.Get("send_scan_ok"), address.Trim());
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("SEND-SCAN", "Camera scan failed", ex);
            if (vm != null) vm.ErrorMessage = lang.Get("send_scan_no_qr");
        }
    }

    /// <summary>
    /// Strips a universal-link / URI wrapper down to the bare SX address.
    /// </summary>
    private string? ExtractAddressFromQr(string qrContent)
    {
        if (string.IsNullOrEmpty(qrContent)) return null;

        // A bare address is cut to its first 35 characters, so anything appended after it is
        // dropped; shorter SX strings fall through to the URI branch.
        if (qrContent.StartsWith("SX") && qrContent.Length >= 35)
        {
            return qrContent.Substring(0, 35);
        }

        if (qrContent.Contains(":"))
        {
            // The text after the first colon is examined, any query after '?' is removed and only
            // the last path segment is kept; for "ixlaza:SX…?amount=1" the address part is the
            // text before '?'.
            var parts = qrContent.Split(':');
            if (parts.Length >= 2)
            {
                var addressPart = qrContent.Substring(qrContent.IndexOf(':') + 1).Split('?')[0].TrimEnd('/');
                addressPart = addressPart.Substring(addressPart.LastIndexOf('/') + 1);
                if (addressPart.StartsWith("SX") && addressPart.Length >= 35)
                {
                    return addressPart.Substring(0, 35);
                }
            }
        }

        return null;
    }

    // ── Send affordance ───────
    // The fineprint shows a hint while a field is missing, a sending
    // line while the send runs, and a ready line once the form is
    // valid. The button stays dimmed until then.
    private void UpdateSendAffordance()
    {
        try
        {
            if (SendFineprint == null) return;
            if (!(DataContext is SendViewModel vm)) return;
            var lang = LanguageService.Instance;

            // The address check runs separately from vm.IsValid so an invalid form can say which
            // field is missing: address first, then amount.
            var isOnChain = MelleVo.Core.Helpers.IxlazaAddress.IsValid(vm.RecipientAddress);
            SendFineprint.Text = vm.IsSending
                ? lang.Get("send_fineprint_sending")
                : vm.IsValid
                    ? lang.Get("send_fineprint_ready")
                    : !isOnChain
                        ? lang.Get("send_fineprint_need_address")
                        : lang.Get("send_fineprint_need_amount");

            // The button is only dimmed here; whether a click still sends is decided elsewhere.
            SendButton.Opacity = (vm.IsValid && !vm.IsSending) ? 1 : 0.55;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("SEND", "Send affordance update failed", ex);
        }
    }

#if VAULT_GATE // Left out: the send's password step is the overlay of SendView.ConfirmSend.cs (WalletService.VerifyPasswordAsync); this one needs a native vault gate that does not exist.
    /// <summary>
    /// Demands the live wallet password before any signing. Shows the inline
    /// overlay inside this view; when the overlay is unavailable, falls back
    /// to the modal password prompt. Cancel aborts the send.
    /// </summary>
    private async Task<bool> ShowSendPasswordGateAsync()
    {
        var lang = LanguageService.Instance;

        // Make sure no previous confirmation dialog is stacked underneath.
        if (ConfirmDialog != null) ConfirmDialog.IsVisible = false;

        if (PasswordOverlay == null)
        {
            // Overlay unavailable — fall straight through
            // to the modal password prompt below.
            _pwTcs = null;
        }
        else
        {
            if (OverlayAmount != null && DataContext is SendViewModel vm)
            {
                OverlayAmount.Text = $"{vm.FormattedAmount} {Core.Constants.AppConfig.CurrencySymbol}";
                OverlayRecipient.Text = vm.RecipientAddress ?? "";
            }
            if (OverlayPasswordBox != null) OverlayPasswordBox.Text = "";
            SetOverlayStatus(lang.Get("backup_overlay_explain"), "#FF6B7280");

            _pwTcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            PasswordOverlay.IsVisible = true;
            // Give the overlay keyboard focus after it paints.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OverlayPasswordBox?.Focus(),
                Avalonia.Threading.DispatcherPriority.Input);

            // Resolves only via TrySetResult from Cancel, Escape or a Success from the vault gate;
            // a wrong password leaves it pending, so the overlay stays open for another try.
            bool confirmed = await _pwTcs.Task;

            PasswordOverlay.IsVisible = false;
            if (!confirmed)
                return false; // user cancelled the send
            return true;
        }

        // Overlay is not available — fall back to the modal
        // password prompt.
        var dialogs = TopLevel.GetTopLevel(this)
            ?.GetSharedService<IDialogService>() ?? DialogService.Instance;
        IApiService.IVaultPasswordGate? gate = null;
        var win = TopLevel.GetTopLevel(this)?.GetSharedService<MelleVo.UI.Window>();
        if (win?.BackendService != null)
            gate = win.BackendService as IApiService.IVaultPasswordGate;

        var password = await dialogs.ShowPasswordAsync(
            title: lang.Get("pwd_title_send"),
            message: lang.Get("pwd_msg_send"),
            reasonKey: IApiService.AuthReasonSend,
            gate: gate);

        // The modal path counts any non-empty result as confirmed, so the check against the vault
        // rests on the gate handed to the dialog; gate stays null when the backend does not
        // implement IVaultPasswordGate.
        return !string.IsNullOrEmpty(password);
    }
#endif

    // Cancel overlay
    private void OverlayCancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _pwTcs?.TrySetResult(false);

    // Password field: Enter = proceed, Escape = go back.
    private void OverlayPassword_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)      OverlayAuthorize_Click(sender, e);
        else if (e.Key == Key.Escape) _pwTcs?.TrySetResult(false);
    }

#if VAULT_GATE // Left out: the send's password step is the overlay of SendView.ConfirmSend.cs (WalletService.VerifyPasswordAsync); this one needs a native vault gate that does not exist.
    // Authorizes by running the native vault re-authentication,
    // not merely "non-empty ⇒ Success".
    private async void OverlayAuthorize_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var lang = LanguageService.Instance;
        var pw = OverlayPasswordBox?.Text;
        if (string.IsNullOrEmpty(pw))
        {
            SetOverlayStatus(lang.Get("pwd_err_required"), "#FFEF4444");
            return;
        }

        var gate = TopLevel.GetTopLevel(this)
            ?.GetSharedService<MelleVo.UI.Window>()?.BackendService as IApiService.IVaultPasswordGate;
        if (gate == null)
        {
            SetOverlayStatus(lang.Get("pw_err_unavailable"), "#FFEF4444");
            return;
        }

        // The send proceeds only on PasswordGateOutcome.Success; every other outcome keeps the
        // overlay open and shows a status line instead of completing the gate.
        var outcome = await gate.VerifyPasswordAsync(pw);
        if (outcome == IApiService.PasswordGateOutcome.Success)
        {
            _pwTcs?.TrySetResult(true);
            return;
        }
        // Any outcome other than wrong password or lockout, including values added later, falls
        // through to the unreachable message.
        SetOverlayStatus(outcome switch
        {
            IApiService.PasswordGateOutcome.WrongPassword => lang.Get("pwd_err_incorrect"),
            IApiService.PasswordGateOutcome.LockedOut     => lang.Get("pw_locked"),
            _ => lang.Get("pw_err_unreachable")
        }, "#FFEF4444");
    }
#endif

    private void SetOverlayStatus(string text, string hex)
    {
        if (OverlayStatus == null) return;
        OverlayStatus.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(hex));
        OverlayStatus.Text = text;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        if (name == "RecipientAddress" || name == "Amount" || name == "HasAmountError"
            || name == "IsValid" || name == "IsSending")
        {
            // Posted instead of called directly because the property change may be raised off the
            // UI thread, and the handler touches controls.
            Dispatcher.UIThread.Post(UpdateSendAffordance);
        }
    }

    private void OnRefreshAffordance(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        UpdateSendAffordance();
    }

    // ── ESC / back-button: step one level back ──
    private void OnEnableEscapeBackOut(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _escHost = TopLevel.GetTopLevel(this);
        // Registered on the top level for both routing passes with handledEventsToo, so Escape
        // reaches this handler even when a child control has already handled the key.
        _escHost?.AddHandler(InputElement.KeyDownEvent, OnEscapeBackOut,
            Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private void OnDisableEscapeBackOut(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clearing _escHost after removal makes a second disable call a no-op.
        _escHost?.RemoveHandler(InputElement.KeyDownEvent, OnEscapeBackOut);
        _escHost = null;
    }
}
