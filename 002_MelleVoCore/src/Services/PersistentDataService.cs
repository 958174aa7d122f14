using System.Text.Json;
using MelleVo.Core.Models;

namespace MelleVo.Core.Services;

/// <summary>
/// The local transaction history, one JSON file a wallet: <c>&lt;AppData&gt;/history/&lt;address&gt;.json</c>.
/// A transaction goes to each held wallet it comes from or goes to (else to the current wallet); a credit
/// it records to a held wallet is told to the balance monitor, so that the rise is no receipt.
/// </summary>
public class PersistentDataService
{
    private static readonly Lazy<PersistentDataService> _instance = new(() => new PersistentDataService());
    public static PersistentDataService Instance => _instance.Value;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PersistentDataService()
    {
    }

    private static string HistoryFolder => Path.Combine(CrossPlatformFileSystemService.Instance.GetAppDataPath(), "history");

    /// <summary>Records a transaction; one already recorded (same id, or same hash and type) is replaced. A send's id is the daemon's hash.</summary>
    public async Task AddTransactionAsync(Transaction transaction)
    {
        if (transaction.Type == TransactionType.Send && !string.IsNullOrEmpty(transaction.TxHash))
            transaction.TxId = transaction.TxHash;
        var held = WalletService.Instance.Wallets.Select(w => w.Address).ToHashSet();
        var owners = new[] { transaction.FromAddress, transaction.ToAddress }
            .Where(a => a != null && held.Contains(a)).Distinct().ToList();
        if (owners.Count == 0 && WalletService.Instance.CurrentAddress is { } current)
            owners.Add(current);

        await _gate.WaitAsync();
        try
        {
            foreach (var owner in owners)
            {
                var list = await ReadAsync(owner!);
                list.RemoveAll(t => t.TxId == transaction.TxId
                    || (!string.IsNullOrEmpty(transaction.TxHash) && t.TxHash == transaction.TxHash && t.Type == transaction.Type));
                list.Add(transaction);
                await WriteAsync(owner!, list);
            }
            if (transaction.Type != TransactionType.Receive && transaction.ToAddress is { } to && held.Contains(to))
                BalanceMonitorService.Instance.ExpectCredit(to, transaction.Type == TransactionType.Unstake
                    ? transaction.Amount + transaction.Fee : transaction.Amount);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The wallet's history, newest first.</summary>
    public async Task<List<Transaction>> GetTransactionsAsync(string address)
    {
        await _gate.WaitAsync();
        try
        {
            return (await ReadAsync(address)).OrderByDescending(t => t.Timestamp).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Removes one row of the wallet's history; false when it wasn't there.</summary>
    public async Task<bool> DeleteTransactionAsync(string address, string txId)
    {
        await _gate.WaitAsync();
        try
        {
            var list = await ReadAsync(address);
            if (list.RemoveAll(t => t.TxId == txId) == 0) return false;
            await WriteAsync(address, list);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string FileOf(string address) =>
        Path.Combine(HistoryFolder, CrossPlatformFileSystemService.Instance.GetSafeFileName(address) + ".json");

    private static async Task<List<Transaction>> ReadAsync(string address)
    {
        var path = FileOf(address);
        if (!File.Exists(path)) return new List<Transaction>();
        try
        {
            return JsonSerializer.Deserialize<List<Transaction>>(await File.ReadAllTextAsync(path)) ?? new List<Transaction>();
        }
        catch (JsonException ex)
        {
            LogService.Instance.LogError("HISTORY", $"History of {address} unreadable", ex);
            return new List<Transaction>();
        }
    }

    private static async Task WriteAsync(string address, List<Transaction> list)
    {
        Directory.CreateDirectory(HistoryFolder);
        var path = FileOf(address);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(list, JsonOptions));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
