namespace MelleVo.Core.Services;

/// <summary>The daemon's mining calls: the work to hash, and the submit of a nonce that meets it.</summary>
public partial class DaemonHttpService
{
    /// <summary>The block the address can mine next; null when the daemon can't be reached.</summary>
    public async Task<MiningWork?> GetMiningWorkAsync(string address) =>
        await TryAsync(() => SendJsonAsync<MiningWork>(HttpMethod.Get, "/mining/work?address=" + Uri.EscapeDataString(address)));

    /// <summary>
    /// Submits the nonce found for the work of <paramref name="height"/>. The daemon recomputes the
    /// hash; a valid block credits its reward to the address. Null when the daemon can't be reached.
    /// </summary>
    public async Task<BlockSubmitResult?> SubmitBlockAsync(string address, long height, ulong nonce) =>
        await TryAsync(() => SendJsonAsync<BlockSubmitResult>(HttpMethod.Post, "/mining/submit",
            new { Address = address, Height = height, Nonce = nonce }));
}

/// <summary>
/// GET /mining/work: the header to hash with a nonce, the Argon2d cost (memory in KiB, passes) and
/// the difficulty a hash must meet for the block of <see cref="Height"/>.
/// </summary>
public class MiningWork
{
    public long Height { get; set; }
    /// <summary>Hex; also the Argon2d salt.</summary>
    public string Header { get; set; } = "";
    public ulong Difficulty { get; set; }
    public int MemoryKb { get; set; }
    public int Iterations { get; set; }
    public decimal Reward { get; set; }
}

/// <summary>Reply to POST /mining/submit.</summary>
public class BlockSubmitResult
{
    public bool Success { get; set; }
    public long Height { get; set; }
    public decimal Reward { get; set; }
    public string? BlockHash { get; set; }
    public string? Error { get; set; }
}
