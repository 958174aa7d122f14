using System.Text.Json.Serialization;

namespace MelleVo.Core.Models;

/// <summary>One wallet address the user holds.</summary>
public class Wallet
{
    /// <summary>Slot 0..4: which of the five wallet files holds it.</summary>
    [JsonIgnore]
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>Last balance read from the daemon.</summary>
    public decimal Balance { get; set; }
    public bool IsPrivacyEnabled { get; set; }
    public string? ViewKey { get; set; }
    public string? ViewKeyHash { get; set; }
    /// <summary>Kyber768 public key, hex.</summary>
    public string? PublicKeyHex { get; set; }
    /// <summary>SPHINCS+ public key, hex: what the daemon checks signatures against.</summary>
    public string? SphincsPublicKeyHex { get; set; }
    public DateTime CreatedAt { get; set; }
}
