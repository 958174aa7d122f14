namespace MelleVo.Core.Services;

/// <summary>The Synergy Vault's calls: time locks of IXLAZA held by the daemon.</summary>
public partial class DaemonHttpService
{
    /// <summary>
    /// Locks coins for <paramref name="days"/>. The daemon checks the SPHINCS+ signature of
    /// "{address}:lock:{amount}:{days}:{ticks}" (amount in the invariant culture) and its runes.
    /// Null when the daemon can't be reached.
    /// </summary>
    public async Task<StakeResult?> LockStakeAsync(string address, decimal amount, int days, long ticks,
        string signature, string runes) =>
        await TryAsync(() => SendJsonAsync<StakeResult>(HttpMethod.Post, "/stake/lock", new
        {
            Address = address, Amount = amount, Days = days, Ticks = ticks, Signature = signature, Runes = runes
        }));

    /// <summary>
    /// Unlocks a matured lock (signed "{address}:unlock:{stakeId}:{ticks}"): amount and incentive
    /// return to the spendable balance. Null when the daemon can't be reached.
    /// </summary>
    public async Task<StakeResult?> UnlockStakeAsync(string address, string stakeId, long ticks,
        string signature, string runes) =>
        await TryAsync(() => SendJsonAsync<StakeResult>(HttpMethod.Post, "/stake/unlock", new
        {
            Address = address, StakeId = stakeId, Ticks = ticks, Signature = signature, Runes = runes
        }));

    /// <summary>The address's active locks and the daemon's clock; null when the daemon can't be reached.</summary>
    public async Task<StakesResponse?> GetStakesAsync(string address) =>
        await TryAsync(() => SendJsonAsync<StakesResponse>(HttpMethod.Get, "/stakes/" + Uri.EscapeDataString(address)));
}

/// <summary>Reply to POST /stake/lock and /stake/unlock.</summary>
public class StakeResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? StakeId { get; set; }
    /// <summary>Amount plus incentive paid back by an unlock.</summary>
    public decimal Returned { get; set; }
}

/// <summary>One time lock as the daemon lists it; times are Unix seconds of the daemon's clock.</summary>
public class StakeInfo
{
    public string Id { get; set; } = "";
    public string Address { get; set; } = "";
    public decimal Amount { get; set; }
    public int Days { get; set; }
    public long LockedAt { get; set; }
    public long UnlocksAt { get; set; }
    /// <summary>IXLAZA the unlock pays on top of the amount.</summary>
    public decimal Incentive { get; set; }
}

public class StakesResponse
{
    public List<StakeInfo> Stakes { get; set; } = new();
    /// <summary>The daemon's clock, Unix seconds.</summary>
    public long ServerTime { get; set; }
}
