/*
 * Wraps a confirm/cancel prompt: the Title, Message, Icon and button-text properties read and
 * write named elements built by InitializeComponent, and the click handlers only raise Confirmed
 * or Cancelled, leaving closing or hiding the dialog to subscribers.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MelleVo.UI.Views.Dialogs;

public partial class ConfirmationDialog : UserControl
{
    public event EventHandler? Confirmed;
    public event EventHandler? Cancelled;

    public string Title
    {
        // Returns an empty string rather than null when the element has no text.
        get => TitleText.Text ?? "";
        set => TitleText.Text = value;
    }

    public string Message
    {
        get => MessageText.Text ?? "";
        set => MessageText.Text = value;
    }

    public string ConfirmText
    {
        // Falls back to "Confirm" when Content is null or holds a non-string value, such as a
        // control placed inside the button.
        get => ConfirmButton.Content as string ?? "Confirm";
        set => ConfirmButton.Content = value;
    }

    public string CancelText
    {
        get => CancelButton.Content as string ?? "Cancel";
        set => CancelButton.Content = value;
    }

    public string Icon
    {
        get => IconText.Text ?? "";
        set => IconText.Text = value;
    }

    /// <summary>The window the dialog is shown in when it sits inside a page (OfferView sets it).</summary>
    public Window? ParentWindow { get; set; }

    public ConfirmationDialog()
    {
        InitializeComponent();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        Confirmed?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
