// Stand-in for the IxlaZa daemon: its in-memory ledger. Balances move only by checked
// transactions; each recorded transaction makes a block; flame scores are the sums burned to the
// burn address; whispers and privacy registrations are kept as sent. Other areas keep their state
// in partial files of this class (Ledger.Staking.cs, ...), under the same lock.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxlazaDaemon;

public partial class Ledger
{
    public const string BurnAddress = "SXFuneralPyre3715983247615082493175";

    private readonly object _sync = new();
    private readonly Dictionary<string, decimal> _balances = new();
    private readonly Dictionary<string, byte[]> _keys = new();
    private readonly Dictionary<string, decimal> _burned = new();
    private readonly Dictionary<string, string> _privacy = new();
    private readonly List<LedgerTransaction> _transactions = new();
    private readonly List<Whisper> _whispers = new();

    public Ledger(IDictionary<string, decimal> funds, decimal price)
    {
        foreach (var (address, amount) in funds)
            Credit(address, amount);
        Price = price;
    }

    /// <summary>IXLAZA price in USD (--price).</summary>
    public decimal Price { get; }

    public long Height { get { lock (_sync) return 1 + _transactions.Count; } }

    public IReadOnlyList<LedgerTransaction> Transactions { get { lock (_sync) return _transactions.ToList(); } }

    public void Credit(string address, decimal amount)
    {
        lock (_sync) _balances[address] = BalanceOf(address) + amount;
    }

    public decimal BalanceOf(string address)
    {
        lock (_sync) return _balances.GetValueOrDefault(address);
    }

    /// <summary>The chain knows an address that holds coins, has a key or took part in a transaction.</summary>
    public bool Knows(string address)
    {
        lock (_sync)
            return _balances.ContainsKey(address) || _keys.ContainsKey(address)
                || _transactions.Any(t => t.From == address || t.To == address);
    }

    /// <summary>Registers the SPHINCS+ key an address signs with; null, or why not.</summary>
    public string? Register(string address, string publicKeyHex)
    {
        byte[] key;
        try { key = Convert.FromHexString(publicKeyHex); }
        catch (FormatException) { return "The public key is not hex."; }
        if (Signatures.AddressOf(key) != address)
            return "The public key does not belong to this address.";
        lock (_sync)
        {
            if (_keys.TryGetValue(address, out var known) && !known.AsSpan().SequenceEqual(key))
                return "Another key is registered for this address.";
            _keys[address] = key;
        }
        return null;
    }

    public string? KeyHexOf(string address)
    {
        lock (_sync) return _keys.TryGetValue(address, out var key) ? Convert.ToHexString(key).ToLowerInvariant() : null;
    }

    /// <summary>
    /// Records a transfer after checking the SPHINCS+ signature of "{from}:{to}:{amount}:{ticks}"
    /// (invariant culture) and its runes against the sender's registered key, and the balance.
    /// Returns (transaction hash, null) or (null, why not).
    /// </summary>
    public (string? TxHash, string? Error) Send(string from, string to, decimal amount, long ticks,
        string signature, string runes, string? publicKeyHex, bool isPrivate)
    {
        if (amount <= 0) return (null, "The amount must be above zero.");
        if (string.IsNullOrEmpty(to)) return (null, "No recipient.");
        var text = $"{from}:{to}:{amount.ToString(CultureInfo.InvariantCulture)}:{ticks}";
        var txHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        lock (_sync)
        {
            if (!_keys.TryGetValue(from, out var key))
                return (null, "The sender has no registered key.");
            if (!string.IsNullOrEmpty(publicKeyHex) && !string.Equals(publicKeyHex, Convert.ToHexString(key), StringComparison.OrdinalIgnoreCase))
                return (null, "The public key is not the sender's registered key.");
            if (!Signatures.Verify(key, text, signature))
                return (null, "Invalid signature.");
            if (Signatures.RunesOf(signature) != runes)
                return (null, "Invalid runes signature.");
            if (_transactions.Any(t => t.TxHash == txHash))
                return (null, "Duplicate transaction.");
            if (BalanceOf(from) < amount)
                return (null, $"Insufficient balance: {BalanceOf(from).ToString(CultureInfo.InvariantCulture)} IXLAZA.");

            _balances[from] = BalanceOf(from) - amount;
            _balances[to] = BalanceOf(to) + amount;
            if (to == BurnAddress)
                _burned[from] = _burned.GetValueOrDefault(from) + amount;
            _transactions.Add(new LedgerTransaction(txHash, from, to, amount, ticks, isPrivate, 1 + _transactions.Count + 1));
            return (txHash, null);
        }
    }

    /// <summary>IXLAZA burned by the address, each coin or part of one counting one.</summary>
    public ulong FlameOf(string address)
    {
        lock (_sync) return (ulong)decimal.Ceiling(_burned.GetValueOrDefault(address));
    }

    /// <summary>The <paramref name="count"/> addresses that burned most: (address, rank from 1, flame).</summary>
    public List<(string Address, int Rank, ulong FlameScore)> TopFlame(int count)
    {
        lock (_sync)
            return _burned.Where(p => p.Value > 0).OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Take(count).Select((p, i) => (p.Key, i + 1, FlameOf(p.Key))).ToList();
    }

    /// <summary>True when the hint is the start (22 characters) of the address's registered key.</summary>
    public bool HintMatches(string address, string? keyHint)
    {
        var key = KeyHexOf(address);
        return key != null && keyHint is { Length: 22 } && key.StartsWith(keyHint, StringComparison.OrdinalIgnoreCase);
    }

    public Whisper AddWhisper(string address, string message)
    {
        lock (_sync)
        {
            var seat = TopFlame(int.MaxValue).FirstOrDefault(e => e.Address == address).Rank;
            var whisper = new Whisper($"w{_whispers.Count + 1}", address, message,
                (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), seat);
            _whispers.Add(whisper);
            return whisper;
        }
    }

    /// <summary>Whispers sent at or after the Unix second, oldest first.</summary>
    public List<Whisper> WhispersSince(ulong since)
    {
        lock (_sync) return _whispers.Where(w => w.Timestamp >= since).ToList();
    }

    public void SetPrivacy(string address, string? viewKeyHash)
    {
        lock (_sync)
        {
            if (viewKeyHash == null) _privacy.Remove(address);
            else _privacy[address] = viewKeyHash;
        }
    }

    public string? PrivacyOf(string address)
    {
        lock (_sync) return _privacy.GetValueOrDefault(address);
    }
}

public record LedgerTransaction(string TxHash, string From, string To, decimal Amount, long Ticks, bool IsPrivate, long Height);

public record Whisper(string MsgId, string SenderAddress, string Message, ulong Timestamp, int SeatRank);
