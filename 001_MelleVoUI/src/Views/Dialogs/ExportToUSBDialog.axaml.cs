/*
 * Lets the user pick a removable drive and one wallet, then writes that wallet, including its
 * decrypted private key, to the drive as passphrase-encrypted JSON with a separate SHA-256
 * checksum file. When the window loads, the drive scan and the wallet load both start, and each
 * fills a list that is kept index-aligned with a combo box. Each of them enables Export only when
 * the other's list is also non-empty. When no drive is found on Linux or macOS, the user is
 * offered to mount the unmounted devices and the drives are then scanned again. Export checks the
 * selections and the passphrase, fetches the wallet again by address, encrypts and writes two
 * files, and closes with true after a short pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MelleVo.Core.Services;
using MelleVo.Core.Models;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelleVo.UI.Views.Dialogs
{
    public partial class ExportToUSBDialog : Window
    {
        /// <summary>
        /// Kept parallel to DriveSelector: combo index i maps to _removableDrives[i], which
        /// ExportButton_Click relies on. Every scan replaces the whole list.
        /// </summary>
        private List<USBDriveInfo> _removableDrives = new();
        /// <summary>
        /// Kept parallel to WalletSelector in the same order. The private key is not loaded here;
        /// ExportButton_Click fetches it by address only at export time.
        /// </summary>
        private List<WalletExportItem> _wallets = new();

        public ExportToUSBDialog()
        {
            InitializeComponent();
            DialogChrome.Enable(this);
            // Scanning starts on Loaded rather than in the constructor, because the mount prompts
            // are shown modally over this window.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // RefreshDrives is async void and may await a prompt, so LoadWallets can run before
            // the scan finishes. Each side re-checks the other's list when it sets
            // ExportButton.IsEnabled.
            RefreshDrives();
            LoadWallets();
        }

        /// <summary>
        /// Called on load and from the Refresh button. Exceptions are caught here because async
        /// void cannot pass them to a caller.
        /// </summary>
        private async void RefreshDrives()
        {
            try
            {
                _removableDrives = CrossPlatformUSBService.GetRemovableDrives();
                DriveSelector.Items.Clear();

                if (_removableDrives.Count == 0)
                {
                    // With no drives the combo box stays empty, and the platform fallback sets the
                    // status and disables Export.
                    await CheckForUnmountedDevicesAsync();
                }
                else
                {
                    foreach (var drive in _removableDrives)
                    {
                        // Read-only drives are still listed, with a suffix. Writing to them is
                        // refused only in ExportButton_Click, after encryption.
                        var storageInfo = drive.IsWritable ? "" : LanguageService.Instance.Get("usbexp_readonly");
                        // Template arguments in order: path, label, free space in MB, and the
                        // read-only suffix, which is empty for writable drives.
                        DriveSelector.Items.Add(LanguageService.Instance.Get("usbexp_drive_item", drive.Path, drive.Label, drive.FreeSpaceMB, storageInfo));
                    }

                    // The first drive is preselected, so SelectedIndex is not -1 whenever drives
                    // exist.
                    DriveSelector.SelectedIndex = 0;
                    DriveStatusText.Text = LanguageService.Instance.Get("usbexp_found_drives", _removableDrives.Count);
                    DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
                    // This enables Export only if the wallets have already loaded; LoadWallets
                    // makes the matching check from its side.
                    ExportButton.IsEnabled = _wallets.Count > 0;
                }
            }
            catch (Exception ex)
            {
                // A scan error only updates the status text; the combo box may stay cleared and
                // the Export button keeps its current state.
                DriveStatusText.Text = LanguageService.Instance.Get("usbexp_error_scanning", ex.Message);
                DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
            }
        }

        /// <summary>
        /// The prompt returns three states: true means try to mount, false means show manual
        /// instructions, and null means cancel. Platforms other than Linux and macOS get only a
        /// message.
        /// </summary>
        private async Task CheckForUnmountedDevicesAsync()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var unmountedDevices = CrossPlatformUSBService.GetLinuxUnmountedUSBDevices();

                if (unmountedDevices.Count > 0)
                {
                    // For example, two devices "sdb1" and "sdc1" are shown as "sdb1, sdc1".
                    var deviceList = string.Join(", ", unmountedDevices);
                    var mountResult = await ShowMountPromptAsync(
                        LanguageService.Instance.Get("usbexp_mount_title"),
                        LanguageService.Instance.Get("usbexp_mount_linux_msg", deviceList),
                        LanguageService.Instance.Get("usbexp_mount_as_root"),
                        LanguageService.Instance.Get("usbexp_manual_mount"));

                    // The result is compared with true explicitly because it is bool?. A null
                    // result, from Cancel or closing the window, skips both branches.
                    if (mountResult == true)
                    {
                        DriveStatusText.Text = LanguageService.Instance.Get("usbexp_mounting");
                        DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00BFFF"));

                        // The mount calls run on the thread pool so the UI stays responsive. The
                        // loop stops at the first device that mounts, so with two devices the
                        // second is not tried if the first succeeds. The error output is
                        // discarded.
                        await Task.Run(() =>
                        {
                            foreach (var device in unmountedDevices)
                            {
                                if (CrossPlatformUSBService.TryMountWithPkexec(device, out _))
                                    break;
                            }
                        });

                        // Drives are rescanned whatever the mount results were. If the rescan
                        // finds nothing, control falls through to the no-drives message.
                        _removableDrives = CrossPlatformUSBService.GetRemovableDrives();
                        if (_removableDrives.Count > 0)
                        {
                            DriveSelector.Items.Clear();
                            foreach (var drive in _removableDrives)
                            {
                                var storageInfo = drive.IsWritable ? "" : LanguageService.Instance.Get("usbexp_readonly");
                                DriveSelector.Items.Add(LanguageService.Instance.Get("usbexp_drive_item", drive.Path, drive.Label, drive.FreeSpaceMB, storageInfo));
                            }
                            DriveSelector.SelectedIndex = 0;
                            DriveStatusText.Text = LanguageService.Instance.Get("usbexp_mounted_found", _removableDrives.Count);
                            DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
                            ExportButton.IsEnabled = _wallets.Count > 0;
                            // Returning here skips the no-drives status set below.
                            return;
                        }
                    }
                    else if (mountResult == false)
                    {
                        // After the instructions are closed, control falls through to the
                        // no-drives status; the user must press Refresh after mounting by hand.
                        await ShowInfoDialogAsync(LanguageService.Instance.Get("usbexp_manual_instructions_title"), CrossPlatformUSBService.GetLinuxManualMountInstructions());
                    }
                }

                // Reached on every Linux path except a rescan that finds drives: no devices,
                // cancel, manual instructions, or an empty rescan.
                DriveStatusText.Text = LanguageService.Instance.Get("usbexp_no_drives_linux");
                DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
                ExportButton.IsEnabled = false;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Mirrors the Linux branch. Here the second button carries the cancel text yet
                // still returns false, which opens the manual-mount instructions; only the third
                // button returns null.
                var unmountedDisks = CrossPlatformUSBService.GetMacUnmountedDisks();

                if (unmountedDisks.Count > 0)
                {
                    var diskList = string.Join(", ", unmountedDisks);
                    var mountResult = await ShowMountPromptAsync(
                        LanguageService.Instance.Get("usbexp_mount_title"),
                        LanguageService.Instance.Get("usbexp_mount_mac_msg", diskList),
                        LanguageService.Instance.Get("usbexp_allow_access"),
                        LanguageService.Instance.Get("usbexp_cancel"));

                    if (mountResult == true)
                    {
                        DriveStatusText.Text = LanguageService.Instance.Get("usbexp_mounting");
                        DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00BFFF"));

                        await Task.Run(() =>
                        {
                            foreach (var disk in unmountedDisks)
                            {
                                if (CrossPlatformUSBService.TryMountMacDisk(disk, out _))
                                    break;
                            }
                        });

                        _removableDrives = CrossPlatformUSBService.GetRemovableDrives();
                        if (_removableDrives.Count > 0)
                        {
                            DriveSelector.Items.Clear();
                            foreach (var drive in _removableDrives)
                            {
                                var storageInfo = drive.IsWritable ? "" : LanguageService.Instance.Get("usbexp_readonly");
                                DriveSelector.Items.Add(LanguageService.Instance.Get("usbexp_drive_item", drive.Path, drive.Label, drive.FreeSpaceMB, storageInfo));
                            }
                            DriveSelector.SelectedIndex = 0;
                            DriveStatusText.Text = LanguageService.Instance.Get("usbexp_mounted_found", _removableDrives.Count);
                            DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
                            ExportButton.IsEnabled = _wallets.Count > 0;
                            return;
                        }
                    }
                    else if (mountResult == false)
                    {
                        await ShowInfoDialogAsync(LanguageService.Instance.Get("usbexp_manual_instructions_title"), CrossPlatformUSBService.GetMacManualMountInstructions());
                    }
                }

                DriveStatusText.Text = LanguageService.Instance.Get("usbexp_no_drives_mac");
                DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
                ExportButton.IsEnabled = false;
            }
            else
            {
                // No mount attempt is made here; only the status is set and Export is disabled.
                DriveStatusText.Text = LanguageService.Instance.Get("usbexp_no_drives_windows");
                DriveStatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B35"));
                ExportButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Builds the modal window in code. The button handlers set the captured result and close
        /// the window, and the awaited ShowDialog returns once it is closed.
        /// </summary>
        private async Task<bool?> ShowMountPromptAsync(string title, string message, string yesButton, string noButton)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 450,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A1A2E"))
            };

            // Defaults to null, so closing the window by its frame counts the same as Cancel.
            bool? result = null;

            var panel = new StackPanel { Margin = new Avalonia.Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E0E0E0")),
                FontSize = 14,
                Margin = new Avalonia.Thickness(0, 0, 0, 20)
            });

            var buttonPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };

            var yesBtn = new Button
            {
                Content = yesButton,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88")),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#000000")),
                Padding = new Avalonia.Thickness(20, 10),
                FontWeight = Avalonia.Media.FontWeight.Bold
            };
            yesBtn.Click += (s, e) => { result = true; dialog.Close(); };

            var noBtn = new Button
            {
                Content = noButton,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B")),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF")),
                Padding = new Avalonia.Thickness(20, 10)
            };
            noBtn.Click += (s, e) => { result = false; dialog.Close(); };

            var cancelBtn = new Button
            {
                Content = LanguageService.Instance.Get("usbexp_cancel"),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#444444")),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFFFFF")),
                Padding = new Avalonia.Thickness(20, 10)
            };
            cancelBtn.Click += (s, e) => { result = null; dialog.Close(); };

            buttonPanel.Children.Add(yesBtn);
            buttonPanel.Children.Add(noBtn);
            buttonPanel.Children.Add(cancelBtn);
            panel.Children.Add(buttonPanel);
            dialog.Content = panel;

            // ShowDialog completes only after the window closes, so result already holds the
            // clicked button's value when it is read.
            await dialog.ShowDialog(this);
            return result;
        }

        /// <summary>
        /// Shows read-only text with a single OK button. The text uses the font list "Consolas,
        /// monospace", which falls back to the generic monospace family.
        /// </summary>
        private async Task ShowInfoDialogAsync(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 450,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A1A2E"))
            };

            var panel = new StackPanel { Margin = new Avalonia.Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E0E0E0")),
                FontSize = 13,
                Margin = new Avalonia.Thickness(0, 0, 0, 20),
                FontFamily = new Avalonia.Media.FontFamily("Consolas, monospace")
            });

            var closeBtn = new Button
            {
                Content = LanguageService.Instance.Get("usbexp_ok"),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00BFFF")),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#000000")),
                Padding = new Avalonia.Thickness(30, 10),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            closeBtn.Click += (s, e) => dialog.Close();
            panel.Children.Add(closeBtn);

            dialog.Content = panel;
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// Balances are awaited one wallet at a time, so N wallets make N sequential lookups, and
        /// items are added in the order WalletService lists them.
        /// </summary>
        private async void LoadWallets()
        {
            try
            {
                // Both lists are cleared together so their indexes stay aligned.
                _wallets.Clear();
                WalletSelector.Items.Clear();

                var wallets = WalletService.Instance.Wallets;

                // With no wallets, Export is disabled whatever the drive state is.
                if (wallets == null || wallets.Count == 0)
                {
                    StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFD700"));
                    StatusText.Text = LanguageService.Instance.Get("usbexp_no_wallets");
                    ExportButton.IsEnabled = false;
                    return;
                }

                foreach (var w in wallets)
                {
                    decimal balance = w.Balance;

                    // A wallet with an empty address skips the lookup. A failed lookup falls back
                    // to the stored Balance, so one error does not stop the rest of the list.
                    try
                    {
                        if (!string.IsNullOrEmpty(w.Address))
                        {
                            balance = await WalletService.Instance.GetBalanceAsync(w.Address);
                        }
                    }
                    catch
                    {
                        balance = w.Balance;
                    }

                    // Null fields become defaults: the name "Wallet" and empty strings for the
                    // rest.
                    var walletItem = new WalletExportItem
                    {
                        Name = w.Name ?? "Wallet",
                        Address = w.Address ?? "",
                        Balance = balance,
                        PublicKeyHex = w.PublicKeyHex ?? "",
                        SphincsPublicKeyHex = w.SphincsPublicKeyHex ?? "",
                        SphincsPrivateKeyHex = ""
                    };

                    _wallets.Add(walletItem);
                    // Addresses longer than 16 characters are shortened to the first 8 and last 8.
                    // For example, "ABCDEFGHIJKLMNOPQRST" becomes "ABCDEFGH...MNOPQRST". Addresses
                    // of 16 characters or fewer are shown whole.
                    var shortAddr = walletItem.Address.Length > 16
                        ? walletItem.Address.Substring(0, 8) + "..." + walletItem.Address[^8..]
                        : walletItem.Address;
                    // N2 formats the balance with two decimals, using the current culture's
                    // separators.
                    WalletSelector.Items.Add($"{walletItem.Name} ({shortAddr}) - {walletItem.Balance:N2} IXLAZA");
                }

                if (_wallets.Count > 0)
                {
                    WalletSelector.SelectedIndex = 0;
                    // The counterpart of the check in RefreshDrives: Export is enabled only if
                    // drives were already found.
                    ExportButton.IsEnabled = _removableDrives.Count > 0;
                }
            }
            catch (Exception ex)
            {
                // Wallets added before the failure stay in both lists.
                Console.WriteLine($"[USB EXPORT] Error loading wallets: {ex.Message}");
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_error_loading_wallets", ex.Message);
            }
        }

        /// <summary>
        /// Rescans only the drives; the wallet list is left as it is.
        /// </summary>
        private void RefreshDrives_Click(object? sender, RoutedEventArgs e)
        {
            RefreshDrives();
        }

        /// <summary>
        /// Checks run in this order: drive, wallet, non-blank passphrase, at least 12 characters,
        /// matching confirmation. Each failure sets the status and returns without changing the
        /// Export button.
        /// </summary>
        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DriveSelector.SelectedIndex < 0 || _removableDrives.Count == 0)
            {
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_please_select_drive");
                return;
            }

            if (WalletSelector.SelectedIndex < 0 || _wallets.Count == 0)
            {
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_please_select_wallet");
                return;
            }

            var passphrase = PassphraseBox.Text ?? "";
            var confirmPassphrase = ConfirmPassphraseBox.Text ?? "";

            if (string.IsNullOrWhiteSpace(passphrase))
            {
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_please_enter_passphrase");
                return;
            }

            // Length is counted in UTF-16 characters, spaces included. A blank entry has already
            // been rejected above.
            if (passphrase.Length < 12)
            {
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_passphrase_too_short");
                return;
            }

            if (passphrase != confirmPassphrase)
            {
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_passphrase_mismatch");
                return;
            }

            try
            {
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFD700"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_exporting");
                // Disabled while exporting. Every early return below enables it again, and the
                // success path closes the window instead.
                ExportButton.IsEnabled = false;

                // The combo indexes map directly into the parallel lists filled by RefreshDrives
                // and LoadWallets.
                var selectedDrive = _removableDrives[DriveSelector.SelectedIndex];
                var selectedWalletItem = _wallets[WalletSelector.SelectedIndex];

                // The wallet is fetched again from WalletService by address, so it uses the
                // current record. If the address occurs more than once, the first match is used,
                // and a wallet removed since loading is reported as not found.
                var walletToExport = WalletService.Instance.Wallets.FirstOrDefault(w => w.Address == selectedWalletItem.Address);

                if (walletToExport == null)
                {
                    StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                    StatusText.Text = LanguageService.Instance.Get("usbexp_wallet_not_found");
                    ExportButton.IsEnabled = true;
                    return;
                }

                var privateKeyHex = await WalletService.Instance.GetDecryptedPrivateKeyAsync(selectedWalletItem.Address);

                if (string.IsNullOrEmpty(privateKeyHex))
                {
                    StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                    StatusText.Text = LanguageService.Instance.Get("usbexp_no_private_key");
                    ExportButton.IsEnabled = true;
                    return;
                }

                // Only a key hex string of exactly 4800 characters is exported. Any other length
                // is reported along with the actual length.
                if (privateKeyHex.Length != 4800)
                {
                    StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                    StatusText.Text = LanguageService.Instance.Get("usbexp_invalid_key_length", privateKeyHex.Length);
                    ExportButton.IsEnabled = true;
                    return;
                }

                // ExportedAt is stored in UTC and Version is the fixed string "2.0".
                // SphincsPrivateKeyHex is written empty.
                var exportData = new ImportedWalletData
                {
                    WalletName = walletToExport.Name ?? "Wallet",
                    Address = walletToExport.Address ?? "",
                    PrivateKeyHex = privateKeyHex,
                    PublicKeyHex = walletToExport.PublicKeyHex ?? "",
                    SphincsPublicKeyHex = walletToExport.SphincsPublicKeyHex ?? "",
                    SphincsPrivateKeyHex = "",
                    ExportedAt = DateTime.UtcNow,
                    Version = "2.0"
                };

                // The inner checksum covers only the address, private key and public key joined by
                // colons, as uppercase hex. It is set before serialization, so it ends up inside
                // the encrypted JSON.
                var dataToHash = $"{exportData.Address}:{exportData.PrivateKeyHex}:{exportData.PublicKeyHex}";
                using var sha256 = SHA256.Create();
                exportData.ChecksumSHA256 = Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(dataToHash)));

                // A reflection-based resolver is set explicitly, and the output is indented.
                var jsonData = JsonSerializer.Serialize(exportData, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
                });

                // Encryption runs before the writable check, so a read-only drive is rejected only
                // after encryption, and nothing is written to it.
                var encryptedData = EncryptWithAES256(jsonData, passphrase);

                if (!selectedDrive.IsWritable)
                {
                    StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                    StatusText.Text = LanguageService.Instance.Get("usbexp_drive_readonly_error");
                    ExportButton.IsEnabled = true;
                    return;
                }

                // Only spaces are replaced and ".dat" is removed; any other characters in the name
                // are kept as they are.
                var safeFolderName = (walletToExport.Name ?? "wallet").Replace(" ", "_").Replace(".dat", "");
                // Takes the first 10 characters, or the whole address if it is shorter.
                var shortAddress = exportData.Address.Length >= 10 ? exportData.Address.Substring(0, 10) : exportData.Address;
                // The name uses local time to the second, while ExportedAt is UTC. Example: "My
                // Wallet.dat" with an address starting "ABCDEFGHIJKL" gives
                // "ixlaza_My_Wallet_ABCDEFGHIJ_<yyyyMMdd_HHmmss>". Two exports of one wallet within
                // the same second produce the same name.
                var fileName = $"ixlaza_{safeFolderName}_{shortAddress}_{DateTime.Now:yyyyMMdd_HHmmss}";
                // Both files go in the drive's root and share one base name, differing only in the
                // .enc or .checksum extension.
                var mainFilePath = Path.Combine(selectedDrive.Path, $"{fileName}.enc");
                var checksumFilePath = Path.Combine(selectedDrive.Path, $"{fileName}.checksum");

                // WriteAllBytesAsync creates the file or overwrites an existing one of the same
                // name.
                await File.WriteAllBytesAsync(mainFilePath, encryptedData);

                // The outer checksum is taken over the encrypted bytes and written as 64 uppercase
                // hex characters with no newline. It can be checked without the passphrase and is
                // separate from the checksum inside the JSON.
                using var fileSha256 = SHA256.Create();
                var fileHash = fileSha256.ComputeHash(encryptedData);
                var checksumContent = Convert.ToHexString(fileHash);
                await File.WriteAllTextAsync(checksumFilePath, checksumContent);

                Console.WriteLine($"✅ [USB EXPORT] Export complete!");
                Console.WriteLine($"   File: {fileName}.enc ({encryptedData.Length} bytes)");
                // A SHA-256 hex string is 64 characters, so the 16-character slice is always in
                // range.
                Console.WriteLine($"   Checksum: {checksumContent[..16]}...");
                Console.WriteLine("══════════════════════════════════════════════════════════════");

                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#00FF88"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_export_complete_status", fileName, encryptedData.Length);

                NotificationService.Instance.Success(
                    LanguageService.Instance.Get("usbexp_notify_title"),
                    LanguageService.Instance.Get("usbexp_notify_message", selectedDrive.DisplayName, fileName));

                // The pause keeps the success status visible before Close(true) hands true to
                // whoever opened the dialog.
                await Task.Delay(2000);
                Close(true);
            }
            catch (Exception ex)
            {
                // Any failure after validation lands here. If the .enc file was written but the
                // checksum write failed, the .enc file stays on the drive.
                Console.WriteLine($"❌ [USB EXPORT] Error: {ex.Message}");
                StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
                StatusText.Text = LanguageService.Instance.Get("usbexp_export_failed", ex.Message);
                ExportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// UTF-8 encodes the JSON text and passes it on with the passphrase; the returned bytes are
        /// written unchanged as the .enc file.
        /// </summary>
        private byte[] EncryptWithAES256(string plainText, string passphrase)
        {
            // salt(32) | nonce(12) | tag(16) | AES-256-GCM ciphertext, key from PBKDF2-SHA512 with
            // 310,000 iterations: the wallet files use the same helper.
            return MelleVo.Core.Security.PassphraseCipher.Encrypt(Encoding.UTF8.GetBytes(plainText), passphrase);
        }

        /// <summary>
        /// Returns fixed English hints chosen by platform. Unlike the other texts, they do not go
        /// through LanguageService.
        /// </summary>
        private string GetOSHint()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "On Linux, mount your USB drive using file manager first.";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "On macOS, insert your USB drive - it should auto-mount to /Volumes/";
            }
            return "Insert a USB drive and click Refresh.";
        }

        /// <summary>
        /// Returns false as the dialog result, the same as the close button below.
        /// </summary>
        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }

    }
}
