using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows.Input;
using MelleVo.Core.Helpers;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// Synergy Vault: locks IXLAZA of the current wallet with the daemon for 7, 14 or 30 days and
/// unlocks matured locks, which pay back the amount with the incentive their card shows. Lock and
/// unlock are signed with the wallet's SPHINCS+ key, like a send; the daemon keeps the locks.
/// </summary>
public class StakeVaultViewModel : ViewModelBase
{
    /// <summary>The lock periods the vault offers, in days.</summary>
    public static readonly int[] LockPeriods = { (int)LockPeriod.Days7, (int)LockPeriod.Days14, (int)LockPeriod.Days30 };

    private decimal _totalBalance;
    private decimal _lockedBalance;
    private decimal _unlockedBalance;
    private decimal _pendingIncentive;
    private string _lockAmount = "";
    private int _lockDays = (int)LockPeriod.Days7;
    private string? _statusMessage;
    private bool _isSecuringVault;
    private bool _isVaultLocked;
    private bool _showLockSuccess;
    private bool _showUnlockSuccess;
    private bool _showLockConfirmation;
    private bool _showUnlockConfirmation;
    private StakeCardItem? _selectedLock;
    private StakeCardItem? _lastLock;
    private decimal _lastUnlockReturned;

    public StakeVaultViewModel()
    {
        SetLockDaysCommand = new RelayCommand<object>(p =>
        {
            if (int.TryParse(p?.ToString(), out int days)) LockDays = days;
        });
        RequestLockCommand = new RelayCommand(() => ShowLockConfirmation = true, () => !IsStakingInProgress);
        LockCommand = new RelayCommand(() => _ = LockAsync(), () => !IsStakingInProgress);
        CancelLockCommand = new RelayCommand(() => ShowLockConfirmation = false);
        RequestUnlockCommand = new RelayCommand<StakeCardItem>(item =>
        {
            SelectedLock = item;
            ShowUnlockConfirmation = item != null;
        });
        UnlockCommand = new RelayCommand<StakeCardItem>(item => _ = UnlockAsync(item ?? SelectedLock),
            item => (item ?? SelectedLock)?.IsMatured == true && !IsStakingInProgress);
        CancelUnlockCommand = new RelayCommand(() => ShowUnlockConfirmation = false);
        CloseLockSuccessCommand = new RelayCommand(() => ShowLockSuccess = false);
        CloseUnlockSuccessCommand = new RelayCommand(() => ShowUnlockSuccess = false);
        RefreshCommand = new RelayCommand(() => _ = RefreshAsync());
    }

    /// <summary>
    /// True while a lock or unlock is under way; MainWindowViewModel keeps the vault page open meanwhile.
    /// A change asks the commands again.
    /// </summary>
    public static bool IsStakingInProgress { get; private set { field = value; RelayCommand.Requery(); } }

    #region Balances and locks

    /// <summary>Spendable plus locked IXLAZA of the current wallet.</summary>
    public decimal TotalBalance { get => _totalBalance; private set => SetProperty(ref _totalBalance, value); }

    /// <summary>IXLAZA in the wallet's active locks.</summary>
    public decimal LockedBalance { get => _lockedBalance; private set => SetProperty(ref _lockedBalance, value); }

    /// <summary>The spendable balance.</summary>
    public decimal UnlockedBalance { get => _unlockedBalance; private set => SetProperty(ref _unlockedBalance, value); }

    /// <summary>Incentive the active locks pay when they are unlocked.</summary>
    public decimal PendingIncentive { get => _pendingIncentive; private set => SetProperty(ref _pendingIncentive, value); }

    /// <summary>The wallet's active locks, oldest first.</summary>
    public ObservableCollection<StakeCardItem> ActiveLocks { get; } = new();

    /// <summary>No wallet is open, so there is no vault to show.</summary>
    public bool IsVaultLocked { get => _isVaultLocked; private set => SetProperty(ref _isVaultLocked, value); }

    /// <summary>Why the last lock or unlock failed, or what the daemon said; null when all is well.</summary>
    public string? StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    #endregion

    #region Lock input

    /// <summary>The amount to lock, as typed.</summary>
    public string LockAmount { get => _lockAmount; set => SetProperty(ref _lockAmount, value ?? ""); }

    /// <summary>The lock period in days (7, 14 or 30).</summary>
    public int LockDays { get => _lockDays; set => SetProperty(ref _lockDays, value); }

    #endregion

    #region Stages the views animate

    /// <summary>A lock is being sent to the daemon.</summary>
    public bool IsSecuringVault
    {
        get => _isSecuringVault;
        private set
        {
            if (SetProperty(ref _isSecuringVault, value)) OnPropertyChanged(nameof(IsLockAnimationPlaying));
        }
    }

    /// <summary>The mobile vault's name for <see cref="IsSecuringVault"/>.</summary>
    public bool IsLockAnimationPlaying => IsSecuringVault;

    public bool ShowLockConfirmation { get => _showLockConfirmation; set => SetProperty(ref _showLockConfirmation, value); }

    public bool ShowUnlockConfirmation { get => _showUnlockConfirmation; set => SetProperty(ref _showUnlockConfirmation, value); }

    public bool ShowLockSuccess { get => _showLockSuccess; set => SetProperty(ref _showLockSuccess, value); }

    public bool ShowUnlockSuccess { get => _showUnlockSuccess; set => SetProperty(ref _showUnlockSuccess, value); }

    /// <summary>The lock the unlock confirmation is about.</summary>
    public StakeCardItem? SelectedLock { get => _selectedLock; private set => SetProperty(ref _selectedLock, value); }

    /// <summary>The lock the last lock made (the lock success cards show it).</summary>
    public StakeCardItem? LastLock { get => _lastLock; private set => SetProperty(ref _lastLock, value); }

    /// <summary>Amount plus incentive the last unlock paid back.</summary>
    public decimal LastUnlockReturned { get => _lastUnlockReturned; private set => SetProperty(ref _lastUnlockReturned, value); }

    #endregion

    #region Commands

    /// <summary>Sets <see cref="LockDays"/> from its parameter ("7", "14" or "30").</summary>
    public ICommand SetLockDaysCommand { get; }
    /// <summary>Opens the lock confirmation (mobile).</summary>
    public ICommand RequestLockCommand { get; }
    public ICommand LockCommand { get; }
    public ICommand CancelLockCommand { get; }
    /// <summary>Opens the unlock confirmation for the lock given (mobile).</summary>
    public ICommand RequestUnlockCommand { get; }
    /// <summary>Unlocks the lock given, or the selected one.</summary>
    public ICommand UnlockCommand { get; }
    public ICommand CancelUnlockCommand { get; }
    public ICommand CloseLockSuccessCommand { get; }
    public ICommand CloseUnlockSuccessCommand { get; }
    public ICommand RefreshCommand { get; }

    #endregion

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>Reads the spendable balance and the active locks of the current wallet from the daemon.</summary>
    public async Task RefreshAsync()
    {
        string? address = WalletService.Instance.CurrentAddress;
        IsVaultLocked = address == null;
        if (address == null) return;
        try
        {
            decimal spendable = await WalletService.Instance.GetBalanceAsync(address);
            var reply = await DaemonHttpService.Instance.GetStakesAsync(address);
            if (reply == null)
            {
                StatusMessage = "The daemon can't be reached.";
                return;
            }
            ActiveLocks.Clear();
            foreach (var stake in reply.Stakes)
                ActiveLocks.Add(new StakeCardItem(stake, reply.ServerTime, UnlockCommand));
            LockedBalance = reply.Stakes.Sum(s => s.Amount);
            PendingIncentive = reply.Stakes.Sum(s => s.Incentive);
            UnlockedBalance = spendable;
            TotalBalance = spendable + LockedBalance;
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"The daemon can't be reached: {ex.Message}";
        }
    }

    /// <summary>
    /// Locks <see cref="LockAmount"/> IXLAZA for <see cref="LockDays"/> days. False, with
    /// <see cref="StatusMessage"/> saying why, when the amount is not a number above zero, the
    /// wallet can't sign or the daemon refuses (the balance is too low, for instance).
    /// </summary>
    public async Task<bool> LockAsync()
    {
        if (IsStakingInProgress) return false;
        string? address = WalletService.Instance.CurrentAddress;
        if (address == null)
        {
            StatusMessage = "No wallet is open.";
            return false;
        }
        if (!decimal.TryParse(LockAmount.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
        {
            StatusMessage = "Enter an amount above zero.";
            return false;
        }
        int days = LockDays;

        IsStakingInProgress = true;
        ShowLockConfirmation = false;
        StatusMessage = null;
        IsSecuringVault = true;
        try
        {
            string amountText = amount.ToString(CultureInfo.InvariantCulture);
            var signed = await SignAsync(address, ticks => $"{address}:lock:{amountText}:{days}:{ticks}");
            if (signed == null) return false;
            var reply = await DaemonHttpService.Instance.LockStakeAsync(address, amount, days,
                signed.Value.Ticks, signed.Value.Signature, signed.Value.Runes);
            if (reply?.Success != true)
            {
                StatusMessage = reply?.Error ?? "The daemon can't be reached.";
                return false;
            }
            await RecordAsync(reply.StakeId, address, amount, TransactionType.Stake);
            await RefreshAsync();
            LastLock = ActiveLocks.FirstOrDefault(l => l.Id == reply.StakeId);
            LockAmount = "";
            IsSecuringVault = false;
            ShowLockSuccess = true;
            return true;
        }
        finally
        {
            IsSecuringVault = false;
            IsStakingInProgress = false;
        }
    }

    /// <summary>
    /// Unlocks a lock: the daemon pays back amount and incentive once the lock has matured and
    /// refuses before. False, with <see cref="StatusMessage"/> saying why, when it is refused.
    /// </summary>
    public async Task<bool> UnlockAsync(StakeCardItem? item)
    {
        if (item == null || IsStakingInProgress) return false;
        string? address = WalletService.Instance.CurrentAddress;
        if (address == null) return false;

        IsStakingInProgress = true;
        ShowUnlockConfirmation = false;
        StatusMessage = null;
        try
        {
            var signed = await SignAsync(address, ticks => $"{address}:unlock:{item.Id}:{ticks}");
            if (signed == null) return false;
            var reply = await DaemonHttpService.Instance.UnlockStakeAsync(address, item.Id,
                signed.Value.Ticks, signed.Value.Signature, signed.Value.Runes);
            if (reply?.Success != true)
            {
                StatusMessage = reply?.Error ?? "The daemon can't be reached.";
                return false;
            }
            await RecordAsync(item.Id, address, item.Amount, TransactionType.Unstake, reply.Returned - item.Amount);
            await RefreshAsync();
            LastUnlockReturned = reply.Returned;
            ShowUnlockSuccess = true;
            return true;
        }
        finally
        {
            IsStakingInProgress = false;
        }
    }

    /// <summary>Signs the text (made from the ticks) with the address's key; null, with the reason shown, when it can't.</summary>
    private async Task<(long Ticks, string Signature, string Runes)?> SignAsync(string address, Func<long, string> text)
    {
        var wallet = WalletService.Instance;
        await wallet.EnsureSphincsKeyAsync(address);
        await wallet.EnsureWalletRegisteredAsync(address);
        long ticks = DateTimeOffset.UtcNow.Ticks;
        var (signature, runes) = wallet.SignTxWithRunes(Encoding.UTF8.GetBytes(text(ticks)), address);
        if (string.IsNullOrEmpty(signature))
        {
            StatusMessage = "The wallet can't sign: unlock it first.";
            return null;
        }
        return (ticks, signature, runes);
    }

    /// <summary>
    /// Puts the lock (from the wallet) or unlock (back to it, its incentive as Fee) in the wallet's history, marked
    /// as a stake; the daemon already holds it, so a failure here is only logged.
    /// </summary>
    private static async Task RecordAsync(string? stakeId, string address, decimal amount, TransactionType type, decimal reward = 0)
    {
        try
        {
            await PersistentDataService.Instance.AddTransactionAsync(new Transaction
            {
                TxHash = stakeId,
                FromAddress = type == TransactionType.Stake ? address : null,
                ToAddress = type == TransactionType.Unstake ? address : null,
                Extra = Encoding.UTF8.GetBytes("stake"),
                Amount = amount,
                Fee = reward,
                Type = type,
                Status = TransactionStatus.Confirmed,
                Privacy = PrivacyMode.Visible,
                Timestamp = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("VAULT", $"History entry not saved: {ex.Message}");
        }
    }
}

/// <summary>One active lock as its stake card shows it (times from the daemon's clock).</summary>
public class StakeCardItem
{
    public StakeCardItem(StakeInfo stake, long serverTime, ICommand unlockCommand)
    {
        Id = stake.Id;
        Amount = stake.Amount;
        Days = stake.Days;
        UnlocksAtUtc = DateTimeOffset.FromUnixTimeSeconds(stake.UnlocksAt).UtcDateTime;
        IsMatured = serverTime >= stake.UnlocksAt;
        long total = Math.Max(1, stake.UnlocksAt - stake.LockedAt);
        ProgressPercent = Math.Clamp((serverTime - stake.LockedAt) * 100.0 / total, 0, 100);
        var left = TimeSpan.FromSeconds(Math.Max(0, stake.UnlocksAt - serverTime));
        TimeRemainingText = IsMatured ? "Matured: ready to unlock"
            : left.TotalDays >= 1 ? $"{(int)left.TotalDays}d {left.Hours}h left" : $"{left.Hours}h {left.Minutes}m left";
        OwnerAddress = IxlazaAddress.Shorten(stake.Address);
        Incentive = stake.Incentive;
        IncentiveText = $"+{stake.Incentive.ToString("0.########", CultureInfo.CurrentCulture)} IXLAZA incentive after {stake.Days} days";
        ShortUtxoHash = stake.Id.Length > 16 ? stake.Id[..8] + "…" + stake.Id[^8..] : stake.Id;
        UnlockCommand = unlockCommand;
    }

    public string Id { get; }
    public decimal Amount { get; }
    public int Days { get; }
    public decimal Incentive { get; }
    public DateTime UnlocksAtUtc { get; }
    public bool IsMatured { get; }
    public string StatusText => IsMatured ? "MATURED" : "LOCKED";
    /// <summary>A colour text the card's binding turns into a brush.</summary>
    public string StatusColor => IsMatured ? "#2ECC71" : "#FFCC00";
    public string OwnerAddress { get; }
    public string TimeRemainingText { get; }
    /// <summary>0 to 100.</summary>
    public double ProgressPercent { get; }
    public string ProgressText => $"{ProgressPercent:0}%";
    public string IncentiveText { get; }
    public string ShortUtxoHash { get; }
    /// <summary>The vault's unlock command; its parameter is this card.</summary>
    public ICommand UnlockCommand { get; }
}
