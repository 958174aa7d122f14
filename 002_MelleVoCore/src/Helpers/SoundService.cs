using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using MelleVo.Core.Services;

namespace MelleVo.Core.Helpers;

/// <summary>
/// Short interface sounds. The app hands in a loader that opens a sound asset of the UI project by
/// name (<c>Assets/&lt;name&gt;</c>); each sound is written once to a temporary file and played with
/// the platform's player: PowerShell's MediaPlayer on Windows, <c>afplay</c> on macOS, <c>paplay</c>
/// or <c>aplay</c> on Linux. Without a loader, an asset or a player it stays silent.
/// </summary>
public static class SoundService
{
    private const string ShatterSound = "Sounds/shatter.wav";
    private const string OfferChimeSound = "Sounds/offer_chime.wav";
    private const string VaultLockSound = "Sounds/vault_lock.wav";
    private const string VoiceReadyPingSound = "Sounds/voice_ready_ping.wav";
    private const string CreationLoopSound = "Sounds/creation_loop.wav";

    private static Func<string, Stream?>? _assetLoader;
    private static readonly ConcurrentDictionary<string, string> _files = new();
    private static readonly object _loopGate = new();
    private static CancellationTokenSource? _creationLoop;

    /// <summary>Sets the loader that opens a sound asset by name; null when it can't.</summary>
    public static void Initialize(Func<string, Stream?> assetLoader) => _assetLoader = assetLoader;

    /// <summary>The coin shattering at the end of a send.</summary>
    public static Task PlayShatterSoundAsync() => PlayAsync(ShatterSound, CancellationToken.None);

    /// <summary>A new P2P offer.</summary>
    public static Task PlayOfferChimeSoundAsync() => PlayAsync(OfferChimeSound, CancellationToken.None);

    /// <summary>Coins locked in the Synergy Vault.</summary>
    public static Task PlayVaultLockSoundAsync() => PlayAsync(VaultLockSound, CancellationToken.None);

    /// <summary>The voice engine of the AI chat is ready.</summary>
    public static Task PlayVoiceReadyPingSoundAsync() => PlayAsync(VoiceReadyPingSound, CancellationToken.None);

    /// <summary>Plays the wallet-creation sound over and over until <see cref="StopCreationSoundLoop"/>.</summary>
    public static void StartCreationSoundLoop()
    {
        lock (_loopGate)
        {
            if (_creationLoop != null) return;
            var loop = new CancellationTokenSource();
            _creationLoop = loop;
            _ = Task.Run(async () =>
            {
                // A failed play ends the loop, so a missing player never spins.
                while (!loop.IsCancellationRequested && await PlayAsync(CreationLoopSound, loop.Token)) { }
            });
        }
    }

    /// <summary>Stops the creation loop and the sound it is playing; nothing happens when none runs.</summary>
    public static void StopCreationSoundLoop()
    {
        lock (_loopGate)
        {
            _creationLoop?.Cancel();
            _creationLoop = null;
        }
    }

    /// <summary>Plays one sound to its end (or until cancelled); true when the player ran through.</summary>
    private static async Task<bool> PlayAsync(string name, CancellationToken cancellation)
    {
        try
        {
            if (!_files.TryGetValue(name, out string? file) && (file = WriteTempFile(name)) != null)
                _files[name] = file;
            ProcessStartInfo? player = file == null ? null : PlayerFor(file);
            if (player == null) return false;

            using var process = Process.Start(player);
            if (process == null) return false;
            try
            {
                await process.WaitForExitAsync(cancellation);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(); } catch { /* already gone */ }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("SOUND", $"{name} not played: {ex.Message}");
            return false;
        }
    }

    /// <summary>Copies the asset to a temporary file the player can open; null when there is no asset.</summary>
    private static string? WriteTempFile(string name)
    {
        using Stream? asset = _assetLoader?.Invoke(name);
        if (asset == null) return null;
        string path = Path.Combine(CrossPlatformFileSystemService.Instance.GetTempPath(), name.Replace('/', '_'));
        using (var file = File.Create(path))
            asset.CopyTo(file);
        return path;
    }

    /// <summary>The platform's player for a sound file, or null where there is none.</summary>
    private static ProcessStartInfo? PlayerFor(string file)
    {
        if (OperatingSystem.IsWindows())
        {
            // Same player as the faith-proof dialog: PowerShell's MediaPlayer, the script passed as
            // Base64 of UTF-16LE text so that the path needs no quoting on the command line.
            string script = $@"
Add-Type -AssemblyName PresentationCore
$p = New-Object System.Windows.Media.MediaPlayer
$p.Open([Uri]'{file.Replace("'", "''")}')
$p.Play()
Start-Sleep -Seconds 3
";
            return Start("powershell.exe",
                "-WindowStyle", "Hidden", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        }
        if (OperatingSystem.IsMacOS())
            return OnPath("afplay") is { } afplay ? Start(afplay, file) : null;
        if (OnPath("paplay") is { } paplay) return Start(paplay, file);
        if (OnPath("aplay") is { } aplay) return Start(aplay, "-q", file);
        return null;
    }

    private static ProcessStartInfo Start(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    private static string? OnPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, program))
            .FirstOrDefault(File.Exists);
}
