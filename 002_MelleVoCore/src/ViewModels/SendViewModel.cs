using System.Globalization;
using System.Text;
using MelleVo.Core.Helpers;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// The Send page: a recipient and an amount from the selected wallet. A send is signed with the
/// wallet's SPHINCS+ key and runes, handed to the daemon (which checks signature, runes and
/// balance), and recorded in the wallet's history.
/// </summary>
public class SendViewModel : ViewModelBase
{
    private readonly LanguageService _lang = LanguageService.Instance;
    private string? _recipientAddress;
    private string? _amount;
    private string? _errorMessage;
    private decimal _availableBalance;
    private bool _isSending;
    private bool _showSuccess;
    private string? _txHash;
    private string? _proofToken;

    /// <summary>A recipient handed over by another page (the address book); the next InitializeAsync takes it.</summary>
    public static string? PendingRecipientAddress { get; set; }

    public string? RecipientAddress
    {
        get => _recipientAddress;
        set { if (SetProperty(ref _recipientAddress, value)) OnPropertyChanged(nameof(IsValid)); }
    }

    /// <summary>The amount as typed: digits and a decimal point ("1.5"); "1,5" is no amount.</summary>
    public string? Amount
    {
        get => _amount;
        set { if (SetProperty(ref _amount, value)) OnFormChanged(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>The selected wallet's balance at the last refresh.</summary>
    public decimal AvailableBalance
    {
        get => _availableBalance;
        private set { if (SetProperty(ref _availableBalance, value)) OnFormChanged(); }
    }

    public bool IsSending
    {
        get => _isSending;
        private set => SetProperty(ref _isSending, value);
    }

    /// <summary>True after a send the daemon accepted, until the success screen is closed.</summary>
    public bool ShowSuccess
    {
        get => _showSuccess;
        set => SetProperty(ref _showSuccess, value);
    }

    public string? TxHash
    {
        get => _txHash;
        private set => SetProperty(ref _txHash, value);
    }

    /// <summary>For an Invisible send (the wallet is in privacy mode): the proof for the recipient.</summary>
    public string? ProofToken
    {
        get => _proofToken;
        private set => SetProperty(ref _proofToken, value);
    }

    public bool IsValid => IxlazaAddress.IsValid(_recipientAddress) && AmountFits;

    /// <summary>An amount is typed but is no number above zero, or is above the balance.</summary>
    public bool HasAmountError => !string.IsNullOrWhiteSpace(_amount) && !AmountFits;

    private bool AmountFits => ParsedAmount is { } amount && amount > 0 && amount <= _availableBalance;

    private decimal? ParsedAmount =>
        decimal.TryParse(_amount?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) ? amount : null;

    private void OnFormChanged()
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(HasAmountError));
    }

    /// <summary>Takes a pending recipient and reads the balance.</summary>
    public async Task InitializeAsync()
    {
        if (!string.IsNullOrEmpty(PendingRecipientAddress))
        {
            RecipientAddress = PendingRecipientAddress;
            PendingRecipientAddress = null;
        }
        await RefreshAvailableBalanceAsync();
    }

    /// <summary>Reads every wallet's balance (the header follows) and this page's.</summary>
    public async Task RefreshAllBalancesAsync()
    {
        await BalanceMonitorService.Instance.CheckBalancesAsync();
        await RefreshAvailableBalanceAsync();
    }

    private async Task RefreshAvailableBalanceAsync()
    {
        var address = WalletService.Instance.CurrentAddress;
        if (address == null) return;
        try
        {
            AvailableBalance = await WalletService.Instance.GetBalanceAsync(address);
        }
        catch (HttpRequestException ex)
        {
            LogService.Instance.LogWarning("SEND", $"Balance unavailable: {ex.Message}");
        }
    }

    public void ResetForm()
    {
        RecipientAddress = null;
        Amount = null;
        ErrorMessage = null;
        ShowSuccess = false;
        TxHash = null;
        ProofToken = null;
    }

    /// <summary>
    /// Sends the amount to the recipient. On success TxHash (and ProofToken) are set and
    /// ShowSuccess turns on; otherwise ErrorMessage says why.
    /// </summary>
    public async Task SendTransactionAsync()
    {
        if (IsSending) return;
        ErrorMessage = null;
        ShowSuccess = false;
        TxHash = null;
        ProofToken = null;

        var wallet = WalletService.Instance;
        var from = wallet.CurrentAddress;
        var to = _recipientAddress?.Trim();
        var addressError = IxlazaAddress.Validate(to);
        if (addressError != null)
        {
            ErrorMessage = addressError;
            return;
        }
        if (ParsedAmount is not { } amount || amount <= 0)
        {
            ErrorMessage = _lang.Get("send_err_amount");
            return;
        }
        if (from == null)
        {
            ErrorMessage = _lang.Get("send_err_no_wallet");
            return;
        }

        IsSending = true;
        try
        {
            await RefreshAvailableBalanceAsync();
            if (amount > AvailableBalance)
            {
                ErrorMessage = _lang.Get("send_err_insufficient", AvailableBalance.ToString("N8", CultureInfo.InvariantCulture));
                return;
            }

            await wallet.EnsureSphincsKeyAsync(from);
            long ticks = DateTimeOffset.UtcNow.Ticks;
            var payload = Encoding.UTF8.GetBytes($"{from}:{to}:{amount.ToString(CultureInfo.InvariantCulture)}:{ticks}");
            var (signature, runes) = wallet.SignTxWithRunes(payload, from);
            if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(runes))
            {
                ErrorMessage = _lang.Get("send_err_signing");
                return;
            }
            var sender = wallet.Wallets.FirstOrDefault(w => w.Address == from);
            bool invisible = sender?.IsPrivacyEnabled == true;
            await wallet.EnsureWalletRegisteredAsync(from);

            var result = await DaemonHttpService.Instance.SendTransactionAsync(
                from, to!, amount, signature, invisible, ticks, runes, wallet.GetSphincsPublicKey(from) ?? "", true);
            if (result == null)
            {
                ErrorMessage = _lang.Get("send_err_unreachable");
                return;
            }
            if (!result.Success || string.IsNullOrEmpty(result.TxHash))
            {
                ErrorMessage = result.Error ?? _lang.Get("send_err_unreachable");
                return;
            }

            await PersistentDataService.Instance.AddTransactionAsync(new Transaction
            {
                TxHash = result.TxHash,
                FromAddress = from,
                ToAddress = to,
                Amount = amount,
                Fee = 0,
                Type = TransactionType.Send,
                Status = TransactionStatus.Completed,
                Privacy = invisible ? PrivacyMode.Invisible : PrivacyMode.Visible,
                Timestamp = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            });
            if (invisible && (sender!.ViewKey ?? sender.SphincsPublicKeyHex) is { Length: > 0 } viewKey)
                ProofToken = ProofTokenService.GenerateProofToken(result.TxHash, from, to!, amount, viewKey);
            TxHash = result.TxHash;
            ShowSuccess = true;
            AvailableBalance -= amount;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("SEND", "Send failed", ex);
            ErrorMessage = _lang.Get("send_err_generic", ex.Message);
        }
        finally
        {
            IsSending = false;
        }
    }
}
