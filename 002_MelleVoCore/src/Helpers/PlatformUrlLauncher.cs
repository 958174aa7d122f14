using System.Diagnostics;

namespace MelleVo.Core.Helpers;

/// <summary>
/// Platform-abstraction pre otvorenie URL v system default prehliadaci.
/// Desktop implementation: ProcessStartInfo { UseShellExecute = true }.
/// </summary>
public static class PlatformUrlLauncher
{
    /// <summary>
    /// Platform-specific action. Null fallback pouzije Process.Start desktop path.
    /// </summary>
    public static Action<string> Override;

    public static void Open(string url)
    {
        // When Override is set it fully replaces the desktop path, and its exceptions are not
        // caught here, unlike the Process.Start fallback.
        if (Override != null) { Override(url); return; }
        try
        {
            // UseShellExecute = true is needed so the OS resolves the URL to the default browser;
            // with false, .NET would try to run it as an executable.
            var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[URL] Failed to open '{url}': {ex.Message}");
        }
    }
}
