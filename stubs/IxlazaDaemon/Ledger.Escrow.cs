// Stand-in for the IxlaZa daemon: the escrow of the P2P market, and the part of the USDC chain the
// market needs (USDC can't be had here). A sell order moves the seller's IXLAZA to the escrow
// holder; a buyer is handed deposit addresses for a part of it; once price × amount USDC has
// arrived at them, that part goes to the buyer and the USDC to the seller. Cancel returns what is
// left to the seller. USDC balances are kept per address beside the IXLAZA ones; DepositUsdc plays
// the outside chain that pays into an address.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxlazaDaemon;

public partial class Ledger
{
    /// <summary>Holds the IXLAZA of the open sell orders.</summary>
    public const string EscrowHolder = "escrow";

    private readonly Dictionary<uint, EscrowOrder> _orders = new();
    private readonly Dictionary<string, EscrowDeposit> _deposits = new();
    private readonly Dictionary<string, decimal> _usdc = new();
    private readonly HashSet<string> _usdcTransfers = new();

    private static string Invariant(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Moves the seller's IXLAZA into escrow for a sell order, signed "{seller}:escrow:{amount}:{price}:{ticks}".
    /// Returns (order id, null) or (null, why not).
    /// </summary>
    public (uint? OrderId, string? Error) LockEscrow(string seller, decimal amount, decimal price, long ticks,
        string signature, string runes)
    {
        if (amount <= 0 || price <= 0) return (null, "The amount and the price must be above zero.");
        var text = $"{seller}:escrow:{Invariant(amount)}:{Invariant(price)}:{ticks}";
        lock (_sync)
        {
            if (CheckSignedOnce(seller, text, signature, runes) is { } error) return (null, error);
            if (BalanceOf(seller) < amount)
                return (null, $"Insufficient balance: {Invariant(BalanceOf(seller))} IXLAZA.");
            var txHash = Move(seller, EscrowHolder, amount, ticks, text);
            // The order is known by its locking transaction, so ids do not repeat across daemons.
            uint id = BitConverter.ToUInt32(Convert.FromHexString(txHash[..8])) & 0x7FFFFFFF;
            while (id == 0 || _orders.ContainsKey(id)) id++;
            _orders[id] = new EscrowOrder(id, seller, price, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { Amount = amount, Remaining = amount };
            return (id, null);
        }
    }

    /// <summary>Returns what is left of an open order to its seller, signed "{seller}:unlock:{orderId}:{ticks}".</summary>
    public string? UnlockEscrow(uint orderId, string seller, long ticks, string signature, string runes)
    {
        var text = $"{seller}:unlock:{orderId}:{ticks}";
        lock (_sync)
        {
            if (!_orders.TryGetValue(orderId, out var order) || !order.Open) return "No such open order.";
            if (order.Seller != seller) return "Only the seller can cancel the order.";
            if (CheckSignedOnce(seller, text, signature, runes) is { } error) return error;
            Move(EscrowHolder, seller, order.Remaining, ticks, text);
            order.Remaining = 0;
            order.Open = false;
            return null;
        }
    }

    public List<EscrowOrder> OpenOrders()
    {
        lock (_sync) return _orders.Values.Where(o => o.Open).ToList();
    }

    /// <summary>
    /// Hands out <paramref name="count"/> USDC deposit addresses for buying <paramref name="amount"/>
    /// IXLAZA of an open order: (addresses, USDC due, null) or (null, 0, why not).
    /// </summary>
    public (string[]? Addresses, decimal Usdc, string? Error) OpenDeposit(uint orderId, string buyer, decimal amount, int count)
    {
        lock (_sync)
        {
            if (!_orders.TryGetValue(orderId, out var order) || !order.Open) return (null, 0, "No such open order.");
            if (amount <= 0 || amount > order.Remaining) return (null, 0, "The amount is not on offer.");
            if (count < 1 || count > 16) return (null, 0, "Between 1 and 16 deposit addresses.");
            var addresses = Enumerable.Range(0, count)
                .Select(_ => "USDC" + Convert.ToHexString(RandomNumberGenerator.GetBytes(18))).ToArray();
            var deposit = new EscrowDeposit(orderId, buyer, amount, amount * order.Price, addresses);
            foreach (var address in addresses) _deposits[address] = deposit;
            return (addresses, deposit.Usdc, null);
        }
    }

    /// <summary>The outside USDC chain: pays <paramref name="amount"/> USDC into an address.</summary>
    public string? DepositUsdc(string address, decimal amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(address)) return "A deposit needs an address and an amount above zero.";
        lock (_sync) _usdc[address] = UsdcBalanceOf(address) + amount;
        return null;
    }

    public decimal UsdcBalanceOf(string address)
    {
        lock (_sync) return _usdc.GetValueOrDefault(address);
    }

    /// <summary>(USDC arrived at the escrow's addresses, USDC due, released), or null for an unknown address.</summary>
    public (decimal Received, decimal Required, bool Released)? DepositOf(string depositAddress)
    {
        lock (_sync)
        {
            if (!_deposits.TryGetValue(depositAddress, out var deposit)) return null;
            return (deposit.Addresses.Sum(UsdcBalanceOf), deposit.Usdc, deposit.Released);
        }
    }

    /// <summary>
    /// Once the USDC due has arrived at the deposit addresses: the bought IXLAZA go from escrow to
    /// the buyer and the USDC to the seller. Returns (transaction hash, null) or (null, why not).
    /// </summary>
    public (string? TxHash, string? Error) ReleaseEscrow(string depositAddress)
    {
        lock (_sync)
        {
            if (!_deposits.TryGetValue(depositAddress, out var deposit)) return (null, "Unknown deposit address.");
            if (deposit.Released) return (null, "Already released.");
            var order = _orders[deposit.OrderId];
            if (!order.Open || order.Remaining < deposit.Ixlaza) return (null, "The order no longer holds the amount.");
            if (deposit.Addresses.Sum(UsdcBalanceOf) < deposit.Usdc) return (null, "The USDC deposit has not arrived.");

            var txHash = Move(EscrowHolder, deposit.Buyer, deposit.Ixlaza, DateTime.UtcNow.Ticks,
                $"{depositAddress}:release:{Invariant(deposit.Ixlaza)}");
            order.Remaining -= deposit.Ixlaza;
            order.Open = order.Remaining > 0;
            decimal due = deposit.Usdc;
            foreach (var address in deposit.Addresses)
            {
                decimal take = Math.Min(due, UsdcBalanceOf(address));
                _usdc[address] = UsdcBalanceOf(address) - take;
                due -= take;
            }
            _usdc[order.Seller] = UsdcBalanceOf(order.Seller) + deposit.Usdc;
            deposit.Released = true;
            return (txHash, null);
        }
    }

    /// <summary>Sends USDC out of a wallet's balance, signed "{from}:usdc:{to}:{amount}:{ticks}".</summary>
    public string? WithdrawUsdc(string from, string to, decimal amount, long ticks, string signature, string runes)
    {
        if (amount <= 0 || string.IsNullOrEmpty(to)) return "A withdrawal needs an address and an amount above zero.";
        var text = $"{from}:usdc:{to}:{Invariant(amount)}:{ticks}";
        lock (_sync)
        {
            if (CheckSignedOnce(from, text, signature, runes) is { } error) return error;
            if (UsdcBalanceOf(from) < amount) return $"Insufficient balance: {Invariant(UsdcBalanceOf(from))} USDC.";
            _usdc[from] = UsdcBalanceOf(from) - amount;
            _usdc[to] = UsdcBalanceOf(to) + amount;
            _usdcTransfers.Add(HashOf(text));
            return null;
        }
    }

    /// <summary>Null when the text is signed with the address's registered key and not sent before.</summary>
    private string? CheckSignedOnce(string address, string text, string signature, string runes)
    {
        if (CheckSigned(address, text, signature, runes) is { } error) return error;
        var hash = HashOf(text);
        return _usdcTransfers.Contains(hash) || _transactions.Any(t => t.TxHash == hash) ? "Duplicate transaction." : null;
    }

    /// <summary>Moves IXLAZA and records it as a transaction (a block); the caller holds the lock.</summary>
    private string Move(string from, string to, decimal amount, long ticks, string text)
    {
        var txHash = HashOf(text);
        _balances[from] = BalanceOf(from) - amount;
        _balances[to] = BalanceOf(to) + amount;
        _transactions.Add(new LedgerTransaction(txHash, from, to, amount, ticks, false, 1 + _transactions.Count + 1));
        return txHash;
    }

    private static string HashOf(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

public record EscrowOrder(uint OrderId, string Seller, decimal Price, long CreatedAt)
{
    /// <summary>What was first locked for it.</summary>
    public decimal Amount { get; init; }
    public decimal Remaining { get; set; }
    public bool Open { get; set; } = true;
}

public record EscrowDeposit(uint OrderId, string Buyer, decimal Ixlaza, decimal Usdc, string[] Addresses)
{
    public bool Released { get; set; }
}
