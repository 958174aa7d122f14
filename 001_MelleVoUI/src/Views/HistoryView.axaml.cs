using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;
using MelleVo.Core.ViewModels;
using MelleVo.Core.Services;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
        DataContext = new HistoryViewModel();
    }

#if DUPLICATE // Left out: HistoryView.Attach.cs holds the fuller copy built, which also loads the view model.
    /// <summary>
    /// async void: the delay and theme application run after base attach returns; exceptions here
    /// are not observable by callers. Subscriptions added here run on every attach, so a reattach
    /// after detach subscribes again.
    /// </summary>
    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        
        // Subscribe to copy to clipboard event
        HistoryViewModel.OnCopyToClipboard += CopyToClipboard;
        
        // Apply theme styling (with delay to ensure services are initialized)
        await System.Threading.Tasks.Task.Delay(100);
        ApplyThemeStyles();
        
        // Subscribe to theme changes
        ThemeService.Instance.PropertyChanged += OnThemeChanged;
    }
#endif

    /// <summary>
    /// These fields are never assigned in the shown code, so every styling step below is guarded by
    /// a null check and does nothing while they are null.
    /// </summary>
    private Grid _rootGrid;
    private TextBlock _pageTitle;
    private TextBox _searchBox;
    private ComboBox _filterCombo;
    private Border _tableBorder;
    private Border _tableHeader;
    private Border _tableFooter;

    /// <summary>
    /// Both the copy event and the theme handler added on attach are unsubscribed here; the attach
    /// adds them again.
    /// </summary>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        
        // Unsubscribe from copy to clipboard event
        HistoryViewModel.OnCopyToClipboard -= CopyToClipboard;
        ThemeService.OnThemeChanged -= ApplyThemeStyles;
    }

    private void ApplyThemeStyles()
    {
        // Posted to the UI thread so brush changes happen there even if a theme change is raised
        // from another thread. The first enabled theme in this order wins when several flags are
        // true.
        Dispatcher.UIThread.Post(() =>
        {
            if (ThemeService.Instance.IsQuantumBlueEnabled)
            {
                ApplyQuantumBlueTheme();
            }
            else if (ThemeService.Instance.IsCrimsonDominionEnabled)
            {
                ApplyCrimsonDominionTheme();
            }
            else if (ThemeService.Instance.IsChromeEnabled)
            {
                ApplyChromeThemeStyles();
            }
            else
            {
                ApplyDefaultTheme();
            }
        });
    }

    private void ApplyQuantumBlueTheme()
    {
        var cyan = Color.Parse("#00D4FF");
        var darkBg = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = 
            {
                new GradientStop(Color.Parse("#001433"), 0),
                new GradientStop(Color.Parse("#001829"), 0.5),
                new GradientStop(Color.Parse("#000D1A"), 1)
            }
        };
        
        this.Background = darkBg;
        
        if (_rootGrid != null) _rootGrid.Background = new SolidColorBrush(Colors.Transparent);
        if (_pageTitle != null) _pageTitle.Foreground = new SolidColorBrush(Colors.White);
        
        // Alpha 0x4D is about 30% opacity, so the gradient behind shows through the search and
        // filter controls.
        var glassBg = new SolidColorBrush(Color.FromArgb(0x4D, 0x0F, 0x19, 0x23));
        
        if (_searchBox != null)
        {
            _searchBox.Background = glassBg;
            _searchBox.BorderBrush = new SolidColorBrush(cyan);
        }
        if (_filterCombo != null)
        {
            _filterCombo.Background = glassBg;
            _filterCombo.BorderBrush = new SolidColorBrush(cyan);
        }
        
        if (_tableBorder != null)
        {
            // Alpha 0x32 is about 20% opacity; the border uses 0x64, about 39%, of the same cyan
            // as the accent.
            var bg = new SolidColorBrush(Color.FromArgb(0x32, 0x0A, 0x14, 0x23));
            _tableBorder.Background = bg;
            _tableBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0x64, 0x00, 0xD4, 0xFF));
            _tableBorder.BorderThickness = new Avalonia.Thickness(1);
        }
        
        // One brush instance is shared by header and footer; changing it would restyle both.
        var headerBg = new SolidColorBrush(Color.FromArgb(0x3C, 0x00, 0x1E, 0x32));
        if (_tableHeader != null) _tableHeader.Background = headerBg;
        if (_tableFooter != null) _tableFooter.Background = headerBg;
    }

    private void ApplyCrimsonDominionTheme()
    {
        var crimson = Color.Parse("#DC143C");
        var darkBg = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = 
            {
                new GradientStop(Color.Parse("#140505"), 0),
                new GradientStop(Color.Parse("#0F0303"), 0.5),
                new GradientStop(Color.Parse("#0A0000"), 1)
            }
        };
        
        this.Background = darkBg;
        
        if (_rootGrid != null) _rootGrid.Background = new SolidColorBrush(Colors.Transparent);
        if (_pageTitle != null) _pageTitle.Foreground = new SolidColorBrush(Colors.White);
        
        var glassBg = new SolidColorBrush(Color.FromArgb(0x4D, 0x1E, 0x0A, 0x0F));
        
        if (_searchBox != null)
        {
            _searchBox.Background = glassBg;
            _searchBox.BorderBrush = new SolidColorBrush(crimson);
        }
        if (_filterCombo != null)
        {
            _filterCombo.Background = glassBg;
            _filterCombo.BorderBrush = new SolidColorBrush(crimson);
        }
        
        if (_tableBorder != null)
        {
            var bg = new SolidColorBrush(Color.FromArgb(0x32, 0x14, 0x05, 0x0A));
            _tableBorder.Background = bg;
            _tableBorder.BorderBrush = new SolidColorBrush(crimson);
            _tableBorder.BorderThickness = new Avalonia.Thickness(1);
        }
        
        // Unlike the Quantum Blue header, this colour is fully opaque.
        var headerBg = new SolidColorBrush(Color.Parse("#200810"));
        if (_tableHeader != null) _tableHeader.Background = headerBg;
        if (_tableFooter != null) _tableFooter.Background = headerBg;
    }

    /// <summary>
    /// Clears local values instead of setting brushes, so each control falls back to its style or
    /// inherited value; this is how a previous custom theme's brushes get removed when switching to
    /// Chrome.
    /// </summary>
    private void ApplyChromeThemeStyles()
    {
        // Chrome leaves BorderThickness as it was, so a thickness of 1 set by another theme stays
        // after switching.
        this.ClearValue(BackgroundProperty);
        if (_rootGrid != null) _rootGrid.ClearValue(Panel.BackgroundProperty);
        if (_pageTitle != null) _pageTitle.ClearValue(TextBlock.ForegroundProperty);
        
        if (_tableBorder != null)
        {
            _tableBorder.ClearValue(Border.BackgroundProperty);
            _tableBorder.ClearValue(Border.BorderBrushProperty);
        }
        
        if (_tableHeader != null)
        {
            _tableHeader.ClearValue(Border.BackgroundProperty);
            _tableHeader.ClearValue(Border.BorderBrushProperty);
        }
        
        if (_tableFooter != null)
        {
            _tableFooter.ClearValue(Border.BackgroundProperty);
            _tableFooter.ClearValue(Border.BorderBrushProperty);
        }
        
        if (_searchBox != null)
        {
            _searchBox.ClearValue(BackgroundProperty);
            _searchBox.ClearValue(BorderBrushProperty);
        }
        
        if (_filterCombo != null)
        {
            _filterCombo.ClearValue(BackgroundProperty);
            _filterCombo.ClearValue(BorderBrushProperty);
        }
    }

    private void ApplyDefaultTheme()
    {
        var cardDarkBg = Color.Parse("#1A1A1A");
        var surfaceDarkBg = Color.Parse("#0D0D0D");
        var borderGray = Color.Parse("#333333");
        
        this.Background = new SolidColorBrush(Color.Parse("#050A0E"));
        
        if (_rootGrid != null) _rootGrid.Background = new SolidColorBrush(Colors.Transparent);
        if (_pageTitle != null) _pageTitle.Foreground = new SolidColorBrush(Colors.White);
        
        if (_searchBox != null)
        {
            _searchBox.Background = new SolidColorBrush(cardDarkBg);
            _searchBox.BorderBrush = new SolidColorBrush(borderGray);
        }
        if (_filterCombo != null)
        {
            _filterCombo.Background = new SolidColorBrush(cardDarkBg);
            _filterCombo.BorderBrush = new SolidColorBrush(borderGray);
        }
        
        if (_tableBorder != null)
        {
            _tableBorder.Background = new SolidColorBrush(cardDarkBg);
            _tableBorder.BorderBrush = new SolidColorBrush(borderGray);
            _tableBorder.BorderThickness = new Avalonia.Thickness(1);
        }
        
        if (_tableHeader != null) _tableHeader.Background = new SolidColorBrush(surfaceDarkBg);
        if (_tableFooter != null) _tableFooter.Background = new SolidColorBrush(surfaceDarkBg);
    }

    /// <summary>
    /// Called from the view model's static event; async void, so failures are caught here and only
    /// logged rather than reaching the raiser. If the control is not in a window yet, GetTopLevel
    /// gives null and nothing is copied.
    /// </summary>
    private async void CopyToClipboard(string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CLIPBOARD] Copy failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The hash comes from the tapped Border's Tag; taps on other senders or non-string tags are
    /// ignored silently. The notice is shown only after the clipboard write completes, so no notice
    /// appears when no clipboard is available or the write throws.
    /// </summary>
    private async void TxHash_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
    {
        try
        {
            if (sender is Border border && border.Tag is string hash)
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(hash);
                    NotificationService.Instance.Info("Copied", "Transaction hash copied to clipboard");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CLIPBOARD] Copy failed: {ex.Message}");
        }
    }
}
