/*
 * Walks the user from picking a wallet, through a password check, to showing that wallet's
 * recovery phrase as numbered words and a QR code. Wallets come from WalletService and become
 * display items whose Index is their list position. Clicking one stores that index in
 * _selectedWalletIndex, which the unlock handler later passes to GetSeedPhraseAsync. The three
 * panels are switched by visibility, and _seedPhrase holds the revealed phrase for the copy button
 * until Close clears it. Escape or the close button raises OnCloseRequested so the host can remove
 * the dialog.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.UI.Markup;
using QRCoder;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MelleVo.UI.Views.Dialogs;

public partial class ExportMnemonicDialog : UserControl
{
    public event Action? OnCloseRequested;
    private void RequestClose() => OnCloseRequested?.Invoke();
    private string? _seedPhrase;
    /// <summary>
    /// -1 means no wallet is chosen. The unlock handler refuses to continue while this is negative,
    /// and going back or closing resets it.
    /// </summary>
    private int _selectedWalletIndex = -1;
    private ObservableCollection<WalletDisplayItem> _walletItems;
    public ExportMnemonicDialog()
    {
        _walletItems = new ObservableCollection<WalletDisplayItem>();
        InitializeComponent();
        // Registered on both tunnel and bubble routes with handledEventsToo set to true, so Escape
        // still reaches RequestClose when a focused child such as the password box has already
        // marked the key handled.
        AddHandler(KeyDownEvent, (_s, _e) => { if (_e.Key == Key.Escape) RequestClose(); }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel | global::Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        
        // Load wallets
        LoadWallets();
    }
    
    private void LoadWallets()
    {
        var wallets = WalletService.Instance.Wallets;
        _walletItems.Clear();
        
        // Android is grouped with Linux here, so both get the plain symbol set instead of the
        // emoji set.
        var isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || OperatingSystem.IsAndroid();
        var icons = isLinux 
            ? new[] { "⚛", "◈", "⇄", "⛉", "●" } 
            : new[] { "⚛️", "🌘", "🔗", "₊˚.⋆", "🦇" };
        var fallbackIcon = isLinux ? "◈" : "💎";

        for (int i = 0; i < wallets.Count; i++)
        {
            var wallet = wallets[i];
            _walletItems.Add(new WalletDisplayItem
            {
                Index = i,
                Name = wallet.Name,
                Address = wallet.Address,
                AddressDisplay = LanguageService.Instance.Get("expm_address_display", wallet.Address.Substring(0, 20)),
                Icon = i < icons.Length ? icons[i] : fallbackIcon
            });
        }
        
        WalletList.ItemsSource = _walletItems;
    }
    
    private void WalletItem_Click(object? sender, RoutedEventArgs e)
    {
        // Tag is expected to hold the item's Index, which equals its position in _walletItems, so
        // it can index the collection directly.
        if (sender is Button button && button.Tag is int index)
        {
            _selectedWalletIndex = index;
            var wallet = _walletItems[index];
            HeaderTitle.Text = LanguageService.Instance.Get("expm_header_recovery");
            HeaderSubtitle.Text = LanguageService.Instance.Get("expm_wallet_label", wallet.Name);
            WalletSelectionPanel.IsVisible = false;
            PasswordPanel.IsVisible = true;
            PasswordBox.Text = "";
            PasswordErrorText.Text = "";
        }
    }
    
    private void BackToWalletSelection_Click(object? sender, RoutedEventArgs e)
    {
        _selectedWalletIndex = -1;
        HeaderTitle.Text = LanguageService.Instance.Get("expm_header_title");
        HeaderSubtitle.Text = LanguageService.Instance.Get("expm_header_subtitle");
        PasswordPanel.IsVisible = false;
        SeedPanel.IsVisible = false;
        WalletSelectionPanel.IsVisible = true;
        PasswordBox.Text = "";
        PasswordErrorText.Text = "";
    }

    private async void UnlockButton_Click(object? sender, RoutedEventArgs e)
    {
        // A null text becomes empty so the whitespace check below rejects it.
        var password = PasswordBox.Text ?? "";
        
        if (string.IsNullOrWhiteSpace(password))
        {
            PasswordErrorText.Text = LanguageService.Instance.Get("expm_err_enter_password");
            return;
        }

        if (_selectedWalletIndex < 0)
        {
            PasswordErrorText.Text = LanguageService.Instance.Get("expm_err_no_wallet");
            return;
        }

        try
        {
            // Show loading state
            PasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FFD700"));
            // The error text block doubles as a status line, so its colour is switched here and
            // set again on each failure path.
            PasswordErrorText.Text = LanguageService.Instance.Get("expm_status_verifying");
            
            // Move ALL heavy work to background thread
            var walletService = WalletService.Instance;
            
            // Task.Run starts the verification on a pool thread so that any synchronous work
            // before its first await stays off the UI thread. The await resumes on the UI thread,
            // so the control updates after it may touch the UI.
            var passwordVerified = await Task.Run(() => walletService.VerifyPasswordAsync(password));
            
            if (!passwordVerified)
            {
                PasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF6B6B"));
                PasswordErrorText.Text = LanguageService.Instance.Get("expm_err_incorrect_password");
                return;
            }

            // Not wrapped in Task.Run, so any synchronous work this call does before its first
            // await runs on the UI thread.
            _seedPhrase = await walletService.GetSeedPhraseAsync(password, _selectedWalletIndex);
            
            if (string.IsNullOrEmpty(_seedPhrase))
            {
                PasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF6B6B"));
                PasswordErrorText.Text = LanguageService.Instance.Get("expm_err_no_seed");
                return;
            }

            // Parse mnemonic into words
            var words = _seedPhrase.Split(' ');
            // Words come from splitting on single spaces. A doubled space would produce an empty
            // entry that still gets its own number.
            DisplaySeedWords(words);

            // Generate QR code
            GenerateQrCode(_seedPhrase);

            // Show seed panel
            PasswordPanel.IsVisible = false;
            SeedPanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            PasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF6B6B"));
            PasswordErrorText.Text = LanguageService.Instance.Get("expm_error_prefix", ex.Message);
        }
    }

    private void DisplaySeedWords(string[] words)
    {
        Column1Words.Children.Clear();
        Column2Words.Children.Clear();
        Column3Words.Children.Clear();

        // Words 1–9 go to the first column, 10–17 to the second and 18 onward to the third. A
        // 24-word phrase fills them 9, 8 and 7, and a 12-word phrase fills them 9, 3 and none.
        for (int i = 0; i < Math.Min(9, words.Length); i++)
        {
            Column1Words.Children.Add(CreateWordRow(i + 1, words[i]));
        }

        for (int i = 9; i < Math.Min(17, words.Length); i++)
        {
            Column2Words.Children.Add(CreateWordRow(i + 1, words[i]));
        }

        for (int i = 17; i < words.Length; i++)
        {
            Column3Words.Children.Add(CreateWordRow(i + 1, words[i]));
        }
    }

    private Control CreateWordRow(int index, string word)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        // The fixed width keeps the words lined up whether the index has one digit or two.
        var indexText = new TextBlock
        {
            Text = $"{index}.",
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#00ffff")),
            Width = 30,
        };

        var wordText = new TextBlock
        {
            Text = word,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#00ffff")),
        };

        row.Children.Add(indexText);
        row.Children.Add(wordText);

        return row;
    }

    private void GenerateQrCode(string data)
    {
        try
        {
            using (var qrGenerator = new QRCodeGenerator())
            using (var qrCodeData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M))
            using (var qrCode = new PngByteQRCode(qrCodeData))
            {
                // Get raw PNG bytes and load into Avalonia
                byte[] qrCodeImage = qrCode.GetGraphic(pixelsPerModule: 5, 
                    darkColorRgba: [0, 0xFF, 0xFF], lightColorRgba: [13, 21, 32]);
                
                // Convert bytes to Avalonia Bitmap
                using (var stream = new MemoryStream(qrCodeImage))
                {
                    var bitmap = new Bitmap(stream);
                    QrCodeImage.Source = bitmap;
                }
            }
        }
        catch (Exception ex)
        {
            // A QR failure is only logged. The words are still shown, and the image keeps whatever
            // source it had before.
            Console.WriteLine($"[EXPORT] Error generating QR code: {ex.Message}");
        }
    }

    private async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_seedPhrase))
            return;

        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            
            if (clipboard != null)
            {
                // The phrase is captured locally so the delayed wipe compares against what was
                // actually copied, even if Close clears _seedPhrase in the meantime.
                var copiedPhrase = _seedPhrase;
                await clipboard.SetTextAsync(copiedPhrase);
                CopyButton.Content = LanguageService.Instance.Get("expm_copied");
                
                // Clear clipboard after 60s
                _ = Task.Run(async () =>
                {
                    // The wait is 60000 ms, which is 60 seconds after the copy.
                    await Task.Delay(60000);
                    try
                    {
                        // The wait runs on a pool thread, but the clipboard captured at copy time
                        // is used only on the UI thread, so the check and the wipe are marshalled
                        // back to the UI thread.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            // The clipboard is cleared only if it still holds this phrase, so
                            // anything the user copied afterwards is left alone.
                            if (await clipboard.GetTextAsync() == copiedPhrase)
                                await clipboard.SetTextAsync("");
                        });
                    }
                    catch { /* Ignore if object disposed */ }
                });
                
                // The label reverts after two seconds. This await resumes on the UI thread and
                // does not wait for the 60-second wipe, which runs independently.
                await Task.Delay(2000);
                CopyButton.Content = LanguageService.Instance.Get("expm_copy_btn");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EXPORT] Error copying to clipboard: {ex.Message}");
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // Clears the held phrase and the selection before telling the host to close, so the copy
        // button has nothing left to copy.
        _seedPhrase = null;
        _selectedWalletIndex = -1;
        RequestClose();
    }
}
