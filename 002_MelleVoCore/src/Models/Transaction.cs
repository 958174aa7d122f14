using System.Text.Json.Serialization;

namespace MelleVo.Core.Models;

/// <summary>One entry of a wallet's transaction history.</summary>
public class Transaction
{
    public string TxId { get; set; } = Guid.NewGuid().ToString("N");
    public string? TxHash { get; set; }
    public TransactionType Type { get; set; }
    public TransactionStatus Status { get; set; }
    public PrivacyMode Privacy { get; set; }
    public decimal Amount { get; set; }
    public decimal Fee { get; set; }
    public string? FromAddress { get; set; }
    public string? ToAddress { get; set; }
    public DateTime Timestamp { get; set; }
    public DateTime CreatedAt { get; set; }
    public long BlockHeight { get; set; }
    public int Confirmations { get; set; }
    public byte[]? Extra { get; set; }
    /// <summary>BlockHeight, or null while the transaction is in no block (wallet pages).</summary>
    [JsonIgnore]
    public long? BlockHeightNullable => BlockHeight > 0 ? BlockHeight : null;
}
