namespace MelleVo.Core.Services;

/// <summary>
/// Locks the wallet after the idle time in settings (<see cref="AppSettings.IdleLockMinutes"/>): raises
/// <see cref="OnIdleLockTriggered"/> once when no activity was reported for that long while unlocked.
/// The main window reports pointer and key activity through <see cref="ResetIdleTimer"/>.
/// </summary>
public sealed class IdleTimerService
{
    private static readonly Lazy<IdleTimerService> _instance = new(() => new IdleTimerService());
    public static IdleTimerService Instance => _instance.Value;

    /// <summary>No activity for this long counts as away from keyboard (slower daemon polling).</summary>
    private static readonly TimeSpan AfkAfter = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private Timer? _timer;
    private TimeSpan _idleLockAfter = TimeSpan.FromMinutes(10);
    private long _lastActivityMs = Environment.TickCount64;
    private long _lockRaisedForMs = -1;

    private IdleTimerService() { }

    /// <summary>Raised on a timer thread when the idle time has passed while unlocked.</summary>
    public event Action? OnIdleLockTriggered;

    /// <summary>Whether the wallet is locked (set by the owner of the lock screen).</summary>
    public bool IsLocked { get; private set; }

    /// <summary>Whether no activity was reported for a while.</summary>
    public bool IsAfk => IdleFor >= AfkAfter;

    private TimeSpan IdleFor => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _lastActivityMs));

    /// <summary>Reads the idle time and starts watching; calling it again only restarts the count.</summary>
    public void Initialize()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => Check());
            ResetIdleTimer();
            LoadSettings();
        }
    }

    /// <summary>Reads the idle time from settings.</summary>
    public void LoadSettings()
    {
        lock (_gate)
        {
            _idleLockAfter = TimeSpan.FromMinutes(SettingsService.Instance.Settings.IdleLockMinutes);
            _timer?.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Marks the wallet locked or unlocked; unlocking starts a fresh idle count.</summary>
    public void SetLocked(bool locked)
    {
        IsLocked = locked;
        if (!locked)
            ResetIdleTimer();
    }

    /// <summary>Reports user activity: the idle count starts again.</summary>
    public void ResetIdleTimer()
    {
        Interlocked.Exchange(ref _lastActivityMs, Environment.TickCount64);
    }

    private void Check()
    {
        bool raise = false;
        lock (_gate)
        {
            long lastActivityMs = Interlocked.Read(ref _lastActivityMs);
            TimeSpan remaining = _idleLockAfter - TimeSpan.FromMilliseconds(Environment.TickCount64 - lastActivityMs);
            if (remaining <= TimeSpan.Zero)
            {
                // Once per idle stretch: the next lock waits for new activity.
                raise = !IsLocked && _lockRaisedForMs != lastActivityMs;
                _lockRaisedForMs = lastActivityMs;
                remaining = _idleLockAfter;
            }
            _timer?.Change(remaining, Timeout.InfiniteTimeSpan);
        }
        if (raise)
        {
            LogService.Instance.LogInfo("IDLE", $"No activity for {_idleLockAfter.TotalMinutes:0.##} min: locking");
            OnIdleLockTriggered?.Invoke();
        }
    }
}
