using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelleVo.Core.Security;

/// <summary>
/// Per-install identity: a securely-generated random install id,
/// persisted under the application data folder and reused on later
/// runs. Value is unique per install, not guessable from the network,
/// and stable across hostname renames.
/// </summary>
public static class InstallIdentity
{
    private const string FileName = ".install-id";
    private static readonly object _gate = new();
    private static string? _cached;

    /// <summary>
    /// True when the platform offers no OS machine id: always on Android
    /// and iOS, otherwise when neither /etc/machine-id nor
    /// /var/lib/dbus/machine-id exists and the OS is neither Windows nor macOS.
    /// </summary>
    public static bool MachineIdentityUnavailable =>
        OperatingSystem.IsAndroid()
        || OperatingSystem.IsIOS()
        || (!File.Exists("/etc/machine-id") && !File.Exists("/var/lib/dbus/machine-id")
            && !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS());

    /// <summary>The per-install opaque identifier, resolved once per
    /// process. Never returns a MachineName, a username, or anything
    /// else LAN-guessable.</summary>
    public static string Value
    {
        get
        {
            if (_cached is not null) return _cached;
            // Double-checked: the lock makes concurrent first calls share one LoadOrCreate result,
            // so two threads never write different ids to the file.
            lock (_gate) { return _cached ??= LoadOrCreate(); }
        }
    }

    private static string LoadOrCreate()
    {
        try
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleVo");
            Directory.CreateDirectory(appData);
            var path = Path.Combine(appData, FileName);

            if (File.Exists(path))
            {
                var cached = File.ReadAllText(path).Trim();
                // A shorter or blank file is treated as unusable and overwritten with a new id; 32
                // characters is the floor, while fresh ids are 64 hex characters.
                if (cached.Length >= 32) return cached;
            }

            Span<byte> buf = stackalloc byte[32];
            RandomNumberGenerator.Fill(buf);
            var fresh = Convert.ToHexString(buf).ToLowerInvariant();
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch (Exception ex)
        {
            // The install id could not be persisted: fall back to a random,
            // process-lifetime id.
            Console.WriteLine($"[IDENTITY] persistent install id unavailable: {ex.Message}");
            // Not cached on disk, so every call to LoadOrCreate that fails yields a different id;
            // within a process Value still stays stable via _cached.
            var fallback = new byte[32];
            RandomNumberGenerator.Fill(fallback);
            return Convert.ToHexString(fallback).ToLowerInvariant();
        }
    }

    /// <summary>Derive an independent sub-key from the install
    /// identity for a given domain, so callers don't need to expose
    /// InstallIdentity.Value itself as their final key material.</summary>
    public static byte[] DeriveKey(string domain, int bytes = 32)
    {
        var ikm = Encoding.UTF8.GetBytes(Value);
        // Changing this salt changes every derived key for existing installs.
        var salt = Encoding.UTF8.GetBytes("MelleVo-Install-Identity-v1");
        try
        {
            // The domain goes in as HKDF info, so distinct domains give independent keys from the
            // same id; bytes may be at most 255 * 32 = 8160 for SHA-256.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, bytes, salt, Encoding.UTF8.GetBytes(domain));
        }
        finally
        {
            // Wipes the UTF-8 copy of the id even when derivation throws.
            Array.Clear(ikm);
        }
    }
}
