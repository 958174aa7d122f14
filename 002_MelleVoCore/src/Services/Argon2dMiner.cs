using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Konscious.Security.Cryptography;

namespace MelleVo.Core.Services;

/// <summary>
/// The CPU miner: Argon2d over the work the daemon hands out, on several threads that each try
/// their own nonces. A hash that meets the difficulty is submitted; the work is fetched again after
/// each find and every <see cref="RoundTime"/>. It hashes only while the caller's condition holds
/// (the Hydra host is healthy) and stops by itself when it no longer does.
/// </summary>
public sealed class Argon2dMiner
{
    public static readonly TimeSpan RoundTime = TimeSpan.FromSeconds(2);

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _hashes;

    /// <summary>New work from the daemon.</summary>
    public event Action<MiningWork>? WorkReceived;

    /// <summary>A block the daemon accepted.</summary>
    public event Action<BlockSubmitResult>? BlockFound;

    /// <summary>A line for the mining log (daemon unreachable, a rejected block).</summary>
    public event Action<string>? Message;

    /// <summary>Raised when the miner stopped because its run condition failed.</summary>
    public event Action? ConditionLost;

    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>Hashes computed since this miner was made.</summary>
    public long TotalHashes => Interlocked.Read(ref _hashes);

    /// <summary>Mines to <paramref name="address"/> on <paramref name="threads"/> threads while <paramref name="shouldRun"/> is true.</summary>
    public void Start(string address, int threads, Func<bool> shouldRun)
    {
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => RunAsync(address, Math.Max(1, threads), shouldRun, ct));
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop != null)
            await _loop;
    }

    /// <summary>Argon2d of "{header}:{nonce}" with the header as salt, at the work's cost.</summary>
    public static byte[] Hash(MiningWork work, ulong nonce)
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

    /// <summary>The hash's first 8 bytes (big-endian) are at most 2^64 / difficulty.</summary>
    public static bool MeetsDifficulty(byte[] hash, ulong difficulty) =>
        BinaryPrimitives.ReadUInt64BigEndian(hash) <= ulong.MaxValue / Math.Max(1UL, difficulty);

    private async Task RunAsync(string address, int threads, Func<bool> shouldRun, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!shouldRun())
                {
                    ConditionLost?.Invoke();
                    return;
                }

                var work = await DaemonHttpService.Instance.GetMiningWorkAsync(address);
                if (work == null || string.IsNullOrEmpty(work.Header))
                {
                    Message?.Invoke("Daemon unreachable — waiting for work.");
                    await Task.Delay(RoundTime, ct);
                    continue;
                }
                WorkReceived?.Invoke(work);

                var nonce = await Task.Factory.StartNew(() => Search(work, threads, shouldRun, ct),
                    ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                if (nonce is not { } found || ct.IsCancellationRequested)
                    continue;

                var result = await DaemonHttpService.Instance.SubmitBlockAsync(address, work.Height, found);
                if (result?.Success == true)
                    BlockFound?.Invoke(result);
                else
                    Message?.Invoke($"Block {work.Height} rejected: {result?.Error ?? "daemon unreachable"}");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("MINING", "Miner stopped", ex);
            Message?.Invoke("Miner error: " + ex.Message);
        }
    }

    /// <summary>Tries nonces on each thread for one round; the first that meets the difficulty, or null.</summary>
    private ulong? Search(MiningWork work, int threads, Func<bool> shouldRun, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        ulong start = (ulong)Random.Shared.NextInt64();
        ulong? result = null;
        bool done = false;
        var gate = new object();
        var workers = Enumerable.Range(0, threads).Select(t => new Thread(() =>
        {
            for (ulong nonce = start + (ulong)t; ; nonce += (ulong)threads)
            {
                if (Volatile.Read(ref done) || ct.IsCancellationRequested || clock.Elapsed > RoundTime || !shouldRun())
                    return;
                var hash = Hash(work, nonce);
                Interlocked.Increment(ref _hashes);
                if (MeetsDifficulty(hash, work.Difficulty))
                {
                    lock (gate) result ??= nonce;
                    Volatile.Write(ref done, true);
                    return;
                }
            }
        }) { IsBackground = true, Name = $"Argon2d miner {t}" }).ToList();
        workers.ForEach(w => w.Start());
        workers.ForEach(w => w.Join());
        return result;
    }
}
