using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Controls;
using SkiaSharp;

namespace MelleVo.UI.Views;

public partial class WalletSetupView : UserControl
{
    /// <summary>
    /// With a view model of its own (MainWindowViewModel's fallback when no setup view was built).
    /// </summary>
    public WalletSetupView() : this(new WalletSetupViewModel())
    {
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_safeAreaHandler is not null)
        {
            // The event is static and would otherwise keep this view alive and keep resizing its
            // detached controls.
            MelleVo.UI.Views.Mobile.MobileShellView.SafeAreaChangedStatic -= _safeAreaHandler;
            _safeAreaHandler = null;
        }
        // Clear the shared loading overlay as the setup wizard leaves, so it never
        // stays up above the next screen.
        try { MelleVo.UI.Controls.QuantumLoadingOverlay.Hide(); } catch { }
        StopCosmicTextScroll();
        StopDivineTigerAnimation();
        StopLogoPulse();
        // The base call comes last, after the animations stop and the handler and overlay are
        // cleared.
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Restacks the seed screen for a phone: the word grid and the Kyber / QR card
    /// move into a single column, and the pills, QR and footer are resized to fit.
    /// </summary>
    private void ApplyMobileSeedLayout()
    {
        // One try covers every step, so a failure in an early step skips all the later ones.
        try
        {
            // 1. Put the seed word list on its own row above the Kyber / QR card.
            SeedContentGrid.ColumnDefinitions = new ColumnDefinitions("*");
            SeedContentGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
            // This relies on the XAML order: child 0 is the seed column and child 1 is the Kyber
            // card. With fewer children the indexer throws, the catch below logs it, and the
            // layout is left half restacked.
            var seedColH = SeedContentGrid.Children[0];
            var kyberColH = SeedContentGrid.Children[1];
            Grid.SetColumn(seedColH, 0); Grid.SetRow(seedColH, 0);
            Grid.SetColumn(kyberColH, 0); Grid.SetRow(kyberColH, 1);
            if (seedColH is Border seedBH) seedBH.Margin = new Avalonia.Thickness(0, 0, 0, 8);

            // 2. Seed word grid: four columns by seven rows for the 28 pills.
            SeedWordsUniformGrid.Columns = 4;
            // 4 × 7 = 28 cells, one per pill.
            SeedWordsUniformGrid.Rows    = 7;

            // 3. Kyber card: text panel on the first row, the buttons side by side
            // on a second row, each button stretched.
            KyberGrid.ColumnDefinitions = new ColumnDefinitions("*");
            KyberGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
            Grid.SetColumn(KyberTextPanel, 0); Grid.SetRow(KyberTextPanel, 0);
            Grid.SetColumn(KyberButtonsPanel, 0); Grid.SetRow(KyberButtonsPanel, 1);
            KyberButtonsPanel.Margin = new Avalonia.Thickness(0, 10, 0, 0);
            KyberButtonsPanel.Orientation = Avalonia.Layout.Orientation.Horizontal;
            KyberButtonsPanel.Spacing = 10;
            foreach (var child in KyberButtonsPanel.Children)
                if (child is Button b) { b.Width = double.NaN; b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; }

            // 4. Hide the first footer border of the seed screen and the Kyber text
            // panel; tighten the key border.
            if (SeedRootGrid.Children.Count > 0 && SeedRootGrid.Children[0] is Border kyberFooterB)
                kyberFooterB.IsVisible = false;
            KyberTextPanel.IsVisible = false;
            KyberKeyBorder.Padding = new Avalonia.Thickness(10, 8);
            KyberKeyBorder.Margin = new Avalonia.Thickness(0, 0, 0, 8);
            KyberButtonsPanel.Margin = new Avalonia.Thickness(0);

            // 5. Pills: no minimum height, tighter padding and gutters so all four
            // columns fit inside the card.
            foreach (var pill in SeedWordsUniformGrid.Children.OfType<Border>())
            {
                pill.MinHeight = 0;                               // rows stretch instead of clipping
                pill.Padding   = new Avalonia.Thickness(2);
                pill.Margin    = new Avalonia.Thickness(2, 1);    // tighter gutters keep all four columns inside the card
                foreach (var lab in pill.GetLogicalDescendants().OfType<StackPanel>())
                    lab.Spacing = 4;
            }

            // 5b. The recovery seed QR: 108x108, press-and-hold opens the QR options
            // sheet, with a hint line below it and a padded frame around it.
            SeedQRCodeImage.Width = 108; SeedQRCodeImage.Height = 108;
            QrTouchBehavior.Attach(SeedQRCodeImage, ShowSeedQrOptions);
            SeedQrHint.Text = LanguageService.Instance.Get("qr_hold_hint");
            SeedQrHint.FontSize = 11;
            SeedQrHint.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            if (SeedQRCodeImage.Parent is Border qrFrame) qrFrame.Padding = new Avalonia.Thickness(8);
            if (SeedContentGrid.Children.Count > 0 && SeedContentGrid.Children[0] is Border grid2Frame)
                grid2Frame.Padding = new Avalonia.Thickness(10);

            // 6. No outer margin on the mnemonic screen.
            MnemonicScreen.Margin = new Avalonia.Thickness(0);

            // 7. Pill typography: the WordText labels at 13 px, every other label
            // at 11 px.
            foreach (var pill in SeedWordsUniformGrid.Children.OfType<Border>())
            {
                foreach (var label in pill.GetLogicalDescendants().OfType<TextBlock>())
                {
                    var isWord = label.Name is null || !label.Name.StartsWith("WordText");
                    label.FontSize = isWord ? 11 : 13;
                }
            }

            // 8. Footer: four root rows and a three-column actions grid with even
            // gutters between the slots.
            SeedRootGrid.RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto");
            SeedActionsGrid.ColumnDefinitions = new ColumnDefinitions("*,*,*");
            var slotIndex = 0;
            foreach (var slot in SeedActionsGrid.Children.OfType<Border>())
            {
                // The first slot has no left gap and the last has no right gap. With three slots
                // that gives (0,0,4,0), (4,0,4,0), (4,0,0,0), an 8 px gutter between neighbours
                // and none at the edges.
                slot.Margin = new Avalonia.Thickness(slotIndex == 0 ? 0 : 4, 0, slotIndex == 2 ? 0 : 4, 0);
                slotIndex++;
            }
            // Flatten the action columns and shrink their labels to one size.
            foreach (var col in SeedActionsGrid.GetLogicalDescendants().OfType<StackPanel>())
            {
                col.Spacing = 0;
                // Hide the short symbol-only labels (one or two characters with no
                // letter or digit) in columns holding more than one label.
                var colTexts = col.Children.OfType<TextBlock>().ToList();
                // A column holding a single label is left alone, even when that label is only a
                // symbol.
                if (colTexts.Count > 1)
                {
                    foreach (var tb in colTexts)
                    {
                        var ct = tb.Text ?? string.Empty;
                        // A one- or two-character label with no letter or digit, such as an arrow
                        // glyph, is hidden. Something like "OK" stays because it has letters, and
                        // an empty label is never hidden.
                        if (ct.Length > 0 && ct.Length <= 2 && !ct.Any(char.IsLetterOrDigit))
                            tb.IsVisible = false;
                    }
                }
                foreach (var tb in colTexts) tb.FontSize = 12;
            }
            foreach (var actionBtn in SeedActionsGrid.GetLogicalDescendants().OfType<Button>())
                actionBtn.Height = 52;                 // touch-sized
        }
        catch (Exception ex) { LogService.Instance.LogError("MOBILE", "Seed layout restack failed", ex); }
    }

    private void ApplyMobileGeneratingLayout()
    {
        try
        {
            // 1. Drop the desktop's centred box size limits and stretch it edge to edge.
            SetupCenterBox.MaxWidth = double.PositiveInfinity;
            // PositiveInfinity removes the size cap set for the centred desktop box.
            SetupCenterBox.MaxHeight = double.PositiveInfinity;
            SetupCenterBox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            SetupCenterBox.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
            SetupCenterBox.Margin = new Avalonia.Thickness(0);
            SetupCenterBox.Padding = new Avalonia.Thickness(0);

            // 2. The success state takes the phone's full width.
            GeneratingPanel.Width = double.NaN;
            GeneratingPanel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            GeneratingPanel.Margin = new Avalonia.Thickness(0);

            // 3. Inset the panel's children below the status bar.
            if (SetupCenterBox.Child is Panel panel)
            {
                foreach (var child in panel.Children.OfType<Control>())
                {
                    // The bottom is a flat 6 here. ApplySafeAreaInsets, which runs right after,
                    // replaces this margin with one that also adds the bottom inset.
                    child.Margin = new Avalonia.Thickness(12, MelleVo.UI.Views.Mobile.MobileShellView.SafeAreaTop + 6, 12, 6);
                    child.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                }

                // 4. Fit the phone by scrolling vertically; horizontal scrolling is
                // disabled.
                foreach (var sv in panel.GetLogicalDescendants().OfType<ScrollViewer>())
                {
                    sv.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
                    sv.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
                }
            }
        }
        catch (Exception ex) { LogService.Instance.LogError("MOBILE", "Setup screen fit failed", ex); }

        // Apply the insets now, and again whenever the shell republishes them.
        ApplySafeAreaInsets();
        // The null check keeps the shell's static event from getting a second subscription.
        // OnDetachedFromVisualTree unsubscribes and resets the field, so a later call can
        // subscribe again.
        if (_safeAreaHandler is null)
        {
            // Posted rather than called directly, so margins are only touched on the UI thread
            // even when the shell raises the event elsewhere.
            _safeAreaHandler = () => Avalonia.Threading.Dispatcher.UIThread.Post(ApplySafeAreaInsets);
            MelleVo.UI.Views.Mobile.MobileShellView.SafeAreaChangedStatic += _safeAreaHandler;
        }

        // Show the saving-wallet curtain when the last seed action button is pressed.
        WireSavedItLoadingCurtain();

        // Make sure the ScrollViewer hosting the seed word grid scrolls vertically.
        EnableSeedWordsScrolling();
    }

    /// <summary>
    /// Long-press on the seed QR → the standard QR options sheet, pre-filled with
    /// the mnemonic and the snapshotted recovery QR PNG bytes.
    /// </summary>
    private void ShowSeedQrOptions()
    {
        try
        {
            var lang = LanguageService.Instance;
            // Without a view model the sheet still opens, with an empty seed.
            var seed = _viewModel?.Mnemonic ?? string.Empty;
            // The sheet is still shown when the QR bytes are null; only a warning is logged.
            if (_seedQrCodeBytes is null)
                LogService.Instance.LogWarning("SETUP-QR", "Long-press arrived before the recovery QR had rendered");
            QrOptionsSheet.Show(this,
                lang.Get("setup_qr_recovery_title"),
                _seedQrCodeBytes,
                prefilledSeed: seed,
                fileName: $"IXLAZA_recovery_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                copySeedLabel: lang.Get("qr_copy_seed"));
        }
        catch (Exception ex) { LogService.Instance.LogError("SETUP-QR", "Recovery QR options sheet failed to open", ex); }
    }

    /// <summary>
    /// Saving-wallet curtain for the setup wizard: the last button in the seed
    /// action row shows the loading overlay with the "Saving wallet" text the
    /// instant it is pressed.
    /// </summary>
    private void WireSavedItLoadingCurtain()
    {
        try
        {
            // The last Button in logical-tree order is taken as the save button. If the grid has
            // no buttons, no curtain is wired.
            var saveBtn = SeedActionsGrid.GetLogicalDescendants().OfType<Button>().LastOrDefault();
            if (saveBtn is null) return;
            // The handler is added on every call and never removed, so this method must run only
            // once per view.
            saveBtn.Click += (_, _) =>
            {
                try
                {
                    var lang = LanguageService.Instance;
                    QuantumLoadingOverlay.Show(this,
                        lang.Get("setup_saving_wallet"),
                        lang.Get("setup_saving_wallet_sub"));
                }
                catch (Exception ex) { LogService.Instance.LogError("SETUP", "Could not show the saving-wallet overlay", ex); }
            };
        }
        catch (Exception ex) { LogService.Instance.LogError("SETUP", "Could not wire the saving-wallet overlay", ex); }
    }

    private void OnImportKeyDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ImportKeyTextBox is null) return;
        ImportKeyTextBox.SelectAll();
        // ContextFlyout may be null, in which case only the selection happens.
        ImportKeyTextBox.ContextFlyout?.ShowAt(ImportKeyTextBox);
        // Handled stops the double-tap from also reaching parent handlers.
        e.Handled = true;
    }

    /// <summary>
    /// Handles the paste itself: Handled=true suppresses the default paste and
    /// the text is read from the real clipboard here.
    /// </summary>
    private void OnImportKeyPasting(object? sender, RoutedEventArgs e)
    {
        // Handled is set before the async read starts, so the built-in paste never runs alongside
        // this one. The read is fire-and-forget, and its exceptions are caught and logged inside.
        e.Handled = true;
        _ = PasteKeyIntoFieldAsync();
    }

    private async Task PasteKeyIntoFieldAsync()
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null || ImportKeyTextBox is null) return;
            var text = await clipboard.GetTextAsync();
            // An empty or absent clipboard leaves the field and its selection untouched.
            if (string.IsNullOrEmpty(text)) return;
            // Caret insertion replaces any selection.
            ImportKeyTextBox.SelectedText = text;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("IMPORT", "Clipboard paste failed", ex);
        }
    }

    // Select / Paste / Copy / Delete actions of the import key field's menu.
    private void OnKeySelectAllClick(object? sender, RoutedEventArgs e)
    {
        ImportKeyTextBox?.SelectAll();
    }

    private void OnKeyPasteClick(object? sender, RoutedEventArgs e)
    {
        _ = PasteKeyIntoFieldAsync();
    }

    private void OnKeyCopyClick(object? sender, RoutedEventArgs e)
    {
        ImportKeyTextBox?.Copy();
    }

    private void OnKeyDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (ImportKeyTextBox is null) return;
        // Unequal start and end means there is a selection. Only the selected text is removed
        // then; with a bare caret, Delete empties the whole field.
        if (ImportKeyTextBox.SelectionStart != ImportKeyTextBox.SelectionEnd)
            ImportKeyTextBox.SelectedText = "";
        else
            ImportKeyTextBox.Clear();
    }

    /// <summary>
    /// This is async void, so an exception that escaped would go unobserved; everything is caught
    /// here.
    /// </summary>
    private async void OnUploadQrClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;

            var storage = top.StorageProvider;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = LanguageService.Instance.Get("restore_qr_title"),
                AllowMultiple = false,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
            });
            // Cancelling returns silently, with no error message shown.
            if (files == null || files.Count == 0) return; // picker cancelled
            await DecodeAndApplyQrAsync(async () =>
            {
                // The picked stream is copied into memory and decoded from the byte array. Both
                // streams are disposed before the bitmap is handed on.
                await using var stream = await files[0].OpenReadAsync();
                using var ms = new System.IO.MemoryStream();
                await stream.CopyToAsync(ms);
                return SKBitmap.Decode(ms.ToArray());
            });
        }
        catch (Exception ex)
        {
            // A picker hiccup (cancelled, denied permission) shouldn't crash the
            // wizard — surface it as the generic "couldn't read the QR" message.
            LogService.Instance.LogError("QR-RESTORE", "Gallery pick failed", ex);
            if (_viewModel != null)
                _viewModel.ErrorMessage = LanguageService.Instance.Get("restore_qr_none");
        }
    }

    private async void OnScanQrCameraClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var capture = MelleVo.Core.Helpers.QrCameraBridge.CapturePhotoAsync;
            // A null delegate means no platform capture is registered.
            if (capture == null)
            {
                // No platform capture registered (e.g. bare desktop) → route to the
                // gallery picker instead.
                OnUploadQrClick(sender, e);
                return;
            }
            // The captured photo's file is decoded as a normal bitmap.
            var path = await capture();
            // A null or empty path is treated as a cancelled capture: nothing is decoded and no
            // error is shown.
            if (string.IsNullOrEmpty(path)) return;
            await DecodeAndApplyQrAsync(() => Task.FromResult<SKBitmap?>(SKBitmap.Decode(path)));
        }
        catch (Exception ex)
        {
            // A cancelled/denied camera shouldn't crash the wizard — surface it as the
            // generic "couldn't read the QR" message, same as the gallery picker.
            LogService.Instance.LogError("QR-RESTORE", "Camera capture failed", ex);
            if (_viewModel != null)
                _viewModel.ErrorMessage = LanguageService.Instance.Get("restore_qr_none");
        }
    }

    /// <summary>
    /// Raises the recovery curtain while IsCreating is up for a restore pass, and
    /// takes it down the instant IsCreating drops again.
    /// </summary>
    private void WireRestoreLoadingCurtain(WalletSetupViewModel viewModel)
    {
        viewModel.PropertyChanged += (_, e) =>
        {
            // Every other property change on the view model is ignored, so the overlay only reacts
            // to IsCreating flipping.
            if (e.PropertyName != nameof(WalletSetupViewModel.IsCreating)) return;
            // The value is read now, before the Post, so the queued action shows or hides the
            // overlay for the state at the moment of this change, not for whatever IsCreating
            // holds once the dispatcher gets to it.
            var creating = viewModel.IsCreating;
            // Only the restore modes raise the curtain; any mode takes it down.
            if (creating
                && viewModel.CurrentMode != SetupMode.RestoreAndOverwrite
                && viewModel.CurrentMode != SetupMode.Restore) return;
            // The overlay is a UI element, so it is toggled on the UI thread whichever thread
            // raised PropertyChanged.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (creating)
                        QuantumLoadingOverlay.Show(this,
                            LanguageService.Instance.Get("restore_recovering"),
                            LanguageService.Instance.Get("setup_saving_wallet_sub"));
                    else
                        QuantumLoadingOverlay.Hide();
                }
                catch (Exception ex)
                {
                    LogService.Instance.LogError("QR-RESTORE", "Restore curtain toggle failed", ex);
                }
            });
        };
    }

    /// <summary>
    /// Makes the ScrollViewer that hosts the seed word grid scroll vertically.
    /// </summary>
    private void EnableSeedWordsScrolling()
    {
        try
        {
            // Walk up from the grid until we find the first ScrollViewer — that's
            // the one hosting the grid.
            for (Control? cur = SeedWordsUniformGrid; cur is not null;
                          cur = cur.Parent as Control)
            {
                if (cur is ScrollViewer sv)
                {
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("MOBILE", "Seed words scroll re-enable failed", ex);
        }
    }

    /// <summary>
    /// Pushes the phone's status-bar (top) and gesture-nav (bottom) insets into the
    /// setup screen's boxes so the buttons end up above the gesture bar. Called from
    /// the mobile layout setup and whenever the shell republishes the insets.
    /// </summary>
    private void ApplySafeAreaInsets()
    {
        try
        {
            var top = MelleVo.UI.Views.Mobile.MobileShellView.SafeAreaTop;
            var bottom = MelleVo.UI.Views.Mobile.MobileShellView.SafeAreaBottom;

            if (SetupCenterBox.Child is Panel panel)
            {
                foreach (var child in panel.Children.OfType<Control>())
                {
                    // With top = 24 and bottom = 16, for example, each child gets a margin of (12,
                    // 30, 12, 22).
                    child.Margin = new Avalonia.Thickness(12, top + 6, 12, bottom + 6);
                }
            }

            // The status-bar inset goes on the root grid and the gesture-bar inset goes on the
            // actions grid below, so the buttons sit above the gesture bar without the inset being
            // added twice.
            SeedRootGrid.Margin = new Avalonia.Thickness(10, top + 4, 10, 4);
            SeedActionsGrid.Margin = new Avalonia.Thickness(0, 0, 0, bottom + 6);
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("MOBILE", "Safe-area apply failed", ex);
        }
    }

    // Spectrum bars: 12 per side (left, right, bottom), current heights and targets.
    private double[] _barHeightsL = new double[12];
    private double[] _barHeightsR = new double[12];
    private double[] _barHeightsB = new double[12];
    private double[] _barTargetsL = new double[12];
    private double[] _barTargetsR = new double[12];
    private double[] _barTargetsB = new double[12];

    // 16 orbs: position, velocity, opacity and phase per orb.
    private double[] _orbX = new double[16];
    private double[] _orbY = new double[16];
    private double[] _orbVX = new double[16];
    private double[] _orbVY = new double[16];
    private double[] _orbOpacity = new double[16];
    private double[] _orbPhase = new double[16];

    private double _scanLineY = 30d;
    private double _scanDir = 1d;

    private readonly List<Rectangle> _trinityBarsLeft = new List<Rectangle>();
    private readonly List<Rectangle> _trinityBarsRight = new List<Rectangle>();
    private readonly List<Rectangle> _trinityBarsBottom = new List<Rectangle>();

    private readonly string[] _cosmicGlyphs = new string[]
    {
        "ᚠ", "ᚡ", "ᚢ", "ᚣ", "ᚤ", "ᚥ", "ᚦ", "ᚧ", "ᚨ", "ᚩ", "ቿ", "ᚫ", "ᚬ", "ᚭ", "ᚮ", "ᚯ",
        "Ⲁ", "Ⲃ", "Ⲅ", "Ⲇ", "Ⲉ", "Ⲋ", "ቿ", "ኗ", "Ⲑ", "Ⲓ", "ዕ", "Ⲗ", "Ⲙ", "∺", "≎", "Ⲡ",
        "⧉", "⧊", "⧋", "⧌", "⧍", "⧎", "⧏", "⧐", "⧑", "⧒", "⧓", "⧔", "⧕", "⧖", "⧗",
        "⨀", "⨁", "⨂", "⨃", "⨄", "⨅", "⨆", "⨇", "⨈", "⨉", "⨊", "⨋", "⨌", "⨍", "⨎",
        "◬", "◭", "◮", "◯", "◰", "◱", "◲", "◳", "◴", "◵", "◶", "◷", "◸", "◹", "◺", "◻",
        "ዐ", "ዑ", "ዒ", "ዓ", "ዔ", "ዕ", "ዖ", "ዘ", "ዙ", "ዚ", "ዛ", "ዜ", "ዝ", "ዞ", "ዟ",
        "፠", "፡", "።", "፣", "፤", "፥", "፦", "፧", "፨", "፩", "፪", "፫", "፬", "፭", "፮", "፯"
    };
}
