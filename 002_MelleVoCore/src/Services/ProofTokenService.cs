using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelleVo.Core.Services;

/// <summary>
/// Proof tokens for Invisible sends: the sender hands one to the recipient off-chain to prove the
/// payment. A token is "expiry.mac": the Unix second it expires (30 minutes after it is made) and
/// the HMAC-SHA256, under the wallet's view key, of the transaction's hash, addresses, amount
/// (invariant culture) and that expiry.
/// </summary>
public static class ProofTokenService
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    public static string GenerateProofToken(string txHash, string from, string to, decimal amount, string viewKey)
    {
        long expires = DateTimeOffset.UtcNow.Add(Lifetime).ToUnixTimeSeconds();
        return $"{expires}.{Mac(txHash, from, to, amount, viewKey, expires)}";
    }

    private static string Mac(string txHash, string from, string to, decimal amount, string viewKey, long expires)
    {
        var message = $"{txHash}:{from}:{to}:{amount.ToString(CultureInfo.InvariantCulture)}:{expires}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(viewKey));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }
}
