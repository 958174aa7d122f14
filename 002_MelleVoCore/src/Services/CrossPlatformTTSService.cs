using System.Diagnostics;

namespace MelleVo.Core.Services;

/// <summary>
/// Speaks the Oracle's replies. The voice is <c>espeak-ng</c> (Debian's package of that name) where
/// it is on the PATH; where it isn't, a reply is not spoken and the log says so.
/// </summary>
public sealed class CrossPlatformTTSService
{
    private static readonly Lazy<CrossPlatformTTSService> _instance = new(() => new CrossPlatformTTSService());
    public static CrossPlatformTTSService Instance => _instance.Value;

    private const string Voice = "espeak-ng";

    /// <summary>When true, SpeakAsync says nothing.</summary>
    public bool IsMuted { get; set; }

    /// <summary>Raised with the text as the voice starts speaking it.</summary>
    public event Action<string>? OnSpeechStarted;

    /// <summary>Speaks the text and returns when it has been said (at once when muted or without a voice).</summary>
    public async Task SpeakAsync(string text)
    {
        if (IsMuted || string.IsNullOrWhiteSpace(text)) return;
        string? voice = FindVoice();
        if (voice == null)
        {
            LogService.Instance.LogInfo("TTS", $"{Voice} is not installed; the reply is not spoken");
            return;
        }

        var start = new ProcessStartInfo(voice) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        start.ArgumentList.Add("--");
        start.ArgumentList.Add(text);
        using var process = Process.Start(start);
        if (process == null) return;
        OnSpeechStarted?.Invoke(text);
        string error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            LogService.Instance.LogWarning("TTS", $"{Voice} failed ({process.ExitCode}): {error.Trim()}");
    }

    /// <summary>Readies the voice; espeak-ng needs no loading, so this only reports whether it is there.</summary>
    public Task StartF5TTSAsync()
    {
        LogService.Instance.LogInfo("TTS", FindVoice() is { } voice ? $"Voice ready: {voice}" : $"{Voice} is not installed; replies are not spoken");
        return Task.CompletedTask;
    }

    private static string? FindVoice() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, Voice))
            .FirstOrDefault(File.Exists);
}
