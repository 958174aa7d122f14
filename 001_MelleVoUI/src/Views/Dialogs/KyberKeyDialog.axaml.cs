/*
 * Shows a Kyber key string with buttons to copy it or close the dialog. The second constructor
 * runs the parameterless one first, which builds the UI and hooks Escape, then stores the key and
 * puts it in the text box. Closing, by button or Escape, only raises OnCloseRequested, so the host
 * must remove the dialog.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MelleVo.UI.Views.Dialogs;

public partial class KyberKeyDialog : UserControl
{
    /// <summary>
    /// True on Linux or Android, where the copy feedback leaves out the check-mark character.
    /// </summary>
    private static readonly bool _emojiTofus = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || OperatingSystem.IsAndroid();
    private readonly string _kyberKeyHex;
    public bool OverlayMode { get; set; } = false;

    public event Action? OnCloseRequested;

    public KyberKeyDialog()
    {
        InitializeComponent();
        // With handledEventsToo set, Escape still reaches this handler after a child such as the
        // text box has handled the key.
        AddHandler(KeyDownEvent, (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                OnCloseRequested?.Invoke();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        _kyberKeyHex = "";
    }

    public KyberKeyDialog(string kyberKeyHex) : this()
    {
        _kyberKeyHex = kyberKeyHex;
        KeyTextBox.Text = kyberKeyHex;
    }

    private async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // If neither lookup finds a top level or clipboard, the copy quietly does nothing.
            var topLevel = TopLevel.GetTopLevel(this) ?? TopLevel.GetTopLevel(KeyTextBox);
            var clipboard = topLevel?.Clipboard;
            if (clipboard != null)
            {
                // Copies the stored string, not whatever the text box now holds.
                await clipboard.SetTextAsync(_kyberKeyHex);

                // Show feedback
                if (CopyButton.Content is StackPanel panel && 
                    panel.Children.Count >= 2 && 
                    panel.Children[1] is TextBlock textBlock)
                {
                    textBlock.Text = _emojiTofus ? "COPIED!" : "✓ COPIED!";
                    CopyButton.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.FromRgb(0, 255, 136));
                    CopyButton.Foreground = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.FromRgb(10, 10, 10));
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the button keeps its look.
            Console.WriteLine($"[{DateTime.Now}] ❌ Failed to copy Kyber key: {ex.Message}");
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        OnCloseRequested?.Invoke();
    }
}
