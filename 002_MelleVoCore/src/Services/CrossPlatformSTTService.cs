namespace MelleVo.Core.Services;

/// <summary>
/// Speech to text for the AI chat. No speech recogniser is served on this platform, so this is a
/// plain stand-in: listening reports itself unavailable, unless text was handed in through
/// <see cref="Hear"/> (the seam tests use), which it then delivers as a transcription.
/// </summary>
public sealed class CrossPlatformSTTService
{
    private static readonly Lazy<CrossPlatformSTTService> _instance = new(() => new CrossPlatformSTTService());
    public static CrossPlatformSTTService Instance => _instance.Value;

    private readonly Queue<string> _heard = new();
    private bool _isListening;

    public event EventHandler<TranscriptionResult>? TranscriptionReceived;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    /// <summary>Starts listening; false when there is nothing to listen with.</summary>
    public Task<bool> StartListeningAsync()
    {
        lock (_heard)
        {
            if (_heard.Count == 0)
            {
                LogService.Instance.LogInfo("STT", "No speech recogniser on this machine; voice input is unavailable");
                return Task.FromResult(false);
            }
            _isListening = true;
        }
        StatusChanged?.Invoke(this, "Microphone active");
        Deliver();
        return Task.FromResult(true);
    }

    public Task StopListeningAsync()
    {
        lock (_heard) _isListening = false;
        return Task.CompletedTask;
    }

    /// <summary>Text the stand-in "hears": delivered now while listening, else once listening starts.</summary>
    public void Hear(string text)
    {
        lock (_heard) _heard.Enqueue(text);
        Deliver();
    }

    private void Deliver()
    {
        while (true)
        {
            string text;
            lock (_heard)
            {
                if (!_isListening || _heard.Count == 0) return;
                text = _heard.Dequeue();
            }
            TranscriptionReceived?.Invoke(this, new TranscriptionResult { Text = text, Confidence = 1 });
        }
    }
}
