/*
 * Shows one transaction in a dialog. SetTransaction stores the id and both addresses in fields and
 * fills the amount, detail, fee and status controls from the transaction. The copy and explorer
 * handlers read only those fields, so before SetTransaction runs they do nothing. Closing and
 * explorer navigation are raised as events for the host, not carried out here.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MelleVo.Core.Models;
using System;

namespace MelleVo.UI.Views.Dialogs;

public partial class TransactionDetailsDialog : UserControl
{
    /// <summary>
    /// These three fields stay null until SetTransaction runs, and an address stays null when the
    /// transaction has none.
    /// </summary>
    private string? _txId;
    private string? _fromAddress;
    private string? _toAddress;

    public event EventHandler? CloseRequested;
    public event EventHandler<string>? ViewInExplorer;

    public TransactionDetailsDialog()
    {
        InitializeComponent();
    }

    public void SetTransaction(Transaction tx)
    {
        _txId = tx.TxId;
        _fromAddress = tx.FromAddress;
        _toAddress = tx.ToAddress;

        // Type and amount
        var prefix = tx.Type == TransactionType.Sent ? "-" : "+";
        // Only Sent gets "-"; every other type, Coinbase included, gets "+". N6 gives six
        // decimals, so a Sent amount of 1.5 shows as "-1.500000".
        AmountText.Text = $"{prefix}{tx.Amount:N6}";
        AmountText.Foreground = new SolidColorBrush(
            tx.Type == TransactionType.Sent ? Color.Parse("#FF6B6B") : 
            tx.Type == TransactionType.Coinbase ? Color.Parse("#BF00FF") : Color.Parse("#00FF88"));

        // Details
        TxIdText.Text = tx.TxId;
        // A Coinbase entry always shows the label, whatever FromAddress holds.
        FromText.Text = tx.Type == TransactionType.Coinbase ? "Block Reward (Coinbase)" : (tx.FromAddress ?? "Unknown");
        ToText.Text = tx.ToAddress ?? "Unknown";
        
        // Fees are not applicable to synergy cells or matrix points
        if (tx.Type == TransactionType.SynergyCell || tx.Type == TransactionType.MatrixPoint)
        {
            FeeText.Text = "N/A";
        }
        else if (tx.Type == TransactionType.Coinbase)
        {
            // The Coinbase fee uses two decimals, so 0.5 shows as "0.50 IXLAZA".
            FeeText.Text = $"{tx.Fee:N2} IXLAZA";
        }
        else
        {
            // A zero fee gets two decimals, and other fees get six, e.g. 0.0001 becomes "0.000100
            // IXLAZA".
            FeeText.Text = tx.Fee == 0 ? "0.00 IXLAZA" : $"{tx.Fee:N6} IXLAZA";
        }
        ConfirmationsText.Text = tx.Confirmations.ToString();
        // A null block height means no block yet, so the text reads "Pending".
        BlockText.Text = tx.BlockHeightNullable?.ToString() ?? "Pending";
        // "UTC" is literal text in the format; the timestamp is printed as stored, with no time
        // zone conversion here.
        TimestampText.Text = tx.Timestamp.ToString("yyyy-MM-dd HH:mm:ss UTC");

        // Confirmation status badge
        if (tx.Confirmations >= 10)
        {
            // The branches test the count in order: 10 or more reads "Confirmed", 1 to 9 shows the
            // count, and anything else is pending.
            StatusIcon.Data = Avalonia.Media.PathGeometry.Parse("M21,7L9,19L3.5,13.5L4.91,12.09L9,16.17L19.59,5.59L21,7Z");
            StatusIcon.Fill = new SolidColorBrush(Color.Parse("#00FF88"));
            StatusText.Text = "Confirmed";
            StatusBadge.Background = new SolidColorBrush(Color.Parse("#1A3A2A"));
        }
        else if (tx.Confirmations > 0)
        {
            StatusIcon.Data = Avalonia.Media.PathGeometry.Parse("M12,20A8,8 0 0,0 20,12A8,8 0 0,0 12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20M12,2A10,10 0 0,1 22,12A10,10 0 0,1 12,22A10,10 0 0,1 2,12A10,10 0 0,1 12,2M12.5,7V12.25L17,14.92L16.25,16.15L11,13V7H12.5Z");
            StatusIcon.Fill = new SolidColorBrush(Color.Parse("#FFB020"));
            // For example, 3 confirmations gives "3 Confirmations", and 1 gives "1 Confirmations".
            StatusText.Text = $"{tx.Confirmations} Confirmations";
            StatusBadge.Background = new SolidColorBrush(Color.Parse("#3A3A1A"));
        }
        else
        {
            // This branch covers zero and negative counts.
            StatusIcon.Data = new Avalonia.Media.EllipseGeometry { RadiusX = 5, RadiusY = 5, Center = new Avalonia.Point(7, 7) };
            StatusIcon.Fill = new SolidColorBrush(Color.Parse("#808090"));
            StatusText.Text = "Pending";
            StatusBadge.Background = new SolidColorBrush(Color.Parse("#2A2A3E"));
        }
    }

    /// <summary>
    /// The clipboard is null when the control has no top level, and then the copy is skipped
    /// without notice.
    /// </summary>
    private async void OnCopyTxId(object? sender, RoutedEventArgs e)
    {
        if (_txId != null)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(_txId);
        }
    }

    private async void OnCopyFrom(object? sender, RoutedEventArgs e)
    {
        if (_fromAddress != null)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(_fromAddress);
        }
    }

    private async void OnCopyTo(object? sender, RoutedEventArgs e)
    {
        if (_toAddress != null)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(_toAddress);
        }
    }

    /// <summary>
    /// Only the id is passed on; the subscriber decides what to open.
    /// </summary>
    private void OnViewExplorer(object? sender, RoutedEventArgs e)
    {
        if (_txId != null)
            ViewInExplorer?.Invoke(this, _txId);
    }

    /// <summary>
    /// The dialog does not close itself; a subscriber must remove it.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
