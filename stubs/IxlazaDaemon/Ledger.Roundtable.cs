// Stand-in for the IxlaZa daemon: the Seraphim Roundtable's access. An entry burn of 0.1 IXLAZA,
// shown by its transaction, opens the Roundtable to its sender for 24 hours; a leave burn of 5
// IXLAZA resets the sender's flame score (so its seat) to zero and ends its access. Each burn
// counts once.
namespace IxlazaDaemon;

public partial class Ledger
{
    public const decimal RoundtableEntryBurn = 0.1m;
    public const decimal RoundtableLeaveBurn = 5m;
    public static readonly TimeSpan RoundtableAccessTime = TimeSpan.FromHours(24);

    private readonly Dictionary<string, DateTimeOffset> _roundtableAccess = new();
    private readonly HashSet<string> _roundtableBurnsUsed = new();

    /// <summary>Opens the Roundtable to the address for 24 hours; (until when, null) or (null, why not).</summary>
    public (DateTimeOffset? Until, string? Error) EnterRoundtable(string address, string txHash)
    {
        lock (_sync)
        {
            var error = UseBurn(address, txHash, RoundtableEntryBurn);
            if (error != null) return (null, error);
            var until = DateTimeOffset.UtcNow + RoundtableAccessTime;
            _roundtableAccess[address] = until;
            return (until, null);
        }
    }

    /// <summary>When the address's Roundtable access ends; null when it has none now.</summary>
    public DateTimeOffset? RoundtableAccessOf(string address)
    {
        lock (_sync)
            return _roundtableAccess.TryGetValue(address, out var until) && until > DateTimeOffset.UtcNow ? until : null;
    }

    /// <summary>Resets the address's flame score and ends its access; null, or why not.</summary>
    public string? LeaveRoundtable(string address, string txHash)
    {
        lock (_sync)
        {
            var error = UseBurn(address, txHash, RoundtableLeaveBurn);
            if (error != null) return error;
            _burned.Remove(address);
            _roundtableAccess.Remove(address);
            return null;
        }
    }

    /// <summary>Null when the transaction is an unused burn of at least the amount by the address; it is then used.</summary>
    private string? UseBurn(string address, string txHash, decimal amount)
    {
        var burn = _transactions.FirstOrDefault(t => t.TxHash == txHash);
        if (burn == null || burn.From != address || burn.To != BurnAddress)
            return "No such burn by this address.";
        if (burn.Amount < amount) return $"The burn must be at least {amount} IXLAZA.";
        if (!_roundtableBurnsUsed.Add(txHash)) return "This burn was already counted.";
        return null;
    }
}
