namespace MelleVo.Core.Services;

/// <summary>The Seraphim Roundtable's calls: the access an entry burn buys and the leave reset.</summary>
public partial class DaemonHttpService
{
    /// <summary>Shows the daemon the entry burn (its transaction hash): 24 hours of access. Null when the daemon can't be reached.</summary>
    public async Task<RoundtableAccess?> EnterRoundtableAsync(string address, string burnTxHash) =>
        await TryAsync(() => SendJsonAsync<RoundtableAccess>(HttpMethod.Post, "/roundtable/enter",
            new { Address = address, TxHash = burnTxHash }));

    /// <summary>The address's Roundtable access; null when the daemon can't be reached.</summary>
    public async Task<RoundtableAccess?> GetRoundtableAccessAsync(string address) =>
        await TryAsync(() => SendJsonAsync<RoundtableAccess>(HttpMethod.Get, "/roundtable/access/" + Uri.EscapeDataString(address)));

    /// <summary>Shows the daemon the leave burn: it resets the address's flame score and ends its access.</summary>
    public async Task<DaemonReply?> LeaveRoundtableAsync(string address, string burnTxHash) =>
        await TryAsync(() => SendJsonAsync<DaemonReply>(HttpMethod.Post, "/roundtable/leave",
            new { Address = address, TxHash = burnTxHash }));
}

public class RoundtableAccess
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool HasAccess { get; set; }
    /// <summary>Unix seconds; 0 without access.</summary>
    public long ExpiresAt { get; set; }
}
