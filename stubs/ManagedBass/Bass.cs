// Stand-in for the ManagedBass bindings to the BASS audio library, which this machine can't have. It holds only the
// members TransactionSoundService calls and rebuilds no sound device: a stream is a sound file, and playing it hands
// the file to a player on PATH (paplay, or aplay for WAV files); with no player the stream is reported as played.
using System.Diagnostics;

namespace ManagedBass;

/// <summary>State of a channel, as <see cref="Bass.ChannelIsActive"/> reports it.</summary>
public enum PlaybackState
{
    Stopped = 0,
    Playing = 1,
}

/// <summary>The BASS calls: one output at a time, streams made from files.</summary>
public static class Bass
{
    private static readonly object Gate = new();
    private static readonly Dictionary<int, Channel> Streams = new();
    private static bool _initialized;
    private static int _nextHandle = 1;

    private sealed class Channel(string file)
    {
        public string File { get; } = file;
        public Process? Player { get; set; }
    }

    /// <summary>Opens the output. False when it is already open (as BASS answers until <see cref="Free"/>).</summary>
    public static bool Init()
    {
        lock (Gate)
        {
            if (_initialized)
                return false;
            _initialized = true;
            return true;
        }
    }

    /// <summary>A stream of a sound file; 0 when the output is closed or the file doesn't exist.</summary>
    public static int CreateStream(string File)
    {
        lock (Gate)
        {
            if (!_initialized || !System.IO.File.Exists(File))
                return 0;
            int handle = _nextHandle++;
            Streams[handle] = new Channel(File);
            return handle;
        }
    }

    /// <summary>Starts playing a stream. False for an unknown handle.</summary>
    public static bool ChannelPlay(int Handle, bool Restart = false)
    {
        lock (Gate)
        {
            if (!Streams.TryGetValue(Handle, out var stream))
                return false;
            if (stream.Player is { HasExited: false } && !Restart)
                return true;
            Stop(stream);
            string? player = FindPlayer(stream.File);
            if (player != null)
            {
                var start = new ProcessStartInfo(player) { UseShellExecute = false };
                start.ArgumentList.Add(stream.File);
                try { stream.Player = Process.Start(start); }
                catch (Exception) { stream.Player = null; }
            }
            return true;
        }
    }

    /// <summary>Playing while the player still runs; Stopped once it has finished, or when no player exists.</summary>
    public static PlaybackState ChannelIsActive(int Handle)
    {
        lock (Gate)
        {
            return Streams.TryGetValue(Handle, out var stream) && stream.Player is { HasExited: false }
                ? PlaybackState.Playing
                : PlaybackState.Stopped;
        }
    }

    /// <summary>Stops and forgets a stream.</summary>
    public static bool StreamFree(int Handle)
    {
        lock (Gate)
        {
            if (!Streams.Remove(Handle, out var stream))
                return false;
            Stop(stream);
            return true;
        }
    }

    /// <summary>Closes the output and frees every stream.</summary>
    public static bool Free()
    {
        lock (Gate)
        {
            if (!_initialized)
                return false;
            foreach (var stream in Streams.Values)
                Stop(stream);
            Streams.Clear();
            _initialized = false;
            return true;
        }
    }

    private static void Stop(Channel stream)
    {
        try
        {
            if (stream.Player is { HasExited: false })
                stream.Player.Kill();
        }
        catch (InvalidOperationException) { }
        stream.Player?.Dispose();
        stream.Player = null;
    }

    private static string? FindPlayer(string file)
    {
        bool wav = file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
        foreach (string name in wav ? new[] { "paplay", "aplay" } : new[] { "paplay" })
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, name)))
                    return Path.Combine(dir, name);
        return null;
    }
}
