/*
 * Rate-limits recovery from a mnemonic seed phrase, keeping its state as JSON under local
 * application data so it carries across runs. TryBeginAttempt caps total attempts in a rolling
 * 24-hour window. TryRecover fingerprints the phrase with an HMAC keyed by the install identity,
 * lets a known fingerprint through at once, and makes each new distinct seed past the free ones
 * start a growing wait. Both share one cached State that is loaded lazily, pruned of entries older
 * than the window, and guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelleVo.Core.Security;

/// <summary>
/// Brute-force dampener for the seed-recovery path (full reinstall / new
/// computer). Re-supplying the SAME seed is always allowed immediately.
/// Only a NEW seed is held to a ladder, and that ladder only engages after
/// two distinct seeds. A separate ceiling caps the total number of attempts
/// within a 24 hour window.
/// </summary>
public static class SeedRecoveryGuard
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);
    private static readonly TimeSpan[] Ladder =
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(8),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(2),
    };
    private const int FreeDistinctSeeds = 2;
    private const int MaxAttemptsPerWindow = 40;

    private static readonly object Gate = new();
    private static State? _state;

    private sealed class State
    {
        /// <summary>
        /// SeedHashes and SeedTimes are parallel lists, so index i in one matches index i in the
        /// other; Prune removes from both by the same index.
        /// </summary>
        public List<string> SeedHashes { get; set; } = new();
        public List<DateTime> SeedTimes { get; set; } = new();
        public List<DateTime> Attempts { get; set; } = new();
        public DateTime NextAllowedUtc { get; set; } = DateTime.MinValue;
    }

    private static string StatePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelleVo", ".guard");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "recovery_guard.json");
        }
    }

    private static State Load()
    {
        // After the first load the cached object is used, so later edits to the file are not seen
        // in this process.
        if (_state != null) return _state;
        try
        {
            if (File.Exists(StatePath))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
            else
                _state = new State();
        }
        catch { _state = new State(); }
        Prune(_state);
        return _state;
    }

    private static void Save(State s)
    {
        // Write failures are ignored; the in-memory state still applies for this process.
        try { File.WriteAllText(StatePath, JsonSerializer.Serialize(s)); } catch { }
    }

    private static void Prune(State s)
    {
        var cutoff = DateTime.UtcNow - Window;
        // Walks backward so that RemoveAt does not shift entries not yet checked.
        for (int i = s.SeedTimes.Count - 1; i >= 0; i--)
            if (s.SeedTimes[i] < cutoff)
            {
                s.SeedTimes.RemoveAt(i);
                if (i < s.SeedHashes.Count) s.SeedHashes.RemoveAt(i);
            }
        s.Attempts.RemoveAll(t => t < cutoff);
    }

    /// <summary>
    /// Deterministic, seed-only fingerprint. Same seed -> same hash, so the
    /// user can retry a genuine mis-type as many times as they like: the
    /// ladder counts distinct seeds, not attempts.
    /// </summary>
    private static string Fingerprint(string mnemonic)
    {
        // Trims, lowercases and collapses runs of whitespace, so "Apple  Banana\n" and "apple
        // banana" give the same fingerprint.
        var norm = string.Join(' ',
            mnemonic.Trim().ToLowerInvariant()
                    .Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        var key = Encoding.UTF8.GetBytes("ixlaza-recovery-guard:" + InstallIdentity.Value);
        using var h = new HMACSHA256(key);
        // Keeps the first 32 hex characters, which is 16 of the 32 HMAC bytes.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(norm))).Substring(0, 32);
    }

    public static bool TryBeginAttempt(out TimeSpan retryAfter)
    {
        lock (Gate)
        {
            var s = Load();
            Prune(s);
            retryAfter = TimeSpan.Zero;

            // At the ceiling the attempt is not recorded; retryAfter is the time until the oldest
            // attempt leaves the window.
            if (s.Attempts.Count >= MaxAttemptsPerWindow)
            {
                var oldest = s.Attempts.Min();
                retryAfter = oldest + Window - DateTime.UtcNow;
                if (retryAfter < TimeSpan.Zero) retryAfter = TimeSpan.Zero;
                Console.WriteLine($"[GUARD] attempt ceiling reached ({s.Attempts.Count}/{MaxAttemptsPerWindow})");
                // Returns true only if that wait has already run out, and it still records
                // nothing.
                return retryAfter <= TimeSpan.Zero;
            }

            s.Attempts.Add(DateTime.UtcNow);
            Save(s);
            return true;
        }
    }

    public static bool TryRecover(string mnemonic, out TimeSpan retryAfter, out int distinctSeen)
    {
        lock (Gate)
        {
            var s = Load();
            Prune(s);
            retryAfter = TimeSpan.Zero;
            distinctSeen = s.SeedHashes.Count;

            string fp;
            try { fp = Fingerprint(mnemonic); }
            catch { fp = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); }   // bad phrase or no install key: counts as a new seed

            // A random fallback fingerprint never matches a stored one, so a failed fingerprint
            // always goes down the new-seed path.
            if (s.SeedHashes.Contains(fp))
                return true;   // same seed again costs nothing, ever

            // The wait is checked only for seeds not seen before, so known seeds pass even while
            // it runs.
            if (DateTime.UtcNow < s.NextAllowedUtc)
            {
                retryAfter = s.NextAllowedUtc - DateTime.UtcNow;
                Console.WriteLine($"[GUARD] new seed refused, {retryAfter.TotalSeconds:F0}s left (distinct={distinctSeen})");
                return false;
            }

            s.SeedHashes.Add(fp);
            s.SeedTimes.Add(DateTime.UtcNow);
            distinctSeen = s.SeedHashes.Count;
            if (distinctSeen > FreeDistinctSeeds)
            {
                // For the third distinct seed, step is min(0, 4) = 0, giving 30s. For the seventh
                // it is min(4, 4) = 4, giving 2h. Any later seed also stays at 2h.
                var step = Math.Min(distinctSeen - FreeDistinctSeeds - 1, Ladder.Length - 1);
                s.NextAllowedUtc = DateTime.UtcNow + Ladder[step];
                Console.WriteLine($"[GUARD] distinct seed #{distinctSeen}; next new seed in {Ladder[step].TotalSeconds:F0}s");
            }
            Save(s);
            return true;
        }
    }

    public static string Describe(TimeSpan wait)
    {
        // Under a second shows "1s". For example, 90s gives "1m 30s" and 3700s gives "1h 1m".
        if (wait.TotalSeconds < 60) return $"{Math.Max(1, (int)wait.TotalSeconds)}s";
        if (wait.TotalMinutes < 60) return $"{(int)wait.TotalMinutes}m {wait.Seconds}s";
        return $"{(int)wait.TotalHours}h {wait.Minutes}m";
    }

    public static void Reset()
    {
        lock (Gate)
        {
            // Replaces the cache and overwrites the file, which clears seeds, attempts and any
            // pending wait.
            _state = new State();
            Save(_state);
        }
    }
}
