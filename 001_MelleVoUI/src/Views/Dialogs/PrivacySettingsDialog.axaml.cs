/*
 * Lets the user switch privacy mode on or off for each wallet, then pushes the result to the
 * wallet store and the daemon. On load, the wallets from WalletService are copied into
 * WalletPrivacyModel rows, and each row remembers its starting privacy state. Toggles edit only
 * these rows and set _hasChanges. Apply walks the rows, writes each changed one back to the wallet
 * with the same address, registers or disables it with the daemon, saves the wallets, re-registers
 * keys and sets the global privacy flag. Every close goes through RequestClose, which raises
 * OnCloseRequested so the host can remove the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.UI.Views.Dialogs
{
    public partial class PrivacySettingsDialog : UserControl
    {
        /// <summary>
        /// Per-wallet edit rows bound to WalletCardsPanel. Edits live only here until Apply copies
        /// them onto the real wallets.
        /// </summary>
        private ObservableCollection<WalletPrivacyModel> _walletModels;
        /// <summary>
        /// Set by any toggle click, even one that flips a row back to where it started. It only
        /// lets Apply skip all work when nothing was clicked.
        /// </summary>
        private bool _hasChanges = false;

        /// <summary>
        /// The dialog never removes itself; whoever hosts it must subscribe. With no subscriber, a
        /// close request does nothing.
        /// </summary>
        public event Action? OnCloseRequested;
        private void RequestClose() => OnCloseRequested?.Invoke();

        public PrivacySettingsDialog()
        {
            // Created before InitializeComponent and UpdatePrivacyCount, so the count can read 0
            // of 0 instead of failing on a null collection.
            _walletModels = new ObservableCollection<WalletPrivacyModel>();
            InitializeComponent();

            // ENTER KEY SUPPORT FOR PRIVACY SETTINGS
            this.AddHandler(InputElement.KeyDownEvent, (_s, _e) =>
            {
                // The handler is registered for tunnel and bubble with handled events included, so
                // Enter closes even when a child control already handled the key. Enter discards
                // pending toggles; it does not apply them.
                if (_e.Key == Key.Enter)
                {
                    // Close on Enter key (same as X button - no dialog, just close)
                    RequestClose();
                }
            }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);

            // This needs PrivacyCountText, which exists only after InitializeComponent.
            UpdatePrivacyCount();
            
            // Load wallets when dialog opens
            this.Loaded += OnLoaded;
        }

        /// <summary>
        /// This is async void because it is an event handler. LoadWalletsAsync catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            await LoadWalletsAsync();
        }

        private async Task LoadWalletsAsync()
        {
            try
            {
                // Clearing first keeps a repeated Loaded event from duplicating rows.
                _walletModels.Clear();

                // Access wallets property directly from WalletService
                var wallets = WalletService.Instance.Wallets;
                foreach (var wallet in wallets)
                {
                    // A null name falls back to "Wallet " plus the Id. A null address or key
                    // becomes an empty string, so later Address matching and IsNullOrEmpty checks
                    // still work. OriginalPrivacyState is the baseline that Apply compares
                    // against.
                    var model = new WalletPrivacyModel
                    {
                        WalletName = wallet.Name ?? $"Wallet {wallet.Id}",
                        Address = wallet.Address ?? "",
                        Balance = wallet.Balance,
                        IsPrivacyEnabled = wallet.IsPrivacyEnabled,
                        OriginalPrivacyState = wallet.IsPrivacyEnabled,
                        ViewKey = wallet.ViewKey ?? "",
                        ViewKeyHash = wallet.ViewKeyHash ?? ""
                    };
                    _walletModels.Add(model);
                }

                WalletCardsPanel.ItemsSource = _walletModels;
                UpdatePrivacyCount();

            }
            catch (Exception ex)
            {
                await ShowNotificationAsync($"Error loading wallets: {ex.Message}", false);
            }
        }

        private void UpdatePrivacyCount()
        {
            var total = _walletModels.Count;
            var privacyEnabled = _walletModels.Count(w => w.IsPrivacyEnabled);
            // The localized text receives the enabled count, then the total. For example, two
            // enabled out of five wallets passes 2 and 5.
            PrivacyCountText.Text = LanguageService.Instance.Get("priv_count", privacyEnabled, total);
        }

        private async void TogglePrivacy_Click(object? sender, RoutedEventArgs e)
        {
            // The button's Tag carries the wallet address that picks the row. Clicks from senders
            // without a string Tag are ignored.
            if (sender is Button btn && btn.Tag is string address)
            {
                try
                {
                    // Only the first row with that address is toggled, so duplicate addresses
                    // leave the later rows untouched.
                    var model = _walletModels.FirstOrDefault(w => w.Address == address);
                    if (model != null)
                    {
                        // Generate view key when enabling privacy
                        if (!model.IsPrivacyEnabled)
                        {
                            // Generate view key if not already present
                            if (string.IsNullOrEmpty(model.ViewKey))
                            {
                                // A key is created only when the row has none. Disabling and
                                // re-enabling in one session, or a wallet with a stored key,
                                // therefore keeps the same key and hash.
                                model.ViewKey = GenerateViewKey();
                                model.ViewKeyHash = ComputeKeccak256Hash(model.ViewKey);
                            }
                            model.IsPrivacyEnabled = true;
                        }
                        else
                        {
                            model.IsPrivacyEnabled = false;
                        }
                        _hasChanges = true;

                        // Refresh the UI to show updated state
                        // Programmatically refresh the UI to show updated state
                        WalletCardsPanel.ItemsSource = null;
                        // Setting the source to null and back makes the panel rebuild its cards
                        // from the rows' current values.
                        WalletCardsPanel.ItemsSource = _walletModels;
                        UpdatePrivacyCount();
                    }
                }
                catch (Exception ex)
                {
                    await ShowNotificationAsync($"Error toggling privacy: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// Generates a random view key for privacy mode.
        /// </summary>
        private string GenerateViewKey()
        {
            // 32 random bytes become 64 lowercase hex characters, so bytes 0xAB, 0x01 start the
            // string as "ab01".
            var bytes = new byte[32]; // 256-bit key
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Computes SHA-256 hash (represents Keccak256 in .NET).
        /// </summary>
        private string ComputeKeccak256Hash(string viewKey)
        {
            try
            {
                // This hashes the UTF-8 bytes of the hex text, not the decoded key bytes. A
                // 64-character key yields a 64-character lowercase SHA-256 hex digest.
                var bytes = System.Text.Encoding.UTF8.GetBytes(viewKey);
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes);
                    return Convert.ToHexString(hash).ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PRIVACY] Hash computation error: {ex.Message}");
                return viewKey; // Fallback
            }
        }

        private async void ApplyButton_Click(object? sender, RoutedEventArgs e)
        {
            // With no clicks, the dialog closes without saving anything or calling the daemon.
            if (!_hasChanges)
            {
                RequestClose();
                return;
            }

            try
            {
                // Apply privacy settings to wallets
                var wallets = WalletService.Instance.Wallets.ToList();
                var successCount = 0;
                var failCount = 0;

                foreach (var model in _walletModels)
                {
                    var wallet = wallets.FirstOrDefault(w => w.Address == model.Address);
                    // Only rows whose state differs from where they started are handled. A row
                    // with no wallet of the same address is skipped and counted as neither success
                    // nor failure.
                    if (wallet != null && model.IsPrivacyEnabled != model.OriginalPrivacyState)
                    {
                        // The wallet is changed before the daemon call, so its local state flips
                        // even if registration fails, and that state is saved below.
                        wallet.IsPrivacyEnabled = model.IsPrivacyEnabled;

                        // Send privacy mode request to daemon
                        if (model.IsPrivacyEnabled)
                        {
                            // Enable privacy mode in Core wallet with view key
                            wallet.ViewKey = model.ViewKey;
                            wallet.ViewKeyHash = model.ViewKeyHash;

                            try
                            {
                                var daemonService = DaemonHttpService.Instance;
                                // When there is no daemon instance, the change counts as neither
                                // success nor failure.
                                if (daemonService != null)
                                {
                                    Console.WriteLine($"🔐 [PRIVACY] Registering {wallet.Address.Substring(0, 12)}... with daemon");

                                    // Register wallet with daemon's privacy mode
                                    var success = await daemonService.RegisterPrivacyWalletAsync(wallet.Address, model.ViewKeyHash);
                                    if (success)
                                    {
                                        successCount++;
                                        Console.WriteLine($"✅ [PRIVACY] Successfully registered privacy for {wallet.Name}");
                                    }
                                    else
                                    {
                                        failCount++;
                                        Console.WriteLine($"❌ [PRIVACY] Failed to register privacy for {wallet.Name}");
                                    }
                                }
                            }
                            catch (Exception registerEx)
                            {
                                failCount++;
                                Console.WriteLine($"❌ [PRIVACY] Registration exception: {registerEx.Message}");
                            }
                        }
                        else
                        {
                            // Disable privacy mode
                            wallet.ViewKey = null;
                            // Only the wallet's keys are cleared. The row keeps its key, so
                            // re-enabling before closing reuses it.
                            wallet.ViewKeyHash = null;

                            try
                            {
                                var daemonService = DaemonHttpService.Instance;
                                if (daemonService != null)
                                {
                                    Console.WriteLine($"🔓 [PRIVACY] Disabling privacy for {wallet.Address.Substring(0, 12)}...");
                                    // Disable privacy mode in daemon
                                    var success = await daemonService.DisablePrivacyModeAsync(wallet.Address);
                                    if (success)
                                    {
                                        successCount++;
                                        Console.WriteLine($"✅ [PRIVACY] Successfully disabled privacy for {wallet.Name}");
                                    }
                                    else
                                    {
                                        failCount++;
                                    }
                                }
                            }
                            catch (Exception disableEx)
                            {
                                failCount++;
                                Console.WriteLine($"❌ [PRIVACY] Disable exception: {disableEx.Message}");
                            }
                        }
                    }
                }

                // Save wallet states
                await WalletService.Instance.SaveWalletsAsync();

                // Ensure SPHINCS+ keys are registered for wallets whose privacy state changed
                foreach (var model in _walletModels)
                {
                    // This runs for every changed row, whatever the daemon result was and whether
                    // or not a wallet matched.
                    if (model.IsPrivacyEnabled != model.OriginalPrivacyState)
                    {
                        try
                        {
                            Console.WriteLine($"🔐 [PRIVACY] Re-registering SPHINCS+ key for {model.Address.Substring(0, 12)}...");
                            await WalletService.Instance.EnsureWalletRegisteredAsync(model.Address);
                        }
                        catch (Exception vkEx)
                        {
                            // Non-fatal - SPHINCS+ may already be registered
                            Console.WriteLine($"⚠️ [PRIVACY] SPHINCS+ re-registration warning: {vkEx.Message}");
                        }
                    }
                }

                // Update privacy mode service
                var anyPrivacyEnabled = _walletModels.Any(w => w.IsPrivacyEnabled);
                // The global flag turns on when at least one row is enabled, so one of three
                // wallets enabled turns it on.
                PrivacyModeService.Instance.SetEnabled(anyPrivacyEnabled);

                // On any failure the dialog stays open. OriginalPrivacyState is not updated, so
                // pressing Apply again resends every changed row, including those that already
                // succeeded.
                if (failCount > 0)
                {
                    await ShowNotificationAsync($"Privacy settings could not be applied for {failCount} wallet(s) ({successCount} succeeded).", false);
                    return;
                }

                // Show success message
                await ShowNotificationAsync("Privacy settings applied successfully!", true);

                // Close dialog
                RequestClose();
            }
            catch (Exception ex)
            {
                // This catches a failed save or other error outside the per-wallet daemon calls,
                // and the dialog stays open.
                await ShowNotificationAsync($"Error applying settings: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Closing here discards the toggles. Wallets change only in ApplyButton_Click.
        /// </summary>
        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        /// <summary>
        /// This behaves like Cancel and the Enter key: it closes without applying.
        /// </summary>
        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        private async Task ShowNotificationAsync(string message, bool isSuccess)
        {
            // Messages go only to the console with a success or failure marker. Nothing is
            // awaited, so the task completes synchronously.
            Console.WriteLine($"{(isSuccess ? "✅" : "❌")} {message}");
        }
    }
}
