/*
 * Keeps one shared manager that launches a volunteer host process, watches its standard output for
 * a READY line and tracks its lifecycle in a state and reason pair guarded by one lock. StartAsync
 * checks consent, resolves the program path, starts the process and waits up to StartTimeout for
 * the ready signal, calling StopAsync on failure or cancellation. StopAsync kills the process
 * tree, waits up to ten seconds and clears the stored process only if it is still the one it
 * stopped. OnExited marks an unexpected exit as Faulted, while GetSnapshot combines the stored
 * state with a live process check and the consent setting.
 */
using System.Diagnostics;

namespace MelleVo.Core.Services;

public sealed record HydraV1VolunteerSnapshot(
    HydraV1VolunteerState State,
    string Reason,
    bool ProcessRunning,
    bool Healthy,
    bool Consented);

/// <summary>
/// Code is a short machine-readable outcome such as "healthy" or "consent_required", given on
/// success and failure alike.
/// </summary>
public sealed record HydraV1OperationResult(
    bool Success,
    string Code)
{
    public static HydraV1OperationResult Ok(string code) => new(true, code);

    public static HydraV1OperationResult Fail(string code) => new(false, code);
}

/// <summary>
/// Runs the Hydra volunteer host beside the miner: the program the HydraHostPath setting names
/// (when empty, the stand-in's build output under stubs/HydraHost/bin in a dev checkout). The
/// user's consent is kept in the settings; nothing starts without it. The host is Healthy once it
/// has written its READY line and while its process lives.
/// </summary>
public sealed class HydraV1VolunteerHostManager
{
    /// <summary>
    /// Lazy builds the single instance on the first read of Instance, and its default mode is
    /// thread-safe, so concurrent first reads get the same object.
    /// </summary>
    private static readonly Lazy<HydraV1VolunteerHostManager> _instance = new(() => new HydraV1VolunteerHostManager());
    public static HydraV1VolunteerHostManager Instance => _instance.Value;

    /// <summary>How long a started host has to say READY.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    private readonly object _sync = new();
    private Process? _process;
    private HydraV1VolunteerState _state = HydraV1VolunteerState.Stopped;
    private string _reason = "Not started.";

    /// <summary>
    /// Read from the settings on each access, so a change made by SetConsent is seen at once by
    /// StartAsync and GetSnapshot.
    /// </summary>
    public bool HasConsent => SettingsService.Instance.Settings.HydraConsent;

    /// <summary>Records the user's answer in the settings.</summary>
    public void SetConsent(bool consented)
    {
        SettingsService.Instance.Settings.HydraConsent = consented;
        SettingsService.Instance.SaveSettings();
    }

    public HydraV1VolunteerSnapshot GetSnapshot()
    {
        Process? process;
        HydraV1VolunteerState state;
        string reason;
        lock (_sync)
        {
            process = _process;
            state = _state;
            reason = _reason;
        }
        // HasExited is read outside the lock: the process's exit callback (OnExited) takes it too.
        bool running;
        // HasExited can throw InvalidOperationException when the object is no longer tied to a
        // process, for example after StopAsync disposed it; that counts as not running.
        try { running = process is { HasExited: false }; }
        catch (InvalidOperationException) { running = false; }
        // Without consent, an absent or exited host reads as Disabled, but a host still running
        // after consent is withdrawn keeps its stored state.
        if (!HasConsent && !running) state = HydraV1VolunteerState.Disabled;
        if (state == HydraV1VolunteerState.Disabled) reason = "No consent given.";
        return new HydraV1VolunteerSnapshot(state, reason, running,
            state == HydraV1VolunteerState.Healthy && running, HasConsent);
    }

    /// <summary>Starts the host and waits until it reports ready (Ok "healthy").</summary>
    public async Task<HydraV1OperationResult> StartAsync(CancellationToken cancellationToken = default)
    {
        if (!HasConsent)
            return HydraV1OperationResult.Fail("consent_required");
        if (GetSnapshot().Healthy)
            return HydraV1OperationResult.Ok("already_running");

        string? path = ResolveHostPath();
        if (path == null)
        {
            SetState(HydraV1VolunteerState.Unsupported, "No Hydra host program: set HydraHostPath in the settings.");
            return HydraV1OperationResult.Fail("host_not_found");
        }

        SetState(HydraV1VolunteerState.Starting, "Starting " + path);
        Process process;
        // RunContinuationsAsynchronously keeps the rest of StartAsync from running inline on the
        // output-reading thread that calls TrySetResult.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            process = new Process
            {
                StartInfo = new ProcessStartInfo(path)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            process.OutputDataReceived += (_, e) =>
            {
                // Null Data marks the end of the output stream, so a host that closes its output
                // before READY ends the wait with false instead of at the timeout; TrySetResult
                // keeps only the first outcome.
                if (e.Data == null) ready.TrySetResult(false);
                else if (e.Data.Trim() == "READY") ready.TrySetResult(true);
            };
            process.Exited += (_, _) => OnExited(process);
            process.Start();
            // Stored only after Start succeeds; an exit raised before this assignment finds a
            // different _process in OnExited, and the HasExited check below then faults the start.
            lock (_sync) _process = process;
            // Starts the asynchronous reads that raise OutputDataReceived; it is only valid once
            // the process has started.
            process.BeginOutputReadLine();
        }
        catch (Exception ex)
        {
            SetState(HydraV1VolunteerState.Faulted, "The Hydra host did not start: " + ex.Message);
            return HydraV1OperationResult.Fail("start_failed");
        }

        bool healthy;
        try
        {
            // WaitAsync throws TimeoutException after StartTimeout and OperationCanceledException
            // on cancellation; neither stops the process by itself.
            healthy = await ready.Task.WaitAsync(StartTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            healthy = false;
        }
        catch (OperationCanceledException)
        {
            // Stops the half-started host before rethrowing, so a cancelled start leaves no
            // process behind.
            await StopAsync();
            throw;
        }

        // The HasExited check catches a host that printed READY and then quit during the wait.
        if (!healthy || process.HasExited)
        {
            // StopAsync leaves the state Stopped; the next line overwrites it with Faulted so the
            // failure reason stays visible.
            await StopAsync();
            SetState(HydraV1VolunteerState.Faulted, "The Hydra host did not report ready.");
            return HydraV1OperationResult.Fail("not_healthy");
        }

        SetState(HydraV1VolunteerState.Healthy, $"Running (process {process.Id}).");
        return HydraV1OperationResult.Ok("healthy");
    }

    /// <summary>Stops the host, if one runs, and waits for it to exit.</summary>
    public async Task<HydraV1OperationResult> StopAsync()
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            if (process == null)
                return HydraV1OperationResult.Ok("not_running");
            // Stopping, set under the lock, tells OnExited that the coming exit is expected, so it
            // does not record Faulted.
            _state = HydraV1VolunteerState.Stopping;
            _reason = "Stopping.";
        }

        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            // If the process lingers past ten seconds the wait throws TimeoutException; the catch
            // only logs it, so cleanup still runs.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("HYDRA", "Stopping the host: " + ex.Message);
        }

        lock (_sync)
        {
            // StartAsync may have stored a new host meanwhile; clearing only the same object
            // leaves that one tracked.
            if (ReferenceEquals(_process, process))
                _process = null;
        }
        process.Dispose();
        SetState(HydraV1VolunteerState.Stopped, "Stopped.");
        return HydraV1OperationResult.Ok("stopped");
    }

    /// <summary>
    /// The host program: the HydraHostPath setting, or else the newest HydraHost build under
    /// stubs/HydraHost/bin of a checkout that holds this program's folder. Null when there is none.
    /// </summary>
    public static string? ResolveHostPath()
    {
        string configured = SettingsService.Instance.Settings.HydraHostPath;
        if (!string.IsNullOrWhiteSpace(configured))
            return File.Exists(configured) ? configured : null;

        string name = OperatingSystem.IsWindows() ? "HydraHost.exe" : "HydraHost";
        // Walks from the program's folder up to the root; the first ancestor holding
        // stubs/HydraHost/bin decides, and if it has no matching file FirstOrDefault gives null.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string bin = Path.Combine(dir.FullName, "stubs", "HydraHost", "bin");
            if (Directory.Exists(bin))
                return Directory.EnumerateFiles(bin, name, SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
        return null;
    }

    private void OnExited(Process process)
    {
        lock (_sync)
        {
            // Ignores exits of a process no longer tracked and exits that StopAsync caused.
            if (!ReferenceEquals(_process, process) || _state == HydraV1VolunteerState.Stopping)
                return;
            _state = HydraV1VolunteerState.Faulted;
            _reason = "The Hydra host exited.";
        }
    }

    private void SetState(HydraV1VolunteerState state, string reason)
    {
        lock (_sync)
        {
            _state = state;
            _reason = reason;
        }
    }
}
