/*
 * Drives the confirm step of a send screen. On attach it looks up the root grid and the send
 * animation, applies theme styles and resets the view. The confirm button awaits an authorization
 * check, plays a seal flash and calls the view model's send; on success with a hash it shows the
 * animation, whose close callback refreshes balances and resets the form. The password overlay is
 * a task that completes only when HandleOverlayAuthorizeAsync sets the shared completion source. A
 * luminance source turns a SkiaSharp bitmap into the grayscale buffer ZXing reads.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Services;
using MelleVo.UI.Controls;
using ZXing;
using ZXing.Common;
namespace MelleVo.UI.Views;
public partial class SendView : UserControl
{
    /// <summary>
    /// Because this override is async void, the catch is the only thing that stops an exception
    /// from escaping; it is logged instead.
    /// </summary>
    async protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        try
        {
            base.OnAttachedToVisualTree(e);
            Console.WriteLine($"[SENDVIEW] Attached to visual tree (wasDetached={_wasDetached})");
            // The lookups run on every attach, so the fields point at the controls of the current
            // tree after the view is re-attached.
            _rootGrid = this.FindControl<Grid>("RootGrid");
            _quantumAnimation = this.FindControl<MelleVo.UI.Controls.QuantumSendAnimation>("QuantumAnimation");
            ApplyThemeStyles();
            if (_wasDetached)
            {
                _wasDetached = false;
                Console.WriteLine("[SENDVIEW] Re-attached after navigation");
            }
            await ResetAndInitializeAsync();
        }
        catch (Exception ex)
        {
            MelleVo.Core.Services.LogService.Instance.LogError("VIEW", "SendView.OnAttachedToVisualTree failed", ex);
        }
    }
    /// <summary>
    /// Each step runs only when the DataContext is a SendViewModel and authorization returns true;
    /// the button is disabled first, so a second click cannot start another send while this one
    /// runs.
    /// </summary>
    async private void ConfirmSend_Click(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("[SENDVIEW] ConfirmSend_Click called!");
        if (DataContext is SendViewModel vm) {
            if (!await AuthorizeSendAsync()) return;
            QuantumParticleHUD.SetExcited(true);
            var confirmBtn = this.FindControl<Button>("ConfirmBtn");
            var overlay = this.FindControl<Border>("SealFlashOverlay");
            if (confirmBtn != null) {
                confirmBtn.IsEnabled = false;
                confirmBtn.Content = "⏳ Sealing...";
            }
            if (overlay != null) {
                overlay.IsVisible = true;
                overlay.Opacity = 0.9;
                await Task.Delay(200);
                // Fades the overlay in steps of 0.15 (0.9, 0.75, 0.6 and so on) about 30 ms apart,
                // then hides it.
                for (double o = 0.9; o >= 0; o -= 0.15) {
                    overlay.Opacity = o;
                    await Task.Delay(30);
                }
                overlay.IsVisible = false;
            }
            Console.WriteLine("[SENDVIEW] Calling SendTransactionAsync...");
            string? sentAmount = null;
            try {
                // The amount is taken before the send, so the animation label uses the value
                // entered, whatever the view model holds after the call.
                sentAmount = vm.Amount ?? "0";
                await vm.SendTransactionAsync();
                Console.WriteLine("[SENDVIEW] SendTransactionAsync completed.");
                // Success needs both the flag and a non-empty hash; otherwise no animation is
                // shown.
                if (vm.ShowSuccess && !string.IsNullOrEmpty(vm.TxHash)) {
                    QuantumParticleHUD.PlayAuthSuccess();
                    // Clearing the flag here means the re-enable reset in OnPropertyChanged does
                    // not also fire for this send.
                    vm.ShowSuccess = false;
                    if (_quantumAnimation != null) await _quantumAnimation.ShowAsync($"{sentAmount} IXLAZA", vm.TxHash, async () => {
                        Console.WriteLine("[SENDVIEW] Animation closed - triggering balance refresh RPC");
                        await vm.RefreshAllBalancesAsync();
                        vm.ResetForm();
                    }, vm.ProofToken);
                } else sentAmount = null;
            } catch (Exception ex) { Console.WriteLine($"[SENDVIEW] Error: {ex.Message}"); }
            finally {
                QuantumParticleHUD.SetExcited(false);
                // The button is restored only while it still carries the sealing label, so a label
                // set elsewhere during the send is left as it is.
                if (confirmBtn != null && confirmBtn.Content?.ToString() == "⏳ Sealing...") {
                    confirmBtn.IsEnabled = true;
                    confirmBtn.Content = "🖂✍︎ SEAL & SEND";
                }
            }
        } else Console.WriteLine("[SENDVIEW] DataContext is NOT SendViewModel!");
    }
    async protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        try
        {
            base.OnPropertyChanged(e);
            // Reacts only to the change to enabled, never to the change to disabled.
            if (e.Property.Name == "IsEffectivelyEnabled" && e.NewValue is bool isEnabled && isEnabled)
            {
                var vm = DataContext as SendViewModel;
                if (vm != null && vm.ShowSuccess)
                {
                    Console.WriteLine("[SENDVIEW] View re-enabled, resetting success screen");
                    vm.ResetForm();
                    await vm.InitializeAsync();
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("VIEW", "SendView.OnPropertyChanged failed", ex);
        }
    }
    // ══════════════════════════════════════════════════════════════
    //  Password Overlay (inline modal)
    // ══════════════════════════════════════════════════════════════
    async private Task<bool> ShowPasswordOverlayAsync()
    {
        // Populate preview
        var vm = DataContext as SendViewModel;
        if (OverlayAmount != null) OverlayAmount.Text = $"{vm?.Amount ?? "0"} IXLAZA";
        if (OverlayRecipient != null) OverlayRecipient.Text = vm?.RecipientAddress ?? "";
        if (OverlayPasswordBox != null) OverlayPasswordBox.Text = "";
        if (OverlayStatus != null) OverlayStatus.Text = "";
        // Attempts and the busy flag restart at zero for each prompt.
        _pwAttempts = 0;
        _pwVerifying = false;
        // Show overlay
        _pwTcs = new TaskCompletionSource<bool>();
        if (PasswordOverlay != null)
            PasswordOverlay.IsVisible = true;
        QuantumParticleHUD.SetExcited(true);
        OverlayPasswordBox?.Focus();
        try
        {
            // Awaiting here suspends the caller until the handler sets a result.
            return await _pwTcs.Task;
        }
        finally
        {
            if (PasswordOverlay != null)
                PasswordOverlay.IsVisible = false;
            QuantumParticleHUD.SetExcited(false);
            // Nulling the field makes any later TrySetResult from the handler a no-op once the
            // prompt is closed.
            _pwTcs = null;
        }
    }
    async private void HandleOverlayAuthorizeAsync()
    {
        // Guards against a second press while a verification is still awaiting.
        if (_pwVerifying) return;
        var pw = OverlayPasswordBox?.Text ?? "";
        if (string.IsNullOrWhiteSpace(pw))
        {
            SetOverlayStatus(LanguageService.Instance.Get("enter_password"), "#FF6B8A");
            return;
        }
        _pwVerifying = true;
        if (OverlayAuthorizeBtn != null) OverlayAuthorizeBtn.IsEnabled = false;
        SetOverlayStatus(LanguageService.Instance.Get("send_status_verifying"), "#FFD54A");
        try
        {
            bool ok = await WalletService.Instance.VerifyPasswordAsync(pw);
            if (ok)
            {
                SetOverlayStatus(LanguageService.Instance.Get("send_status_authorized"), "#3BE8B0");
                QuantumParticleHUD.PlayAuthSuccess();
                // The short pause leaves the authorized status on screen before the overlay
                // closes.
                await Task.Delay(430);
                _pwTcs?.TrySetResult(true);
            }
            else
            {
                _pwAttempts++;
                if (OverlayPasswordBox != null) OverlayPasswordBox.Text = "";
                // Allows three tries: after one miss 2 remain, after two misses 1 remains, and the
                // third miss completes the prompt with false.
                if (_pwAttempts >= 3)
                {
                    SetOverlayStatus(LanguageService.Instance.Get("send_err_too_many"), "#FF6B8A");
                    _pwTcs?.TrySetResult(false);
                }
                else
                {
                    int remaining = 3 - _pwAttempts;
                    SetOverlayStatus(LanguageService.Instance.Get("unlock_err_incorrect_attempts", remaining), "#FF6B8A");
                }
            }
        }
        catch (Exception ex)
        {
            // A thrown error shows a message but neither counts as an attempt nor completes the
            // prompt, so the user can try again.
            SetOverlayStatus(LanguageService.Instance.Get("send_err_generic", ex.Message), "#FF6B8A");
        }
        finally
        {
            _pwVerifying = false;
            if (OverlayAuthorizeBtn != null) OverlayAuthorizeBtn.IsEnabled = true;
        }
    }
    /// <summary>
    /// Mirrors the layout of the Windows GDI BITMAPINFO structure, with bmiColors marshaled as a
    /// fixed array of one int.
    /// </summary>
    private struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public int[] bmiColors;
    }
    /// <summary>
    /// Fields follow the Windows GDI BITMAPINFOHEADER order, which must be kept for marshaling.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }
}

#region QR scan support (ZXing)
/// <summary>
/// Builds the whole grayscale buffer once in the constructor, one byte per pixel in row-major
/// order.
/// </summary>
internal class SkiaSharpLuminanceSource : LuminanceSource
{
    private readonly byte[] _luminances;
    public SkiaSharpLuminanceSource(SKBitmap bitmap) : base(bitmap.Width, bitmap.Height)
    {
        _luminances = new byte[bitmap.Width * bitmap.Height];
        for (int y = 0; y < bitmap.Height; y++)
        {
            for (int x = 0; x < bitmap.Width; x++)
            {
                var color = bitmap.GetPixel(x, y);
                // Weights are 0.299, 0.587 and 0.114 in integer form; pure red 255 gives
                // 255*299/1000 = 76, and white gives 255.
                _luminances[y * bitmap.Width + x] = (byte)((color.Red * 299 + color.Green * 587 + color.Blue * 114) / 1000);
            }
        }
    }
    public override byte[] Matrix => _luminances;
    public override byte[] getRow(int y, byte[] row)
    {
        // Reuses the caller's buffer when it is long enough, otherwise allocates one of exactly
        // Width bytes.
        if (row == null || row.Length < Width) row = new byte[Width];
        // Row y starts at y*Width; with width 100, row 3 is copied from offset 300.
        Array.Copy(_luminances, y * Width, row, 0, Width);
        return row;
    }
}
#endregion
