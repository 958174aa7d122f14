/*
 * Shows the selected wallet's balance and its dollar value, derives staking totals from its stored
 * history, and lists the first few history rows. InitializeAsync reads everything. It asks
 * WalletService for the balance and falls back to the wallet's stored Balance when the HTTP call
 * fails. It then multiplies by PriceService's price and sums the Stake and Unstake rows that
 * PersistentDataService returns. Later balances pushed by BalanceMonitorService go through
 * OnBalanceUpdated, which reposts to the thread the view model was built on before it sets any
 * property. The buttons only raise the static navigation events, and their subscribers do the
 * navigating.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// The dashboard: the selected wallet's balance and its USD value, its staking figures (from its
/// history: Stake and Unstake rows), its latest transactions, and the quick-action buttons, which
/// ask the main window to navigate through the static events.
/// </summary>
public class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Take keeps the first five rows in the order GetTransactionsAsync returns them, so which rows
    /// count as recent depends on that order.
    /// </summary>
    private const int RecentCount = 5;

    private readonly LanguageService _lang = LanguageService.Instance;
    /// <summary>
    /// Captured at construction so OnBalanceUpdated can post back to this thread. It is null when
    /// built without a context, and then updates run on the caller's thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private decimal _totalBalance;
    private decimal _usdValue;
    private decimal _stakedBalance;
    private decimal _stakingRewards;
    private decimal _stakingApy;

    /// <summary>
    /// These events are static, so a handler added once receives the button presses of every
    /// DashboardViewModel instance.
    /// </summary>
    public static event Action? OnNavigateToSend;
    public static event Action? OnNavigateToReceive;
    public static event Action? OnNavigateToHistory;
    public static event Action? OnNavigateToStakeVault;

    public DashboardViewModel()
    {
        SendCommand = new RelayCommand(() => OnNavigateToSend?.Invoke());
        ReceiveCommand = new RelayCommand(() => OnNavigateToReceive?.Invoke());
        StakeCommand = new RelayCommand(() => OnNavigateToStakeVault?.Invoke());
        HistoryCommand = new RelayCommand(() => OnNavigateToHistory?.Invoke());
        ViewAllHistoryCommand = new RelayCommand(() => OnNavigateToHistory?.Invoke());
        // An empty property name tells binding listeners that every property changed, so all
        // Localized labels are read again in the new language.
        _lang.OnLanguageChanged += _ => OnPropertyChanged(string.Empty);
        // The monitor reports every wallet; the handler drops addresses other than the current
        // one.
        BalanceMonitorService.OnBalanceUpdated += OnBalanceUpdated;
    }

    public ICommand SendCommand { get; }
    public ICommand ReceiveCommand { get; }
    public ICommand StakeCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand ViewAllHistoryCommand { get; }

    public decimal TotalBalance { get => _totalBalance; private set => SetProperty(ref _totalBalance, value); }
    public decimal UsdValue { get => _usdValue; private set => SetProperty(ref _usdValue, value); }
    /// <summary>IXLAZA locked in the vault: staked less unstaked.</summary>
    public decimal StakedBalance { get => _stakedBalance; private set => SetProperty(ref _stakedBalance, value); }
    /// <summary>Rewards paid out with the unstakes (an Unstake row's Fee holds its reward).</summary>
    public decimal StakingRewards { get => _stakingRewards; private set => SetProperty(ref _stakingRewards, value); }
    /// <summary>Rewards as a percentage of the IXLAZA unstaked so far.</summary>
    public decimal StakingApy { get => _stakingApy; private set => SetProperty(ref _stakingApy, value); }

    public ObservableCollection<Transaction> RecentTransactions { get; } = new();
    public bool HasTransactions => RecentTransactions.Count > 0;

    public string LocalizedIxlazaWallet => _lang.Get("dash_wallet_title");
    public string LocalizedLayer1Blockchain => _lang.Get("dash_layer1");
    public string LocalizedTotalBalance => _lang.Get("total_balance");
    public string LocalizedSend => _lang.Get("send");
    public string LocalizedReceive => _lang.Get("receive");
    public string LocalizedSynergyVault => _lang.Get("synergy_vault");
    public string LocalizedHistory => _lang.Get("history");
    public string LocalizedSelfCustodial => _lang.Get("dash_self_custodial");
    public string LocalizedSeedPhrase24 => _lang.Get("dash_seed_phrase");
    public string LocalizedWalletsMax5 => _lang.Get("dash_wallets_max");
    public string LocalizedLocking => _lang.Get("dash_locking");
    public string LocalizedStaked => _lang.Get("dash_staked");
    public string LocalizedRewards => _lang.Get("dash_rewards");
    public string LocalizedUnlock => _lang.Get("unlock");
    public string LocalizedNotStaking => _lang.Get("dash_not_staking");
    public string LocalizedYield => _lang.Get("dash_yield");
    public string LocalizedP2PAnonymousPurchase => _lang.Get("dash_p2p_purchase");
    public string LocalizedBuyWithUsdc => _lang.Get("dash_buy_usdc");
    public string LocalizedInstantPurchase => _lang.Get("dash_instant_purchase");
    public string LocalizedRecentActivity => _lang.Get("dash_recent_activity");
    public string LocalizedViewAll => _lang.Get("dash_view_all");
    public string LocalizedNoTransactions => _lang.Get("no_transactions");
    public string LocalizedNoTransactionsDesc => _lang.Get("no_transactions_desc");
    public string LocalizedCompleted => _lang.Get("tx_status_complete");

    /// <summary>Reads the balance and price from the daemon and the figures from the wallet's history.</summary>
    public async Task InitializeAsync()
    {
        var address = WalletService.Instance.CurrentAddress;
        // With no wallet selected, every figure keeps its previous value, which is zero on a fresh
        // instance.
        if (address == null) return;
        try
        {
            TotalBalance = await WalletService.Instance.GetBalanceAsync(address);
        }
        catch (HttpRequestException ex)
        {
            LogService.Instance.LogWarning("DASHBOARD", $"Balance unavailable: {ex.Message}");
            // Only HttpRequestException falls back here, to the balance stored on the wallet
            // entry, or 0 when no wallet has this address. Other exceptions leave the method.
            TotalBalance = WalletService.Instance.Wallets.FirstOrDefault(w => w.Address == address)?.Balance ?? 0;
        }
        // Balance times price, e.g. 12.5 IXLAZA at 0.40 gives 5.00.
        UsdValue = TotalBalance * await PriceService.Instance.GetPriceAsync();

        var history = await PersistentDataService.Instance.GetTransactionsAsync(address);
        var unstaked = history.Where(t => t.Type == TransactionType.Unstake).Sum(t => t.Amount);
        // Example: stakes of 100 and 50 with one unstake of 60 give 150 − 60 = 90 locked. Math.Max
        // keeps the figure at 0 if unstakes exceed stakes.
        StakedBalance = Math.Max(0, history.Where(t => t.Type == TransactionType.Stake).Sum(t => t.Amount) - unstaked);
        StakingRewards = history.Where(t => t.Type == TransactionType.Unstake).Sum(t => t.Fee);
        // With 60 unstaked and Fee totals of 3, this gives 3 / 60 × 100 = 5. With nothing unstaked
        // the division is skipped and the figure is 0.
        StakingApy = unstaked > 0 ? StakingRewards / unstaked * 100 : 0;

        // Cleared before refilling, so a second InitializeAsync replaces the list instead of
        // appending to it.
        RecentTransactions.Clear();
        foreach (var tx in history.Take(RecentCount))
            RecentTransactions.Add(tx);
        // Filling the collection does not notify HasTransactions, so it is raised by hand once the
        // list is rebuilt.
        OnPropertyChanged(nameof(HasTransactions));
    }

    /// <summary>The balance monitor's news of the selected wallet, shown while the dashboard is open.</summary>
    private void OnBalanceUpdated(string address, decimal balance)
    {
        // Called from another thread: the same call is reposted onto the captured context and this
        // one returns, so properties are set only there.
        if (_context != null && _context != SynchronizationContext.Current)
        {
            _context.Post(_ => OnBalanceUpdated(address, balance), null);
            return;
        }
        // Updates for wallets other than the selected one are ignored.
        if (address != WalletService.Instance.CurrentAddress) return;
        TotalBalance = balance;
        // Reads PriceService.CurrentPrice without awaiting, unlike InitializeAsync's
        // GetPriceAsync, so this handler stays synchronous.
        UsdValue = balance * PriceService.Instance.CurrentPrice;
    }
}
