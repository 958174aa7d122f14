/*
 * Lets the user pick a wallet, unlock its private key with a password, and then copy the key to
 * the clipboard or save it to a text file. LoadWallets fills _wallets and the selector in the same
 * order as WalletService's list, so a selector index also serves as the wallet index passed to
 * GetPrivateKeysAsync. A successful unlock stores the key, wallet name and address in fields that
 * the copy and save handlers read, and swaps the password panel for the keys panel. Hiding or
 * closing blanks the stored key, and closing is only signalled through OnCloseRequested for the
 * host to act on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using MelleVo.Core.Services;
using MelleVo.Core.Models;
using Avalonia.Threading;

namespace MelleVo.UI.Views.Dialogs
{
    public partial class ExportKeysDialog : UserControl
    {
        /// <summary>
        /// Raised by Escape and the close button. The dialog does not remove itself, so whoever
        /// shows it must subscribe and close it.
        /// </summary>
        public event Action? OnCloseRequested;

        private void RequestClose()
        {
            OnCloseRequested?.Invoke();
        }

        /// <summary>
        /// Kept parallel to WalletSelector.Items: entry i describes selector row i and
        /// WalletService wallet i.
        /// </summary>
        private List<WalletKeyItem> _wallets = new();
        /// <summary>
        /// Set only after a successful unlock and read by the copy and save handlers. Hide and
        /// close reset it to empty.
        /// </summary>
        private string _currentPrivateKey = "";
        private string _currentWalletName = "";
        private string _currentAddress = "";

        public ExportKeysDialog()
        {
            InitializeComponent();
            
            // Registered for both tunnel and bubble routes with handledEventsToo, so Escape still
            // closes the dialog when a focused child such as the password box has already handled
            // the key.
            this.AddHandler(InputElement.KeyDownEvent, (_s, _e) =>
            {
                if (_e.Key == Key.Escape) RequestClose();
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
            
            // Wallets are read on Loaded rather than in the constructor. The Clear calls at the
            // start of LoadWallets make a repeated load rebuild the list instead of appending to
            // it.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            LoadWallets();
        }

        private void LoadWallets()
        {
            try
            {
                _wallets.Clear();
                WalletSelector.Items.Clear();

                var walletService = WalletService.Instance;
                var wallets = walletService.Wallets;

                foreach (var wallet in wallets)
                {
                    // The item's PrivateKey is not filled with the real key here. The key is only
                    // fetched in UnlockButton_Click.
                    var item = new WalletKeyItem
                    {
                        Name = wallet.Name ?? LanguageService.Instance.Get("expk_default_wallet_name"),
                        Address = wallet.Address ?? "",
                        PrivateKey = "[encrypted]"
                    };
                    _wallets.Add(item);
                    // Addresses longer than 16 characters become the first 8 characters, then
                    // "...", then the last 8. For example, a 42-character address shows as 8+3+8 =
                    // 19 characters, while one of 16 characters or fewer is shown whole.
                    var shortAddress = item.Address.Length > 16 ? $"{item.Address[..8]}...{item.Address[^8..]}" : item.Address;
                    WalletSelector.Items.Add($"{item.Name} ({shortAddress})");
                }

                // Preselecting the first wallet lets Unlock work without the user touching the
                // selector. With no wallets the index stays -1, and Unlock reports that a wallet
                // must be chosen.
                if (_wallets.Count > 0)
                    WalletSelector.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Failures are only logged. Rows added before the exception remain in both the
                // selector and _wallets.
                Console.WriteLine($"[EXPORT KEYS] Error loading wallets: {ex.Message}");
            }
        }

        private async void UnlockButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var password = PasswordBox.Text ?? "";

            if (string.IsNullOrWhiteSpace(password))
            {
                PasswordErrorText.Text = LanguageService.Instance.Get("expk_err_enter_password");
                return;
            }

            if (WalletSelector.SelectedIndex < 0 || _wallets.Count == 0)
            {
                PasswordErrorText.Text = LanguageService.Instance.Get("expk_err_select_wallet");
                return;
            }

            try
            {
                PasswordErrorText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFD700"));
                PasswordErrorText.Text = LanguageService.Instance.Get("expk_status_verifying");

                var selectedIndex = WalletSelector.SelectedIndex;
                var selectedWallet = _wallets[selectedIndex];
                // The selector index is used as the service's wallet index. This holds only while
                // the selector order matches WalletService.Wallets as built in LoadWallets.
                var (privateKey, seedPhrase) = await WalletService.Instance.GetPrivateKeysAsync(selectedIndex, password);

                // Both values being null is treated as a wrong password. If only the private key
                // is null and a seed phrase came back, unlock still succeeds and the key is shown
                // as not available.
                if (privateKey == null && seedPhrase == null)
                {
                    PasswordErrorText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                    PasswordErrorText.Text = LanguageService.Instance.Get("expk_err_incorrect_password");
                    return;
                }

                _currentWalletName = selectedWallet.Name;
                _currentAddress = selectedWallet.Address;
                // Falls back to localized text so that copy and save never receive null. In that
                // case the text itself is what they export.
                _currentPrivateKey = privateKey ?? LanguageService.Instance.Get("expk_not_available");

                WalletNameText.Text = LanguageService.Instance.Get("expk_wallet_label", _currentWalletName);
                AddressText.Text = LanguageService.Instance.Get("expk_address_label", _currentAddress);
                PrivateKeyText.Text = !string.IsNullOrEmpty(privateKey)
                    ? privateKey
                    : LanguageService.Instance.Get("expk_privkey_not_available");

                // Show keys panel, hide password panel
                PasswordPanel.IsVisible = false;
                KeysPanel.IsVisible = true;

                Console.WriteLine($"[EXPORT KEYS] Successfully unlocked keys for {_currentWalletName}");
            }
            catch (Exception ex)
            {
                PasswordErrorText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                PasswordErrorText.Text = LanguageService.Instance.Get("expk_error_prefix", ex.Message);
                Console.WriteLine($"[EXPORT KEYS] Error: {ex.Message}");
            }
        }

        private async void CopyButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // With no TopLevel there is no clipboard, and the copy silently does nothing.
                var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    var exportText = LanguageService.Instance.Get("expk_export_clipboard", _currentWalletName, _currentAddress, _currentPrivateKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await clipboard.SetTextAsync(exportText);
                    CopyButton.Content = LanguageService.Instance.Get("expk_copied");
                    // The key is captured now so that the delayed clear compares against what was
                    // copied, even if hide or close has since reset the field.
                    var copiedKey = _currentPrivateKey;
                    _ = Task.Run(async () => {
                        await Task.Delay(60000);
                        try {
                            // The clipboard taken at copy time is used (a closed dialog has no
                            // TopLevel), on the UI thread. Nothing awaits this task, so any
                            // failure is swallowed here rather than surfacing.
                            await Dispatcher.UIThread.InvokeAsync(async () => {
                                // After 60 seconds the clipboard is emptied only if it still
                                // contains that key, so anything the user copied in the meantime
                                // is left alone.
                                if ((await clipboard.GetTextAsync())?.Contains(copiedKey) == true) {
                                    await clipboard.SetTextAsync("");
                                }
                            });
                        } catch {}
                    });
                    // The button shows the copied label for two seconds and then reverts. The
                    // clipboard clear runs on its own timer.
                    await Task.Delay(2000);
                    CopyButton.Content = LanguageService.Instance.Get("expk_copy_btn");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EXPORT KEYS] Error copying: {ex.Message}");
            }
        }

        private async void SaveButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this);
                if (topLevel == null) return;

                // Builds a suggested name, for example "My Wallet" becomes
                // "my_wallet_private_keys.txt". The user may change it in the picker.
                var fileName = _currentWalletName.Replace(" ", "_").ToLower() + "_private_keys.txt";
                var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                    new Avalonia.Platform.Storage.FilePickerSaveOptions
                    {
                        Title = LanguageService.Instance.Get("expk_save_dialog_title"),
                        SuggestedFileName = fileName,
                        FileTypeChoices = new[]
                        {
                            new Avalonia.Platform.Storage.FilePickerFileType(LanguageService.Instance.Get("expk_filetype_text"))
                            {
                                Patterns = new[] { "*.txt" }
                            }
                        }
                    });

                // A null file means the picker was cancelled, so nothing is written and no
                // notification appears.
                if (file != null)
                {
                    // Unlike the clipboard template, the file template also receives the key's
                    // length.
                    var exportText = LanguageService.Instance.Get("expk_export_file", _currentWalletName, _currentAddress, _currentPrivateKey, _currentPrivateKey.Length, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    await using (var stream = await file.OpenWriteAsync())
                    await using (var writer = new StreamWriter(stream))
                    {
                        await writer.WriteAsync(exportText);

                        NotificationService.Instance.Success(
                            LanguageService.Instance.Get("expk_notify_export_complete_title"),
                            LanguageService.Instance.Get("expk_notify_export_complete_msg")
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Picker, open and write failures all land here and are both logged and shown to
                // the user, whereas copy errors are only logged.
                Console.WriteLine($"[EXPORT KEYS] Error saving: {ex.Message}");
                NotificationService.Instance.Error(
                    LanguageService.Instance.Get("expk_notify_export_failed_title"),
                    ex.Message
                );
            }
        }

        private void HideButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Clears the key and password but leaves the wallet name and address labels as they
            // are. The next unlock overwrites them.
            _currentPrivateKey = "";
            PrivateKeyText.Text = "";
            PasswordBox.Text = "";
            PasswordErrorText.Text = "";
            KeysPanel.IsVisible = false;
            PasswordPanel.IsVisible = true;
        }

        private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Only the stored key string is reset before the host is asked to close. The on-screen
            // key text is not cleared here.
            _currentPrivateKey = "";
            RequestClose();
        }
    }
}
