using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace MelleVo.Core.Services;

/// <summary>
/// Detects total system RAM and total video (GPU) VRAM for the first-run hardware gate — no extra
/// package dependency; each read uses platform files, the registry or platform tools and falls back to null on failure.
/// </summary>
public static class HardwareProbe
{
    /// <summary>Recommended minimum system RAM (GB).</summary>
    public const double RecommendedRamGb = 8;
    /// <summary>Recommended minimum video RAM (GB).</summary>
    public const double RecommendedVramGb = 4;

    /// <summary>Total physical RAM in GB, or null if it could not be determined.</summary>
    public static double? TotalRamGb()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    {
                        var kb = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                                     .Skip(1).FirstOrDefault();
                        if (double.TryParse(kb, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                            return value / (1024.0 * 1024.0);
                        // Only the first MemTotal line is used; when it does not parse, the GC
                        // fallback below applies.
                        break;
                    }
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                var bytes = Run("sysctl", "-n hw.memsize")?.Trim();
                if (double.TryParse(bytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
                    return b / (1024.0 * 1024.0 * 1024.0);
            }

            // Linux falls through to here when MemTotal is absent or unparsable, and macOS when
            // sysctl fails; other platforms always use this source.
            var info = GC.GetGCMemoryInfo();   // TotalAvailableMemoryBytes = total physical (cross-platform fallback)
            if (info.TotalAvailableMemoryBytes > 0)
                return info.TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0);
        }
        catch { /* undeterminable — caller warn-and-proceed */ }
        return null;
    }

    /// <summary>Video RAM in GB of the strongest adapter found, or null if undeterminable.</summary>
    public static double? TotalVramGb()
    {
        try
        {
            // NVIDIA first — exact total in MiB, every platform where the driver is installed.
            var nvidia = Run("nvidia-smi", "--query-gpu=memory.total --format=csv,noheader,nounits");
            if (!string.IsNullOrWhiteSpace(nvidia))
            {
                // With several GPUs the largest one counts, not the sum; nvidia-smi prints one MiB
                // value per line, so 8192 gives 8 GB.
                var best = 0.0;
                foreach (var line in nvidia.Split('\n'))
                    if (double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mib))
                        best = Math.Max(best, mib / 1024.0);
                // When no line parses, the next source is tried instead of reporting zero.
                if (best > 0) return best;
            }
        }
        catch { /* try the next source */ }

        // Each source has its own try, so a failure in one still lets the later ones run.
        try
        {
            if (OperatingSystem.IsLinux() && Directory.Exists("/sys/class/drm"))
            {
                var best = 0.0;
                // The pattern "card?" matches card0 to card9 and skips connector entries such as
                // card0-HDMI-A-1.
                foreach (var card in Directory.GetDirectories("/sys/class/drm", "card?"))
                {
                    var p = Path.Combine(card, "device", "mem_info_vram_total");
                    if (File.Exists(p) &&
                        double.TryParse(File.ReadAllText(p).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes))
                        best = Math.Max(best, bytes / (1024.0 * 1024.0 * 1024.0));
                }
                if (best > 0) return best;
            }
        }
        catch { /* try the next source */ }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                var best = 0.0;
                using var adapters = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                if (adapters != null)
                    foreach (var sub in adapters.GetSubKeyNames())
                    {
                        using var k = adapters.OpenSubKey(sub);
                        // The value counts only when it is stored as a 64-bit integer; other value
                        // types are skipped.
                        if (k?.GetValue("HardwareInformation.qwMemorySize") is long bytes && bytes > 0)
                            best = Math.Max(best, bytes / (1024.0 * 1024.0 * 1024.0));
                    }
                if (best > 0) return best;
            }
        }
        catch { /* try the next source */ }

        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var report = Run("system_profiler", "SPDisplaysDataType") ?? string.Empty;
                foreach (var line in report.Split('\n'))
                    if (line.IndexOf("VRAM", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // All digits on the line are joined into one number, so "VRAM (Total):
                        // 1536 MB" gives 1536 and then 1.5 GB; a line with "GB" keeps the number
                        // as is.
                        var digits = new string(line.Where(char.IsDigit).ToArray());
                        if (double.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                            return line.IndexOf("GB", StringComparison.OrdinalIgnoreCase) >= 0 ? n : n / 1024.0;
                    }
            }
        }
        catch { /* undeterminable — caller warn-and-proceed */ }
        return null;
    }

    /// <summary>True when either value is determined and below its recommendation.</summary>
    public static bool ShouldWarn(double? ramGb, double? vramGb)
        => (ramGb is { } r && r < RecommendedRamGb) || (vramGb is { } v && v < RecommendedVramGb);

    private static string? Run(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exe, Arguments = args, RedirectStandardOutput = true,
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            });
            if (p is null) return null;
            // After 2.5 seconds the tool and its child processes are stopped and the reading
            // counts as undeterminable, so a hung tool cannot block the first-run check.
            if (!p.WaitForExit(2_500)) { try { p.Kill(entireProcessTree: true); } catch { /* best effort */ } return null; }
            // A nonzero exit code yields null, so an error message is never parsed as a number.
            return p.ExitCode == 0 ? p.StandardOutput.ReadToEnd() : null;
        }
        catch { return null; }
    }
}
