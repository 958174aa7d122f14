using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QRCoder;

namespace MelleVo.UI.Views
{
    public partial class ReceiveView : UserControl
    {
        private ReceiveViewModel _viewModel;
        private byte[]? _currentQrBytes;
        private bool _qrTouchAttached;

        private Grid? _rootGrid;
        private Border? _qrCodePanel;
        private Border? _addressListPanel;
        private Border? _currentAddressBorder;
        private Border? _addressDetailsPanel;
        private TextBlock? _receiveTitle;
        private TextBlock? _addressDetailsTitle;
        private TextBlock? _addressCountText;
        private TextBlock? _currentAddressText;

        // Balance animation state
        private bool _isAnimatingBalances;

        public ReceiveView()
        {
            InitializeComponent();

            // Mobile (Android/iOS): lift the width cap and stack the two
            // cards vertically so the layout uses the full phone width.
            if (MelleVo.Core.Helpers.IxlazaPlatform.IsMobile)
            {
                Classes.Add("mobile");
                AttachedToVisualTree += (_, _) =>
                {
                    // Single column: QR card in the first row, address list below.
                    try
                    {
                        if (RootGrid is null) return;

                        RootGrid.ColumnDefinitions = new ColumnDefinitions("*");
                        RootGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
                        RootGrid.MaxWidth = double.PositiveInfinity;
                        RootGrid.Margin = new Avalonia.Thickness(12, 8);

                        if (QrCodePanel is not null)
                        {
                            Grid.SetColumn(QrCodePanel, 0);
                            Grid.SetRow(QrCodePanel, 0);
                            QrCodePanel.Margin = new Avalonia.Thickness(0, 0, 0, 12);
                        }
                        if (AddressListPanel is not null)
                        {
                            Grid.SetColumn(AddressListPanel, 0);
                            Grid.SetRow(AddressListPanel, 1);
                            AddressListPanel.Margin = new Avalonia.Thickness(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Instance.LogError("RECEIVE", "Mobile single-column restack failed", ex);
                    }
                };
            }

            _viewModel = new ReceiveViewModel();
            DataContext = _viewModel;
        }

        private void PostGenesisBanner_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            try
            {
                e.Handled = true;
                _viewModel.RequestViewNewWalletRecovery();
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("RECEIVE", "PostGenesisBanner_Tapped failed", ex);
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ReceiveViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            ReceiveViewModel.OnBalanceRefreshed -= OnBalanceRefreshed;
            MelleVo.UI.Services.ThemeService.OnThemeChanged -= ApplyThemeStyles;
            base.OnDetachedFromVisualTree(e);
        }

        private void OnBalanceRefreshed(WalletDisplayInfo wallet)
        {
            // Trigger quantum materialization for this specific wallet
            _ = AnimateWalletBalanceAsync(wallet);
        }

        private async void OnCopyToClipboardRequested(string text)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.Clipboard != null)
                {
                    await Security.ClipboardGuard.SetAndGuardAsync(topLevel.Clipboard, text);
                }
            }
            catch
            {
                // Clipboard not available
            }
        }

#if DUPLICATE // Left out: ReceiveView.Interaction.cs holds the fuller copy built, which also loads the view model.
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            ReceiveViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;
            ReceiveViewModel.OnBalanceRefreshed += OnBalanceRefreshed;
            MelleVo.UI.Services.ThemeService.OnThemeChanged += ApplyThemeStyles;

            UpdateQrCode();

            // Apply theme after UI is attached
            ApplyThemeStyles();

            // Trigger quantum materialization animation
            _ = StartQuantumMaterializationAsync();
        }
#endif

        private async Task StartQuantumMaterializationAsync()
        {
            if (_isAnimatingBalances) return;
            _isAnimatingBalances = true;

            try
            {
                // Wait for address list to be populated
                await Task.Delay(300);

                // Animate each wallet's balance with materialization effect
                var wallets = _viewModel.WalletAddresses.ToList();
                foreach (var wallet in wallets)
                {
                    await AnimateWalletBalanceAsync(wallet);
                    await Task.Delay(100); // Stagger animations
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[QUANTUM] Animation error: {ex.Message}");
            }
            finally
            {
                _isAnimatingBalances = false;
            }
        }

        internal static async Task AnimateWalletBalanceAsync(WalletDisplayInfo wallet)
        {
            // Capture the real balance once
            var finalText = wallet.BalanceDisplay;
            var chars = finalText.ToCharArray();
            var revealed = new bool[chars.Length];
            
            // Set initial state with dispatch
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                wallet.BalanceOpacity = 0.5;
            });

            // Materialize in from left to right
            int totalFrames = 20;
            for (int frame = 0; frame < totalFrames; frame++)
            {
                double progress = (double)frame / totalFrames;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                for (int i = 0; i < chars.Length; i++)
                {
                    double charThreshold = (double)i / chars.Length;
                    if (progress > charThreshold && !revealed[i] && _random.NextDouble() < 0.3)
                    {
                        revealed[i] = true;
                    }

                    if (revealed[i])
                    {
                        sb.Append(chars[i]);
                    }
                    else if (char.IsDigit(chars[i]))
                    {
                        sb.Append(QuantumChars[_random.Next(QuantumChars.Length)][0]);
                    }
                    else
                    {
                        sb.Append(chars[i]);
                    }
                }

                var currentText = sb.ToString();
                var opacity = 0.5 + (progress * 0.5);

                // Dispatch property updates
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    wallet.AnimatedBalanceText = currentText;
                    wallet.BalanceOpacity = opacity;
                });

                await Task.Delay(25);
            }

            // Final reveal - dispatch once
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                wallet.AnimatedBalanceText = finalText;
                wallet.BalanceOpacity = 1.0;
                wallet.IsLoadingBalance = false;
            });
        }

        private void ApplyThemeStyles()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (MelleVo.UI.Services.ThemeService.Instance.IsQuantumBlueEnabled)
                {
                    ApplyQuantumBlueTheme();
                }
                else if (MelleVo.UI.Services.ThemeService.Instance.IsCrimsonDominionEnabled)
                {
                    ApplyCrimsonDominionTheme();
                }
                else
                {
                    ApplyDefaultTheme();
                }
            });
        }

        private void ApplyQuantumBlueTheme()
        {
            var quantumCyan = Color.Parse("#00D4FF");
            var quantumBlueBg = Color.Parse("#0A1520");
            var quantumBluePanel = Color.Parse("#0F1A25");
            var quantumBlueCard = Color.Parse("#0A1218");

            if (_rootGrid != null)
            {
                _rootGrid.Background = new SolidColorBrush(quantumBlueBg);
            }

            if (_qrCodePanel != null)
            {
                _qrCodePanel.Background = new SolidColorBrush(quantumBluePanel);
                _qrCodePanel.BorderBrush = new SolidColorBrush(quantumCyan);
                _qrCodePanel.BorderThickness = new Thickness(2);
            }

            if (_addressListPanel != null)
            {
                _addressListPanel.Background = new SolidColorBrush(quantumBluePanel);
                _addressListPanel.BorderBrush = new SolidColorBrush(quantumCyan);
                _addressListPanel.BorderThickness = new Thickness(2);
            }

            if (_currentAddressBorder != null)
            {
                _currentAddressBorder.Background = new SolidColorBrush(quantumBlueCard);
                _currentAddressBorder.BorderBrush = new SolidColorBrush(quantumCyan);
            }

            if (_addressDetailsPanel != null)
            {
                _addressDetailsPanel.Background = new SolidColorBrush(quantumBlueCard);
                _addressDetailsPanel.BorderBrush = new SolidColorBrush(quantumCyan);
            }

            if (_receiveTitle != null)
            {
                _receiveTitle.Foreground = new SolidColorBrush(Colors.White);
            }

            if (_addressDetailsTitle != null)
            {
                _addressDetailsTitle.Foreground = new SolidColorBrush(quantumCyan);
            }

            if (_addressCountText != null)
            {
                _addressCountText.Foreground = new SolidColorBrush(quantumCyan);
            }

            if (_currentAddressText != null)
            {
                _currentAddressText.Foreground = new SolidColorBrush(quantumCyan);
            }
        }

        private void ApplyCrimsonDominionTheme()
        {
            var crimsonRed = Color.Parse("#FF3366");
            var crimsonBg = Color.Parse("#1A0A0F");
            var crimsonPanel = Color.Parse("#1F0F15");
            var crimsonCard = Color.Parse("#150A0E");

            if (_rootGrid != null)
            {
                _rootGrid.Background = new SolidColorBrush(crimsonBg);
            }

            if (_qrCodePanel != null)
            {
                _qrCodePanel.Background = new SolidColorBrush(crimsonPanel);
                _qrCodePanel.BorderBrush = new SolidColorBrush(crimsonRed);
                _qrCodePanel.BorderThickness = new Thickness(2);
            }

            if (_addressListPanel != null)
            {
                _addressListPanel.Background = new SolidColorBrush(crimsonPanel);
                _addressListPanel.BorderBrush = new SolidColorBrush(crimsonRed);
                _addressListPanel.BorderThickness = new Thickness(2);
            }

            if (_currentAddressBorder != null)
            {
                _currentAddressBorder.Background = new SolidColorBrush(crimsonCard);
                _currentAddressBorder.BorderBrush = new SolidColorBrush(crimsonRed);
            }

            if (_addressDetailsPanel != null)
            {
                _addressDetailsPanel.Background = new SolidColorBrush(crimsonCard);
                _addressDetailsPanel.BorderBrush = new SolidColorBrush(crimsonRed);
            }

            if (_receiveTitle != null)
            {
                _receiveTitle.Foreground = new SolidColorBrush(Colors.White);
            }

            if (_addressDetailsTitle != null)
            {
                _addressDetailsTitle.Foreground = new SolidColorBrush(crimsonRed);
            }

            if (_addressCountText != null)
            {
                _addressCountText.Foreground = new SolidColorBrush(crimsonRed);
            }

            if (_currentAddressText != null)
            {
                _currentAddressText.Foreground = new SolidColorBrush(crimsonRed);
            }
        }

        private void ApplyDefaultTheme()
        {
            var defaultBorder = Color.Parse("#333333");
            var defaultPanel = Color.Parse("#1A1A1A");
            var defaultCard = Color.Parse("#0D0D0D");
            var defaultCyan = Color.Parse("#00D4FF");

            if (_rootGrid != null)
            {
                _rootGrid.Background = new SolidColorBrush(Colors.Transparent);
            }

            if (_qrCodePanel != null)
            {
                _qrCodePanel.Background = new SolidColorBrush(defaultPanel);
                _qrCodePanel.BorderBrush = new SolidColorBrush(defaultBorder);
                _qrCodePanel.BorderThickness = new Thickness(1);
            }

            if (_addressListPanel != null)
            {
                _addressListPanel.Background = new SolidColorBrush(defaultPanel);
                _addressListPanel.BorderBrush = new SolidColorBrush(defaultBorder);
                _addressListPanel.BorderThickness = new Thickness(1);
            }

            if (_currentAddressBorder != null)
            {
                _currentAddressBorder.Background = new SolidColorBrush(defaultCard);
                _currentAddressBorder.BorderBrush = new SolidColorBrush(defaultCyan);
            }

            if (_addressDetailsPanel != null)
            {
                _addressDetailsPanel.Background = new SolidColorBrush(Color.Parse("#0A0A0A"));
                _addressDetailsPanel.BorderBrush = new SolidColorBrush(defaultCyan);
            }

            if (_receiveTitle != null)
            {
                _receiveTitle.Foreground = new SolidColorBrush(Colors.White);
            }

            if (_addressDetailsTitle != null)
            {
                _addressDetailsTitle.Foreground = new SolidColorBrush(defaultCyan);
            }

            if (_addressCountText != null)
            {
                _addressCountText.Foreground = new SolidColorBrush(defaultCyan);
            }

            if (_currentAddressText != null)
            {
                _currentAddressText.Foreground = new SolidColorBrush(defaultCyan);
            }
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ReceiveViewModel.PaymentUri) ||
                e.PropertyName == nameof(ReceiveViewModel.SelectedAddress))
            {
                UpdateQrCode();
            }
        }

        private void UpdateQrCode()
        {
            try
            {
                var qrContent = string.IsNullOrEmpty(_viewModel.PaymentUri)
                    ? _viewModel.SelectedAddress
                    : _viewModel.PaymentUri;

                if (string.IsNullOrEmpty(qrContent))
                    return;

                using (var qrGenerator = new QRCodeGenerator())
                using (var qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCodeGenerator.ECCLevel.M))
                using (var qrCode = new PngByteQRCode(qrCodeData))
                {
                    _currentQrBytes = qrCode.GetGraphic(10);
                    using var ms = new MemoryStream(_currentQrBytes);
                    var bitmap = new Bitmap(ms);
                    QrCodeImage.Source = bitmap;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[QR] Generation failed: {ex.Message}");
            }
        }

        private async void QrCodeImage_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Right-click saves the QR image (not on mobile).
            var point = e.GetCurrentPoint(QrCodeImage);
            if (point.Properties.IsRightButtonPressed &&
                _currentQrBytes != null &&
                !MelleVo.Core.Helpers.IxlazaPlatform.IsMobile)
            {
                await SaveQrCodeAsync();
            }
        }

        private void ShowQrOptions()
        {
            var lang = LanguageService.Instance;

            var panel = new StackPanel
            {
                Margin = new Thickness(18),
                Children =
                {
                    new TextBlock
                    {
                        Text = lang.Get("qr_menu_title"),
                        FontSize = 18,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#E8F4FF")),
                        Margin = new Thickness(4, 0, 0, 16)
                    },
                    CreateActionButton(lang.Get("qr_copy_image"), "⧉", async () =>
                    {
                        var status = await MelleVo.UI.Controls.QrTouchBehavior.CopyImageOrTextAsync(
                            TopLevel.GetTopLevel(this),
                            _currentQrBytes,
                            _viewModel.SelectedAddress);
                        NotificationService.Instance.Success(lang.Get("qr_menu_title"), status);
                    }),
                    CreateActionButton(lang.Get("qr_save_image"), "⤓", async () => await SaveQrCodeAsync()),
                    CreateActionButton(lang.Get("qr_copy_address"), "⎘", async () =>
                    {
                        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                        if (clipboard != null)
                        {
                            await Security.ClipboardGuard.SetAndGuardAsync(clipboard, _viewModel.SelectedAddress);
                            NotificationService.Instance.Success(lang.Get("qr_menu_title"), lang.Get("qr_copy_address"));
                        }
                    }),
                    CreateActionButton(lang.Get("qr_close"), "✕", () => { })
                }
            };

            var sheet = new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#0B1220")),
                BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#2200D4FF")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(24),
                Margin = new Thickness(12),
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = panel
            };

            MelleVo.UI.Views.Mobile.MobileShellView.ShowOverlay(sheet);
        }

        private async Task SaveQrCodeAsync()
        {
            try
            {
                if (_currentQrBytes == null) return;

                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null) return;

                // Create filename based on address shortened
                var shortAddress = _viewModel.SelectedAddress.Length > 12
                    ? _viewModel.SelectedAddress.Substring(0, 6) + "_" + _viewModel.SelectedAddress[^6..]
                    : _viewModel.SelectedAddress;

                var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save QR Code",
                    DefaultExtension = "png",
                    SuggestedFileName = $"IXLAZA_{shortAddress}_{DateTime.Now:yyyyMMdd_HHmmss}",
                    FileTypeChoices = new[] { new FilePickerFileType("PNG Image") { Patterns = new[] { "*.png" } } }
                });

                if (file != null)
                {
                    await using var stream = await file.OpenWriteAsync();
                    await stream.WriteAsync(_currentQrBytes);
                    NotificationService.Instance.Success("QR Saved", "QR code saved successfully");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[QR] Save failed: {ex.Message}");
                NotificationService.Instance.Error("Save Failed", ex.Message);
            }
        }

        private void SelectAddress_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is WalletDisplayInfo wallet)
            {
                _viewModel.SelectWallet(wallet);
                UpdateQrCode();
            }
        }

        private void StealthToggle_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _viewModel.IsStealthModeEnabled = !_viewModel.IsStealthModeEnabled;
            UpdateStealthToggleVisual(_viewModel.IsStealthModeEnabled);
            e.Handled = true;
        }
    }
}
