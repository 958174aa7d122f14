namespace MelleVo.Core.Services;

/// <summary>
/// Polls the daemon for every wallet's balance. Each reading raises OnBalanceUpdated; a rise over
/// the previous reading also raises OnBalanceIncreased and TransactionSoundEvents.OnBalanceIncreased,
/// less the credits the program has recorded itself since (<see cref="ExpectCredit"/>).
/// </summary>
public class BalanceMonitorService
{
    public static BalanceMonitorService Instance { get; } = new();

    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    /// <summary>Address, balance.</summary>
    public static event Action<string, decimal>? OnBalanceUpdated;

    /// <summary>Address, previous balance, new balance.</summary>
    public static event Action<string, decimal, decimal>? OnBalanceIncreased;

    private readonly Dictionary<string, decimal> _lastBalances = new();
    private readonly Dictionary<string, decimal> _recordedCredits = new();
    private readonly SemaphoreSlim _checking = new(1, 1);
    private Timer? _timer;

    /// <summary>Starts polling (once; later calls do nothing).</summary>
    public void StartMonitoring()
    {
        if (_timer != null) return;
        _timer = new Timer(async _ => await CheckBalancesAsync(), null, TimeSpan.Zero, PollInterval);
    }

    public void StopMonitoring()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// A credit the program has recorded itself (a block reward, a vault return, a send between its own
    /// wallets): the next reading's rise comes less this amount, so it doesn't come back as a receipt.
    /// </summary>
    public void ExpectCredit(string address, decimal amount)
    {
        lock (_recordedCredits)
            _recordedCredits[address] = _recordedCredits.GetValueOrDefault(address) + amount;
    }

    /// <summary>Reads each wallet's balance once and raises the events.</summary>
    public async Task CheckBalancesAsync()
    {
        if (!await _checking.WaitAsync(0)) return;
        try
        {
            foreach (var wallet in WalletService.Instance.Wallets)
            {
                decimal balance, recorded;
                // Taken before the reading: a credit is recorded only after the daemon made it.
                lock (_recordedCredits) _recordedCredits.Remove(wallet.Address, out recorded);
                try
                {
                    balance = await WalletService.Instance.GetBalanceAsync(wallet.Address);
                }
                catch (HttpRequestException)
                {
                    // The daemon is down or its circuit open: try again next round.
                    ExpectCredit(wallet.Address, recorded);
                    return;
                }
                OnBalanceUpdated?.Invoke(wallet.Address, balance);
                lock (_recordedCredits)
                {
                    // A credit recorded while the balance was read may or may not be in it: the rise waits for the next reading.
                    if (_recordedCredits.ContainsKey(wallet.Address))
                    {
                        _recordedCredits[wallet.Address] += recorded;
                        continue;
                    }
                }
                bool known = _lastBalances.TryGetValue(wallet.Address, out var previous);
                previous += recorded;
                _lastBalances[wallet.Address] = balance;
                if (known && balance > previous)
                {
                    OnBalanceIncreased?.Invoke(wallet.Address, previous, balance);
                    TransactionSoundEvents.RaiseBalanceIncreased(wallet.Address, previous, balance);
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("BALANCE", "Balance check failed", ex);
        }
        finally
        {
            _checking.Release();
        }
    }
}
