using System.Globalization;

namespace MelleVo.Core.Services;

/// <summary>
/// The daemon's escrow for the P2P market (SwapEscrowService): a sell order locks the seller's
/// IXLAZA, a buyer gets USDC deposit addresses, a deposit that arrived releases the IXLAZA to the
/// buyer and the USDC to the seller. The daemon also keeps the wallets' USDC balances. Signed texts
/// use the invariant culture.
/// </summary>
public partial class DaemonHttpService
{
    public static string EscrowLockText(string seller, decimal amount, decimal price, long ticks) =>
        $"{seller}:escrow:{amount.ToString(CultureInfo.InvariantCulture)}:{price.ToString(CultureInfo.InvariantCulture)}:{ticks}";

    public static string EscrowUnlockText(string seller, uint orderId, long ticks) => $"{seller}:unlock:{orderId}:{ticks}";

    public static string UsdcWithdrawText(string from, string to, decimal amount, long ticks) =>
        $"{from}:usdc:{to}:{amount.ToString(CultureInfo.InvariantCulture)}:{ticks}";

    /// <summary>Locks the seller's IXLAZA for a sell order; the reply carries the order id. Null when the daemon can't be reached.</summary>
    public async Task<EscrowLockReply?> LockEscrowAsync(string seller, decimal amount, decimal price, long ticks,
        string signature, string runes) =>
        await TryAsync(() => SendJsonAsync<EscrowLockReply>(HttpMethod.Post, "/escrow/lock",
            new { Seller = seller, Amount = amount, Price = price, Ticks = ticks, Signature = signature, Runes = runes }));

    /// <summary>Returns what is left of the order to its seller.</summary>
    public async Task<DaemonReply?> UnlockEscrowAsync(uint orderId, string seller, long ticks, string signature, string runes) =>
        await TryAsync(() => SendJsonAsync<DaemonReply>(HttpMethod.Post, "/escrow/unlock",
            new { OrderId = orderId, Seller = seller, Ticks = ticks, Signature = signature, Runes = runes }));

    /// <summary>The open sell orders the daemon holds; null when it can't be reached.</summary>
    public async Task<EscrowOrdersReply?> GetEscrowOrdersAsync() =>
        await TryAsync(() => SendJsonAsync<EscrowOrdersReply>(HttpMethod.Get, "/escrow/orders"));

    /// <summary><paramref name="count"/> USDC deposit addresses for buying part of an order.</summary>
    public async Task<EscrowDepositReply?> OpenEscrowDepositAsync(uint orderId, string buyer, decimal amount, int count) =>
        await TryAsync(() => SendJsonAsync<EscrowDepositReply>(HttpMethod.Post, "/escrow/deposit",
            new { OrderId = orderId, Buyer = buyer, Amount = amount, Count = count }));

    /// <summary>What arrived at an escrow's deposit addresses; null when the daemon can't be reached.</summary>
    public async Task<EscrowDepositState?> GetEscrowDepositAsync(string depositAddress) =>
        await TryAsync(() => SendJsonAsync<EscrowDepositState>(HttpMethod.Get, "/escrow/deposit/" + Uri.EscapeDataString(depositAddress)));

    /// <summary>Releases the bought IXLAZA to the buyer once the deposit arrived.</summary>
    public async Task<SendResult?> ReleaseEscrowAsync(string depositAddress) =>
        await TryAsync(() => SendJsonAsync<SendResult>(HttpMethod.Post, "/escrow/release", new { DepositAddress = depositAddress }));

    /// <summary>USDC balance of a wallet; throws when the daemon can't be reached.</summary>
    public async Task<decimal> GetUsdcBalanceAsync(string address) =>
        (await SendJsonAsync<BalanceReply>(HttpMethod.Get, "/usdc/" + Uri.EscapeDataString(address)))?.Balance ?? 0m;

    /// <summary>Sends USDC out of the wallet's balance to another USDC address.</summary>
    public async Task<DaemonReply?> WithdrawUsdcAsync(string from, string to, decimal amount, long ticks, string signature, string runes) =>
        await TryAsync(() => SendJsonAsync<DaemonReply>(HttpMethod.Post, "/usdc/withdraw",
            new { From = from, To = to, Amount = amount, Ticks = ticks, Signature = signature, Runes = runes }));
}

public class EscrowLockReply : DaemonReply
{
    public uint OrderId { get; set; }
}

public class EscrowOrdersReply
{
    public List<EscrowOrderEntry> Orders { get; set; } = new();
}

/// <summary>One open sell order as the daemon lists it.</summary>
public class EscrowOrderEntry
{
    public uint OrderId { get; set; }
    public string Seller { get; set; } = "";
    /// <summary>IXLAZA still locked for it.</summary>
    public decimal Amount { get; set; }
    /// <summary>IXLAZA first locked for it: what is not left has been sold.</summary>
    public decimal OriginalAmount { get; set; }
    public decimal Price { get; set; }
    /// <summary>Unix seconds.</summary>
    public long CreatedAt { get; set; }
}

public class EscrowDepositReply : DaemonReply
{
    public string[] Addresses { get; set; } = Array.Empty<string>();
    public decimal UsdcAmount { get; set; }
}

public class EscrowDepositState : DaemonReply
{
    public decimal Received { get; set; }
    public decimal Required { get; set; }
    public bool Released { get; set; }
}
