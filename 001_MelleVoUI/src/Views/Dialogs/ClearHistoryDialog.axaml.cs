using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace MelleVo.UI.Views.Dialogs;

/// <summary>
/// Code-behind for the clear history confirmation dialog.
/// Fires events for Confirmed and Cancelled — the host view
/// subscribes and manages showing/hiding.
/// </summary>
public partial class ClearHistoryDialog : UserControl
{
    // ── Events ──────────────────────────────────────────────────

    /// <summary>User confirmed — history should be cleared.</summary>
    public event System.Action? Confirmed;

    /// <summary>User cancelled — dialog should close without action.</summary>
    public event System.Action? Cancelled;

    // ── Constructor ─────────────────────────────────────────────

    public ClearHistoryDialog()
    {
        InitializeComponent();

        // Allow Escape key to close dialog
        AddHandler(KeyDownEvent, OnEscapeKey, RoutingStrategies.Tunnel);
    }

    // ── Event Handlers ──────────────────────────────────────────

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("[CHAT] Clear history confirmed by user");
        // Without a subscriber nothing happens; the dialog never hides itself.
        Confirmed?.Invoke();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("[CHAT] Clear history cancelled by user");
        Cancelled?.Invoke();
    }

    /// <summary>
    /// Tunnel routing runs this before the focused button or any child sees the key.
    /// </summary>
    private void OnEscapeKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marking handled keeps Escape from reaching children and bubbling to the host.
            e.Handled = true;
            // Reuses the cancel path so Escape logs and raises Cancelled like Keep History.
            OnCancelClick(this, new RoutedEventArgs());
        }
    }
}
