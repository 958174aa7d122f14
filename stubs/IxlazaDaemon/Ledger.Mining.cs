// Stand-in for the IxlaZa daemon: proof-of-work mining. The work for an address is the next height,
// a header hashed from that height, the chain's last transaction and the address, and the Argon2d
// cost and difficulty set here (small, so that a test finds blocks in moments). A submitted nonce is
// checked by recomputing its Argon2d hash; a valid one credits the block reward to the address as a
// new block, which raises the height.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace IxlazaDaemon;

public partial class Ledger
{
    public const decimal BlockReward = 50m;
    public const string CoinbaseSender = "coinbase";

    /// <summary>Argon2d memory per hash, KiB.</summary>
    public int MiningMemoryKb { get; set; } = 1024;
    public int MiningIterations { get; set; } = 1;
    /// <summary>A hash meets it when its first 8 bytes (big-endian) are at most 2^64 / difficulty.</summary>
    public ulong MiningDifficulty { get; set; } = 1000;

    public MiningTemplate WorkFor(string address)
    {
        lock (_sync)
        {
            long height = Height + 1;
            return new MiningTemplate(height, HeaderOf(height, address), MiningDifficulty, MiningMemoryKb, MiningIterations, BlockReward);
        }
    }

    /// <summary>Checks the nonce against the address's work for the height; (block, null) or (null, why not).</summary>
    public (LedgerTransaction? Block, string? Error) SubmitBlock(string address, long height, ulong nonce)
    {
        if (string.IsNullOrEmpty(address)) return (null, "No address.");
        MiningTemplate work;
        lock (_sync)
        {
            if (height != Height + 1) return (null, $"Stale work: the next block is {Height + 1}.");
            work = WorkFor(address);
        }

        byte[] hash = PowHash(work, nonce);
        if (BinaryPrimitives.ReadUInt64BigEndian(hash) > ulong.MaxValue / Math.Max(1UL, work.Difficulty))
            return (null, "The hash does not meet the difficulty.");

        lock (_sync)
        {
            if (height != Height + 1 || HeaderOf(height, address) != work.Header)
                return (null, $"Stale work: the next block is {Height + 1}.");
            var block = new LedgerTransaction(Convert.ToHexString(hash).ToLowerInvariant(), CoinbaseSender, address,
                work.Reward, DateTime.UtcNow.Ticks, false, height);
            _balances[address] = BalanceOf(address) + work.Reward;
            _transactions.Add(block);
            return (block, null);
        }
    }

    private string HeaderOf(long height, string address)
    {
        string last = _transactions.Count > 0 ? _transactions[^1].TxHash : "genesis";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{height}:{last}:{address}"))).ToLowerInvariant();
    }

    /// <summary>Argon2d of "{header}:{nonce}" with the header bytes as salt.</summary>
    private static byte[] PowHash(MiningTemplate work, ulong nonce)
    {
        using var argon = new Argon2d(Encoding.UTF8.GetBytes($"{work.Header}:{nonce}"))
        {
            Salt = Convert.FromHexString(work.Header),
            MemorySize = work.MemoryKb,
            Iterations = work.Iterations,
            DegreeOfParallelism = 1
        };
        return argon.GetBytes(32);
    }
}

public record MiningTemplate(long Height, string Header, ulong Difficulty, int MemoryKb, int Iterations, decimal Reward);
