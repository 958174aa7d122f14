using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.UI.Views.Dialogs;

/// <summary>
/// The Oracle burn, shown over the AI chat once its prompts run out: burn IXLAZA to the Funeral
/// Pyre for 24 hours of prompts, or decline ("Maybe Later"), which locks the chat for 24 hours.
/// Made with the time of an earlier decline (DateTime.MinValue for none), it counts that lock down.
/// </summary>
public partial class OracleBurnDialog : UserControl
{
    public const string BurnAddress = "SXFuneralPyre3715983247615082493175";
    public const decimal BurnAmount = 0.1m;
    public static readonly TimeSpan DeclineLock = TimeSpan.FromHours(24);

    private readonly DateTime _declineTime;
    private readonly DispatcherTimer? _countdownTimer;
    private bool _isBurning;

    /// <summary>The burn went through; it is recorded in WalletService.</summary>
    public event EventHandler? BurnSuccess;

    /// <summary>The user declined (a first decline is recorded in WalletService).</summary>
    public event EventHandler? BurnDeclined;

    /// <summary>The 24 hours after the earlier decline are over.</summary>
    public event EventHandler? CountdownExpired;

    public OracleBurnDialog(DateTime declineTime)
    {
        InitializeComponent();
        _declineTime = declineTime;
        string amount = BurnAmount.ToString(CultureInfo.InvariantCulture);
        BurnButtonText.Text = $"BURN {amount} IXLAZA";
        BodyText.Text = $"The Oracle's free questions are spent. Burn {amount} IXLAZA to the Funeral Pyre and it answers for 24 hours more.";

        if (declineTime != DateTime.MinValue)
        {
            CountdownText.IsVisible = true;
            ShowCountdown(declineTime + DeclineLock - DateTime.UtcNow);
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTick;
            _countdownTimer.Start();
        }
        DetachedFromVisualTree += (_, _) => _countdownTimer?.Stop();
    }

    private void CountdownTick(object? sender, EventArgs e)
    {
        var left = _declineTime + DeclineLock - DateTime.UtcNow;
        if (left > TimeSpan.Zero)
        {
            ShowCountdown(left);
            return;
        }
        _countdownTimer?.Stop();
        if (!_isBurning) CountdownExpired?.Invoke(this, EventArgs.Empty);
    }

    private void ShowCountdown(TimeSpan left) =>
        CountdownText.Text = left > TimeSpan.Zero ? $"The Oracle is silent for {left:hh\\:mm\\:ss}" : "";

    private async void BurnButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isBurning) return;
        _isBurning = true;
        BurnButton.IsEnabled = DeclineButton.IsEnabled = false;
        StatusText.Text = "Burning...";

        string? error = await BurnAsync();
        if (error == null)
        {
            _countdownTimer?.Stop();
            WalletService.Instance.RecordOracleBurn();
            BurnSuccess?.Invoke(this, EventArgs.Empty);
            return;
        }
        StatusText.Text = error;
        BurnButton.IsEnabled = DeclineButton.IsEnabled = true;
        _isBurning = false;
    }

    private void DeclineButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isBurning) return;
        _countdownTimer?.Stop();
        // A later decline keeps the first one's time, so the lock is not lengthened.
        if (_declineTime == DateTime.MinValue)
            WalletService.Instance.RecordOracleDecline();
        BurnDeclined?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends the burn from the current wallet as FaithProofDialog does: signed
    /// "{from}:{to}:{amount}:{ticks}" (amount in the invariant culture), wallet registered, then
    /// sent. Null when it went through, else why not.
    /// </summary>
    private static async Task<string?> BurnAsync()
    {
        var wallets = WalletService.Instance;
        string? from = wallets.CurrentAddress;
        if (string.IsNullOrEmpty(from)) return "No wallet to burn from.";
        SendResult? result;
        try
        {
            await wallets.EnsureSphincsKeyAsync(from);
            long timestamp = DateTimeOffset.UtcNow.Ticks;
            var payload = Encoding.UTF8.GetBytes($"{from}:{BurnAddress}:{BurnAmount.ToString(CultureInfo.InvariantCulture)}:{timestamp}");
            var (signature, runes) = wallets.SignTxWithRunes(payload, from);
            if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(runes))
                return "Signing failed: unlock the wallet first.";

            await wallets.EnsureWalletRegisteredAsync(from);
            result = await DaemonHttpService.Instance.SendTransactionAsync(from, BurnAddress, BurnAmount, signature,
                false, timestamp, runes, wallets.GetSphincsPublicKey(from) ?? "", true);
            if (result?.Success != true)
                return "Burn failed: " + (result?.Error ?? "the daemon can't be reached");
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("CHAT", "Oracle burn failed", ex);
            return "Burn failed: " + ex.Message;
        }

        try
        {
            await PersistentDataService.Instance.AddTransactionAsync(new Transaction
            {
                TxHash = result.TxHash ?? "",
                FromAddress = from,
                ToAddress = BurnAddress,
                Amount = BurnAmount,
                Type = TransactionType.Send,
                Status = TransactionStatus.Confirmed,
                Privacy = PrivacyMode.Public,
                Timestamp = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("CHAT", $"Oracle burn not saved to history: {ex.Message}");
        }
        return null;
    }
}
