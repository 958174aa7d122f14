using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelleVo.UI.Views.Mobile;

namespace MelleVo.UI.Views;

public partial class ReceiveView : UserControl
{
    /// <summary>Glyphs a digit of a balance shows while it materialises.</summary>
    private static readonly string[] QuantumChars = { "Ψ", "Φ", "Ω", "∆", "∇", "∑", "λ", "π", "0", "1" };
    private static readonly Random _random = new();

    private Grid RootGrid = null!;
    private Border QrCodePanel = null!;
    private Border AddressListPanel = null!;
    private Image QrCodeImage = null!;
    private Button CopyAddressButton = null!;

    /// <summary>There is no ReceiveView.axaml: BuildViewTree builds the layout it would hold.</summary>
    private void InitializeComponent()
    {
        BuildViewTree(new ViewBuilderServices(this), this);
        RootGrid = this.FindControl<Grid>("RootGrid")!;
        QrCodePanel = this.FindControl<Border>("QrCodePanel")!;
        AddressListPanel = this.FindControl<Border>("AddressListPanel")!;
        QrCodeImage = this.FindControl<Image>("QrCodeImage")!;
        CopyAddressButton = this.FindControl<Button>("CopyAddressButton")!;
    }

    /// <summary>The main copy button: its command copies the address; this shows that it did.</summary>
    private void CopyAddress_Click(object? sender, RoutedEventArgs e) => ShowCopyAddressFeedback();

    /// <summary>Slides the stealth toggle's orb to the on or off end and colours the toggle to match.</summary>
    private void UpdateStealthToggleVisual(bool on)
    {
        var accent = new SolidColorBrush(Color.Parse(on ? "#B44AFF" : "#444466"));
        if (this.FindControl<Border>("StealthToggleOrb") is { } orb)
        {
            Canvas.SetLeft(orb, on ? 28 : 2);
            orb.Background = accent;
        }
        if (this.FindControl<Border>("StealthToggleTrack") is { } track)
        {
            track.Background = new SolidColorBrush(Color.Parse(on ? "#2A1A4E" : "#1A1A2E"));
            track.BorderBrush = accent;
        }
        if (this.FindControl<Border>("StealthToggleBorder") is { } border)
            border.BorderBrush = new SolidColorBrush(Color.Parse(on ? "#B44AFF" : "#2A2A4E"));
        if (this.FindControl<TextBlock>("StealthEyeIcon") is { } eye)
            eye.Opacity = on ? 1 : 0.6;
    }

    /// <summary>One row of the QR options sheet: runs the action and closes the sheet.</summary>
    private Control CreateActionButton(string label, string glyph, Action onClick)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(16, 12),
            CornerRadius = new CornerRadius(14),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = glyph, FontSize = 18, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = label, FontSize = 15, VerticalAlignment = VerticalAlignment.Center },
                }
            }
        };
        button.Click += (_, _) =>
        {
            MobileShellView.CloseOverlay();
            onClick();
        };
        return button;
    }
}
