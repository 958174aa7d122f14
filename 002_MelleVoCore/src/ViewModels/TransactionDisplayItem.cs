using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

public class TransactionDisplayItem : ViewModelBase, IDisposable
{
    private readonly Transaction _transaction;
    private readonly string _myAddress;
    private bool _isExpanded;
    private readonly LanguageService _languageService = LanguageService.Instance;
    private string? _proofToken;
    private readonly Action<string> _onLanguageChanged;

    // Fonts on Linux/Android may lack the U+1F6E1 glyph, so the plain text mark is used there.
    private static readonly bool _emojiTofus = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                                               || OperatingSystem.IsAndroid();
    private static string HiddenMark => _emojiTofus
        ? "SX...HIDDEN"
        : "\U0001F6E1 SX...HIDDEN";

    // Closed lock icon path.
    private const string LockPathData =
        "M12,17A2,2 0 0,0 14,15C14,13.89 13.1,13 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8A2,2 0 0,1 20,10V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V10C4,8.89 4.9,8 6,8H7V6A5,5 0 0,1 12,1A5,5 0 0,1 17,6V8H18M12,3A3,3 0 0,0 9,6V8H15V6A3,3 0 0,0 12,3Z";

    // Open lock icon path (counterpart of LockPathData).
    private const string LockOpenPathData =
        "M12,17A2,2 0 0,0 14,15C14,13.89 13.1,13 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8A2,2 0 0,1 20,10V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V10A2,2 0 0,1 6,8H15V6A3,3 0 0,0 12,3A3,3 0 0,0 9,6H7A5,5 0 0,1 12,1A5,5 0 0,1 17,6V8H18Z";

    public TransactionDisplayItem(Transaction transaction, string myAddress)
    {
        _transaction = transaction;
        _myAddress = myAddress;
        DetermineTransactionType();
        DeriveProofToken();

        // Subscribe to language changes — refresh the translated TypeDisplay
        // when user switches language; Dispose unsubscribes once the list drops the item
        _onLanguageChanged = _ =>
        {
            OnPropertyChanged(nameof(TypeDisplay));
        };
        _languageService.OnLanguageChanged += _onLanguageChanged;
    }

    public void Dispose() => _languageService.OnLanguageChanged -= _onLanguageChanged;

    /// <summary>
    /// Derives the ProofToken for an Invisible outgoing TX using the local wallet's
    /// view secret (ViewKey preferred, SphincsPublicKeyHex as fallback).
    /// Receives are not handled here.
    /// </summary>
    private void DeriveProofToken()
    {
        if (_transaction.Type != TransactionType.Send) return;
        if (_transaction.Privacy != PrivacyMode.Invisible) return;
        if (string.IsNullOrEmpty(_transaction.TxHash)) return;
        if (string.IsNullOrEmpty(_transaction.FromAddress)) return;
        if (string.IsNullOrEmpty(_transaction.ToAddress)) return;

        try
        {
            var wallet = WalletService.Instance.Wallets
                                .FirstOrDefault(w => w.Address == _myAddress);
            var viewKey = wallet?.ViewKey ?? wallet?.SphincsPublicKeyHex;
            if (string.IsNullOrEmpty(viewKey)) return;
            _proofToken = ProofTokenService.GenerateProofToken(
                _transaction.TxHash,
                _transaction.FromAddress,
                _transaction.ToAddress,
                _transaction.Amount,
                viewKey);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HISTORY] Proof derivation failed: {ex.Message}");
        }
    }

    public string? ProofToken => _proofToken;

    /// <summary>
    /// Only Invisible sends have a derived token. Stays false for visible
    /// sends and all received rows.
    /// </summary>
    public bool HasProofToken => !string.IsNullOrEmpty(_proofToken);
    
    private void DetermineTransactionType()
    {
        if (_transaction.ToAddress == _myAddress)
            _transaction.Type = TransactionType.Receive;
        else if (_transaction.FromAddress == _myAddress)
            _transaction.Type = TransactionType.Send;

        var extra = _transaction.Extra != null
            ? Encoding.UTF8.GetString(_transaction.Extra)
            : null;

        if (extra?.Contains("stake") == true)
            _transaction.Type = _transaction.Type == TransactionType.Receive
                ? TransactionType.Unstake
                : TransactionType.Stake;
        else if (extra?.Contains("coinbase") == true)
            _transaction.Type = TransactionType.Mining;

        if (_transaction.TxHash?.StartsWith("mining-block-") == true)
            _transaction.Type = TransactionType.Mining;
    }

    // Public properties for XAML binding
    public bool IsExpanded { get => _isExpanded; set { if (SetProperty(ref _isExpanded, value)) OnPropertyChanged(nameof(ExpandArrow)); } }
    public string ExpandArrow => IsExpanded ? "▼" : ">";
    /// <summary>The recorded transaction, for the details dialog (wallet pages).</summary>
    public Transaction Transaction => _transaction;
    public string TxHash => _transaction.TxHash ?? "";
    public string TxId => _transaction.TxId;
    public DateTime Timestamp => _transaction.Timestamp;
    public decimal Amount => _transaction.Amount;
    public decimal Fee => _transaction.Fee;
    public TransactionType Type => _transaction.Type;
    public TransactionStatus Status => _transaction.Status;
    
    // Display properties
    public string DateDisplay => _transaction.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public string TypeDisplay => _transaction.Type switch
    {
        TransactionType.Send    => _languageService.Get("sent"),
        TransactionType.Receive => _languageService.Get("received"),
        TransactionType.Swap    => _languageService.Get("swap"),
        TransactionType.Stake   => $"🔒 {_languageService.Get("stake")}",
        TransactionType.Unstake => $"🔓 {_languageService.Get("unstake")}",
        TransactionType.Mining  => $"⛏️ {_languageService.Get("mining")}",
        _ => _transaction.Type.ToString()
    };

    public string TypeLabel => _transaction.Type switch
    {
        TransactionType.Send    => _languageService.Get("sent"),
        TransactionType.Receive => _languageService.Get("received"),
        TransactionType.Swap    => _languageService.Get("swap"),
        TransactionType.Stake   => _languageService.Get("stake"),
        TransactionType.Unstake => _languageService.Get("unstake"),
        TransactionType.Mining  => _languageService.Get("mining"),
        _ => _transaction.Type.ToString()
    };

    // Lock icon for Stake/Unstake (closed = locked, open = unlocked).
    public string? TypeIconData => _transaction.Type switch
    {
        TransactionType.Stake   => LockPathData,
        TransactionType.Unstake => LockOpenPathData,
        _ => null
    };

    public bool HasTypeIcon => TypeIconData != null;
    public string TypeColor => _transaction.Type switch
    {
        TransactionType.Receive => "#00FF88",
        TransactionType.Send => "#FF4444",
        TransactionType.Swap => "#00D4FF",
        TransactionType.Stake => "#FFCC00",
        TransactionType.Unstake => "#FFCC00",
        TransactionType.Mining => "#BF00FF",  // Purple for mining
        _ => "#FFFFFF"
    };
    
    // Mining detection
    public bool IsMiningTransaction => _transaction.Type == TransactionType.Mining;

    public string Address
    {
        get
        {
            if (_transaction.Type == TransactionType.Mining)
                return _languageService.Get("tx_block_reward");
            if (_transaction.Type == TransactionType.Stake)
                return _languageService.Get("tx_stake_vault");
            if (_transaction.Type == TransactionType.Unstake)
                return _languageService.Get("tx_stake_vault_unlocked");
            // Received outputs show a privacy placeholder instead of the sender.
            if (_transaction.Type == TransactionType.Receive)
                return HiddenMark;
            // Invisible sends from us — hide the recipient address.
            if (_transaction.Type == TransactionType.Send
                && _transaction.Privacy == PrivacyMode.Invisible)
                return HiddenMark;
            var displayAddress = _transaction.Type == TransactionType.Send
                ? _transaction.ToAddress
                : _transaction.FromAddress;

            if (string.IsNullOrEmpty(displayAddress))
                return _languageService.Get("tx_multiple_sources");

            return displayAddress.Length > 20
                ? displayAddress[..17] + "..."
                : displayAddress;
        }
    }
    
    public string FullAddress
    {
        get
        {
            if (_transaction.Type == TransactionType.Mining)
                return _languageService.Get("tx_block_reward_coinbase");
            if (_transaction.Type == TransactionType.Stake)
                return _languageService.Get("tx_stake_vault_locked");
            if (_transaction.Type == TransactionType.Unstake)
                return _languageService.Get("tx_stake_vault_unlocked_rewards");
            // Full-view placeholder for a received output
            if (_transaction.Type == TransactionType.Receive)
                return $"{HiddenMark} ({_languageService.Get("tx_hidden_privacy")})";
            // Full-view placeholder for our own Invisible send
            if (_transaction.Type == TransactionType.Send
                && _transaction.Privacy == PrivacyMode.Invisible)
                return $"{HiddenMark} ({_languageService.Get("tx_private_transaction")})";
            return _transaction.Type == TransactionType.Send
                ? _transaction.ToAddress ?? ""
                : _transaction.FromAddress ?? "";
        }
    }
    
    // Mining-aware amount display
    public string AmountDisplay
    {
        get
        {
            if (_transaction.Type == TransactionType.Mining)
            {
                // Mining rewards - just show the amount
                return $"+{_transaction.Amount:N2} IXLAZA";
            }
            
            var amountSign = _transaction.Type == TransactionType.Send ? "-" : "+";
            return $"{amountSign}{_transaction.Amount:N2} IXLAZA";
        }
    }
    
    public string AmountColor => _transaction.Type switch
    {
        TransactionType.Send     => "#FF4444",  // Red: sent
        TransactionType.Mining   => "#BF00FF",  // Purple: mining
        TransactionType.Stake    => "#FFCC00",  // Gold: locked stake
        TransactionType.Unstake  => "#FFCC00",  // Gold: unlocked stake
        // Receive, Swap and any other type → green.
        _ => "#00FF88"
    };
    
    // A receipt is recorded as Confirmed, a send the daemon settled as Completed: both are done.
    private bool IsSettled => _transaction.Status is TransactionStatus.Completed or TransactionStatus.Confirmed;

    public string StatusDisplay => IsSettled
        ? _languageService.Get("tx_status_complete")
        : _languageService.Get("pending");

    public string StatusColor => IsSettled
        ? "#00FF88"
        : "#FFD700";

    public string StatusBackground => IsSettled
        ? "#00FF8822"
        : "#FFD70022";
    
    public string ShortTxHash
    {
        get
        {
            var hash = TxHash;
            return hash.Length > 16 
                ? $"{hash[..8]}...{hash[^8..]}" 
                : hash;
        }
    }

    public string BlockHeightDisplay => _transaction.BlockHeight > 0 
        ? _transaction.BlockHeight.ToString() 
        : "Unconfirmed";
    
    public string BlockHeightColor => _transaction.BlockHeight > 0 
        ? "#FFFFFF" 
        : "#FF4444";

    public bool IsSendTransaction => _transaction.Type == TransactionType.Send;
    
    // Single neutral "Amount" label/value pair for every transaction type.
    public string BottomLeftLabel => _languageService.Get("amount_label");

    public string BottomLeftValue => $"{_transaction.Amount:N2} IXLAZA";

    // Bottom line — Unstake shows a "Reward:" label with a green value;
    // other TXs show the fee label in white.
    public string FeeLabelDisplay => _transaction.Type == TransactionType.Unstake
        ? "Reward:"
        : _languageService.Get("fee_label");

    public string FeeDisplayColor => _transaction.Type == TransactionType.Unstake
        ? "#00FF88"
        : "#FFFFFF";

    public string FeeDisplay
    {
        get
        {
            // Receive: fee isn't this wallet's expense — blank the slot.
            if (_transaction.Type == TransactionType.Receive) return "";

            // Unstake row: Fee holds the reward to be paid out.
            if (_transaction.Type == TransactionType.Unstake)
            {
                // No reward recorded — blank the slot.
                if (_transaction.Fee <= 0) return "";
                return $"+{_transaction.Fee:N2} IXLAZA";
            }

            // Mining: show the fee with 2 decimals instead of 8.
            if (_transaction.Type == TransactionType.Mining)
                return $"{_transaction.Fee:N2} IXLAZA";

            if (_transaction.Fee == 0)
                return "0.00 IXLAZA";

            return $"{_transaction.Fee:N8} IXLAZA";
        }
    }
    
    // A settled transaction with no recorded count shows 10; a pending one shows its own count.
    public int Confirmations => _transaction.Confirmations > 0 || !IsSettled ? _transaction.Confirmations : 10;
    public string ConfirmationsDisplay => Confirmations.ToString();
    
    // Time display
    public string RelativeTime
    {
        get
        {
            var timeSpan = DateTime.UtcNow - _transaction.Timestamp;
            
            if (timeSpan.TotalMinutes < 1)
                return _languageService.Get("just_now");
            if (timeSpan.TotalMinutes < 60)
                return string.Format(_languageService.Get("time_min_ago"), (int)timeSpan.TotalMinutes);
            if (timeSpan.TotalHours < 24)
                return string.Format(_languageService.Get("time_hours_ago"), (int)timeSpan.TotalHours);
            if (timeSpan.TotalDays < 30)
                return string.Format(_languageService.Get("time_days_ago"), (int)timeSpan.TotalDays);
            if (timeSpan.TotalDays < 365)
                return string.Format(_languageService.Get("time_months_ago"), (int)(timeSpan.TotalDays / 30));
            
            return string.Format(_languageService.Get("time_years_ago"), (int)(timeSpan.TotalDays / 365));
        }
    }

}
