// Stand-in for the IxlaZa daemon: the Synergy Vault's time locks. A lock moves coins out of the
// spendable balance until its period ends; unlocking a matured lock pays them back with the
// period's incentive. Lock and unlock are signed like a send. The ledger's clock can be moved
// forward (StakeClockOffset, set in-process by the tests), so that a lock matures without waiting for it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxlazaDaemon;

public partial class Ledger
{
    /// <summary>Incentive a matured lock earns, as a share of the amount locked, by period in days.</summary>
    public static readonly IReadOnlyDictionary<int, decimal> StakeIncentiveRates = new Dictionary<int, decimal>
    {
        [7] = 0.01m,
        [14] = 0.025m,
        [30] = 0.06m
    };

    private readonly List<StakeLock> _stakes = new();

    /// <summary>How far the ledger's clock runs ahead of the machine's.</summary>
    public TimeSpan StakeClockOffset { get; set; }

    /// <summary>The ledger's clock: when locks were made and when they mature.</summary>
    public DateTimeOffset StakeClock => DateTimeOffset.UtcNow + StakeClockOffset;

    /// <summary>
    /// Locks coins of the address for <paramref name="days"/> after checking the SPHINCS+ signature
    /// of "{address}:lock:{amount}:{days}:{ticks}" (invariant culture) and its runes. Returns the
    /// lock, or why not.
    /// </summary>
    public (StakeLock? Lock, string? Error) Lock(string address, decimal amount, int days, long ticks, string signature, string runes)
    {
        if (amount <= 0) return (null, "The amount must be above zero.");
        if (!StakeIncentiveRates.TryGetValue(days, out var rate))
            return (null, "The lock period must be 7, 14 or 30 days.");
        var text = $"{address}:lock:{amount.ToString(CultureInfo.InvariantCulture)}:{days}:{ticks}";
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        lock (_sync)
        {
            var error = CheckSigned(address, text, signature, runes);
            if (error != null) return (null, error);
            if (_stakes.Any(s => s.Id == id)) return (null, "Duplicate lock.");
            if (BalanceOf(address) < amount)
                return (null, $"Insufficient balance: {BalanceOf(address).ToString(CultureInfo.InvariantCulture)} IXLAZA.");

            _balances[address] = BalanceOf(address) - amount;
            var now = StakeClock;
            var stake = new StakeLock(id, address, amount, days, now.ToUnixTimeSeconds(),
                now.AddDays(days).ToUnixTimeSeconds(), decimal.Round(amount * rate, 8));
            _stakes.Add(stake);
            return (stake, null);
        }
    }

    /// <summary>
    /// Unlocks a matured lock of the address after checking the signature of
    /// "{address}:unlock:{lockId}:{ticks}": amount and incentive go back to the spendable balance.
    /// Returns what was paid back, or why not.
    /// </summary>
    public (decimal Returned, string? Error) Unlock(string address, string lockId, long ticks, string signature, string runes)
    {
        var text = $"{address}:unlock:{lockId}:{ticks}";
        lock (_sync)
        {
            var error = CheckSigned(address, text, signature, runes);
            if (error != null) return (0, error);
            var stake = _stakes.FirstOrDefault(s => s.Id == lockId && s.Address == address && !s.Unlocked);
            if (stake == null) return (0, "No such active lock.");
            if (StakeClock.ToUnixTimeSeconds() < stake.UnlocksAt)
                return (0, $"The lock matures at {DateTimeOffset.FromUnixTimeSeconds(stake.UnlocksAt):u}; it can't be unlocked before.");

            stake.Unlocked = true;
            var returned = stake.Amount + stake.Incentive;
            _balances[address] = BalanceOf(address) + returned;
            return (returned, null);
        }
    }

    /// <summary>The address's locks that are not unlocked yet, oldest first.</summary>
    public List<StakeLock> StakesOf(string address)
    {
        lock (_sync) return _stakes.Where(s => s.Address == address && !s.Unlocked).ToList();
    }

    /// <summary>Null when the signature and runes of the text are the address's registered key's.</summary>
    private string? CheckSigned(string address, string text, string signature, string runes)
    {
        if (!_keys.TryGetValue(address, out var key)) return "The sender has no registered key.";
        if (!Signatures.Verify(key, text, signature)) return "Invalid signature.";
        if (Signatures.RunesOf(signature) != runes) return "Invalid runes signature.";
        return null;
    }
}

/// <summary>One time lock: Unix seconds of the ledger's clock.</summary>
public class StakeLock(string id, string address, decimal amount, int days, long lockedAt, long unlocksAt, decimal incentive)
{
    public string Id { get; } = id;
    public string Address { get; } = address;
    public decimal Amount { get; } = amount;
    public int Days { get; } = days;
    public long LockedAt { get; } = lockedAt;
    public long UnlocksAt { get; } = unlocksAt;
    public decimal Incentive { get; } = incentive;
    public bool Unlocked { get; set; }
}
