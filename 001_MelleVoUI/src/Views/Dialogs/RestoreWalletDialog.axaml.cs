/*
 * Lets the user restore a wallet from a 25-word seed phrase, a new password and an optional name,
 * inside a dialog that a host closes when OnCloseRequested fires. While the phrase is typed,
 * SeedPhraseBox_TextChanged shows a live word count and a checksum result. RestoreButton_Click
 * checks the shared SeedRestoreRateLimiter and validates the inputs, then calls
 * WalletService.RestoreWalletAsync and asks the daemon about the resulting address. Only a failed
 * checksum or a failed service result counts as a failed attempt. UpdateAttemptsDisplay refreshes
 * the rate-limit texts and the restore button after each attempt.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using MelleVo.Core.Services;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;

namespace MelleVo.UI.Views.Dialogs;

public partial class RestoreWalletDialog : UserControl
{
    /// <summary>
    /// Raised by Escape, Cancel, Close and after a successful restore; the dialog never closes
    /// itself, so a host must subscribe.
    /// </summary>
    public event Action? OnCloseRequested;
    private void RequestClose() => OnCloseRequested?.Invoke();
    /// <summary>
    /// Taken from the shared singleton, so attempt counts and lockouts apply across every instance
    /// of this dialog.
    /// </summary>
    private readonly SeedRestoreRateLimiter _rateLimiter;
    /// <summary>
    /// Blocks a second restore while the first is still awaiting; cleared in the finally block of
    /// RestoreButton_Click.
    /// </summary>
    private bool _isProcessing = false;
    /// <summary>
    /// On Linux and Android the status messages are built without their leading emoji.
    /// </summary>
    private static readonly bool _emojiTofus = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || OperatingSystem.IsAndroid();

    /// <summary>
    /// Set only on the success path, together with RestoredAddress, so the host can read both after
    /// the dialog closes.
    /// </summary>
    public bool WalletRestored { get; private set; }
    public string? RestoredAddress { get; private set; }

    public RestoreWalletDialog()
    {
        _rateLimiter = SeedRestoreRateLimiter.Instance;
        this.InitializeComponent();
        // Registered for both tunnel and bubble with handledEventsToo set, so Escape closes the
        // dialog even when a focused child has already handled the key.
        this.AddHandler(KeyDownEvent, (_s, _e) => { if (_e.Key == Key.Escape) RequestClose(); }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, true);

        // Wire up word count tracking
        SeedPhraseBox.TextChanged += SeedPhraseBox_TextChanged;

        // Initialize language
        WordCountText.Text = LanguageService.Instance.Get("rst_word_count", 0);

        // Runs before the lockout check below, which additionally disables all four input boxes,
        // something UpdateAttemptsDisplay does not do.
        UpdateAttemptsDisplay();

        // Disable restore if locked out
        if (!_rateLimiter.CanAttemptRestore(out _))
        {
            RestoreButton.IsEnabled = false;
            SeedPhraseBox.IsEnabled = false;
            PasswordBox.IsEnabled = false;
            ConfirmPasswordBox.IsEnabled = false;
            WalletNameBox.IsEnabled = false;
        }
    }

    /// <summary>
    /// Counts words the same way the restore does, on spaces, tabs and line breaks with empty
    /// entries dropped. For example "Abandon  ability\n" gives 2 words.
    /// </summary>
    private void SeedPhraseBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var text = SeedPhraseBox.Text ?? "";
        var words = text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var count = words.Length;
        
        WordCountText.Text = LanguageService.Instance.Get("rst_word_count", count);
        
        // Only an exact 25-word phrase is checked, lowercased and single-space joined, so case and
        // extra whitespace never affect the checksum result.
        if (count == 25)
        {
            var phrase = string.Join(" ", words.Select(w => w.ToLowerInvariant()));
            if (BIP39Service.ValidateMnemonic(phrase))
            {
                WordCountText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
                WordCountText.Text = LanguageService.Instance.Get("rst_words_valid", count);
            }
            else
            {
                WordCountText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
                WordCountText.Text = LanguageService.Instance.Get("rst_words_invalid", count);
            }
        }
        else if (count > 25)
        {
            WordCountText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
            WordCountText.Text = LanguageService.Instance.Get("rst_words_toomany", count);
        }
        else if (count > 0)
        {
            WordCountText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
        }
        else
        {
            WordCountText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8aaacc"));
        }
    }

    /// <summary>
    /// Shows the remaining attempts out of a fixed total of 3 and sets the title, colours and
    /// restore button to match the limiter state.
    /// </summary>
    private void UpdateAttemptsDisplay()
    {
        var remaining = _rateLimiter.GetRemainingAttempts();
        var status = _rateLimiter.GetLockoutStatus();

        AttemptsText.Text = LanguageService.Instance.Get("rst_attempts_remaining", remaining, 3);

        // A lockout replaces the count text with the limiter's own message and disables the
        // button. Otherwise the button is re-enabled, which is how it recovers after a restore.
        if (!_rateLimiter.CanAttemptRestore(out var msg))
        {
            AttemptsText.Text = msg;
            AttemptsText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
            RateLimitTitle.Text = LanguageService.Instance.Get("rst_locked_title");
            RateLimitTitle.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
            RateLimitMessage.Text = LanguageService.Instance.Get("rst_locked_msg");
            RestoreButton.IsEnabled = false;
            RestoreButton.Content = LanguageService.Instance.Get("rst_locked_btn");
        }
        else if (remaining < 3)
        {
            AttemptsText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
            RateLimitTitle.Text = LanguageService.Instance.Get("rst_ratelimited_title");
            RateLimitTitle.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
            RestoreButton.IsEnabled = true;
        }
        else
        {
            AttemptsText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
            RateLimitTitle.Text = LanguageService.Instance.Get("rst_ready");
            RateLimitTitle.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
            RestoreButton.IsEnabled = true;
        }
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Async void click handlers can re-enter while an earlier click is still awaiting, so
        // later clicks return at once.
        if (_isProcessing) return;

        // Check rate limit
        if (!_rateLimiter.CanAttemptRestore(out var rateLimitMsg))
        {
            ShowError(rateLimitMsg);
            UpdateAttemptsDisplay();
            return;
        }

        var seedPhrase = SeedPhraseBox.Text?.Trim() ?? "";
        var walletName = WalletNameBox.Text?.Trim() ?? "Restored Wallet";
        // Passwords are not trimmed, unlike the name and phrase, so surrounding spaces count
        // toward the length and the match.
        var password = PasswordBox.Text ?? "";
        var confirmPassword = ConfirmPasswordBox.Text ?? "";

        // Validate seed phrase
        var words = seedPhrase.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // A wrong word count, a blank name and every password error return without recording a
        // failed attempt. Only the checksum failure below consumes one.
        if (words.Length != 25)
        {
            ShowError($"Invalid seed phrase: expected 25 words, got {words.Length}");
            return;
        }

        var normalizedPhrase = string.Join(" ", words.Select(w => w.ToLowerInvariant()));
        
        // STRICT BIP39 Validation — checksum MUST pass
        if (!BIP39Service.ValidateMnemonic(normalizedPhrase))
        {
            ShowError("Invalid mnemonic - checksum validation failed. Please check your words.");
            // A phrase with 25 words that fails the checksum costs one of the limited attempts.
            _rateLimiter.RecordFailedAttempt();
            UpdateAttemptsDisplay();
            return;
        }

        // Validate inputs
        if (string.IsNullOrWhiteSpace(walletName))
        {
            // Covers a name that is empty or whitespace after trimming; the ?? default above only
            // applies when Text is null.
            walletName = "Restored Wallet";
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError("Please enter a password for the restored wallet");
            return;
        }

        if (password.Length < 8)
        {
            ShowError("Password must be at least 8 characters");
            return;
        }

        if (password != confirmPassword)
        {
            ShowError("Passwords do not match");
            return;
        }

        _isProcessing = true;
        // Re-enabled in finally through UpdateAttemptsDisplay, unless the limiter is locked by
        // then.
        RestoreButton.IsEnabled = false;
        RestoreButton.Content = LanguageService.Instance.Get("rst_restoring_btn");

        try
        {
            // Step 1: Validate seed phrase
            ShowStatus("Validating seed phrase...", "#FFD700");
            await Task.Delay(300); // Small delay for UX feedback

            // Step 2: Initialize crypto services and restore
            ShowStatus("Regenerating Kyber768 + SPHINCS+ keys...", "#FFD700");

            var walletService = WalletService.Instance;
            var restoreResult = await walletService.RestoreWalletAsync(walletName, normalizedPhrase, password);

            if (restoreResult != null && restoreResult.Success)
            {
                // After wallet restore, fetch from daemon (we know the address now)
                _ = walletService.RestorePrivacyFromDaemonAsync(restoreResult);

                // Verify the address on chain with the daemon
                var verifyMsg = _emojiTofus ? "Verifying address on chain (quantum defense)..." : "🛡️ Verifying address on chain (quantum defense)...";
                ShowStatus(verifyMsg, "#FFD700");

                // A null address is sent as an empty string. Only the balance and the daemon
                // message are used from the result.
                var (exists, balance, daemonMsg) = await _rateLimiter.ValidateAddressWithDaemonAsync(restoreResult.Address ?? "");

                // The "rate limit" substring check gives a warning but still counts as a
                // successful restore. When neither branch matches, nothing about verification is
                // shown.
                if (daemonMsg != null && daemonMsg.Contains("rate limit"))
                {
                    // Daemon rejected our query due to rate limiting - wallet is OK but we can't verify
                    var rateLimitWarning = _emojiTofus ? $"Wallet restored locally. {daemonMsg}" : $"⚠️ Wallet restored locally. {daemonMsg}";
                    ShowStatus(rateLimitWarning, "#FF9500");
                    System.Console.WriteLine($"[SECURITY] Daemon rate limit during verify: {daemonMsg}");
                }
                else if (balance > 0)
                {
                    var balanceMsg = _emojiTofus ? $"Address verified with balance: {balance} IXLAZA" : $"💰 Address verified with balance: {balance} IXLAZA";
                    ShowStatus(balanceMsg, "#00FF88");
                }

                // Record successful restore
                _rateLimiter.RecordSuccessfulRestore();

                WalletRestored = true;
                RestoredAddress = restoreResult.Address;

                var successMsg = _emojiTofus 
                    ? $"Wallet restored successfully!\nAddress: {restoreResult.Address}"
                    : $"✅ Wallet restored successfully!\nAddress: {restoreResult.Address}";
                ShowStatus(successMsg, "#00FF88");
                System.Console.WriteLine($"✅ [RESTORE] Wallet restored: {restoreResult.Address}");

                // The notification shows only the first 16 characters of the address followed by
                // an ellipsis.
                NotificationService.Instance.Success(
                    "Wallet Restored",
                    $"Your wallet has been restored successfully.\nAddress: {restoreResult.Address?.Substring(0, 16)}...");

                // Leaves the success message on screen for two seconds before asking the host to
                // close.
                await Task.Delay(2000);
                RequestClose();
            }
            else
            {
                // A null result and a result without Success both fall back to the generic
                // message, and both consume an attempt.
                var error = restoreResult?.Error ?? "Failed to restore wallet. Please check your seed phrase.";
                ShowError(error);
                _rateLimiter.RecordFailedAttempt();
                System.Console.WriteLine($"❌ [RESTORE] Failed: {error}");
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already exists"))
        {
            ShowError("This wallet already exists in your wallet list.");
            System.Console.WriteLine($"⚠️ [RESTORE] Wallet already exists");
        }
        catch (Exception ex)
        {
            ShowError($"Error: {ex.Message}");
            System.Console.WriteLine($"❌ [RESTORE] Exception: {ex.Message}");
        }
        finally
        {
            // Runs on every exit from the try block, so the guard is always cleared and the button
            // text reset.
            _isProcessing = false;
            RestoreButton.Content = LanguageService.Instance.Get("rst_restore_button");
            UpdateAttemptsDisplay();
        }
    }

    /// <summary>
    /// Shares StatusText with ShowStatus, so whichever call comes last is the one the user sees.
    /// </summary>
    private void ShowError(string message)
    {
        StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
        StatusText.Text = message;
    }

    private void ShowStatus(string message, string color)
    {
        StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color));
        StatusText.Text = message;
    }

    /// <summary>
    /// Cancel and Close behave the same; neither resets WalletRestored.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        RequestClose();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        RequestClose();
    }
}
