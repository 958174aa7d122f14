/*
 * A dialog control that raises OnAccepted or OnClosed from its buttons and treats Escape like the
 * close button.
 */
using Avalonia.Controls;
using Avalonia.Input;


namespace MelleVo.UI.Views.Dialogs;

public partial class TosDialog : UserControl
{
    public event Action? OnAccepted;
    public event Action? OnClosed;

    public TosDialog()
    {
        InitializeComponent();
        // Tunnel routing lets this handler see Escape before focused child controls can consume
        // it.
        AddHandler(KeyDownEvent, OnEscapeKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnClosed?.Invoke();
    }

    private void AcceptButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OnAccepted?.Invoke();
    }

    private void OnEscapeKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handling it stops the key from reaching children.
        e.Handled = true;
        CloseButton_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
    }
}
