/*
 * Keeps per-endpoint totals in one dictionary behind a lock. Record adds to them after each call,
 * and PrintMetrics takes a formatted snapshot under the lock, then writes it outside the lock so
 * console and file output don't hold up Record.
 */
namespace MelleVo.Core.Services;

/// <summary>Counts the daemon calls by endpoint: calls, failures and time spent.</summary>
public class RpcMetricsService
{
    public static RpcMetricsService Instance { get; } = new();

    private readonly object _sync = new();
    private readonly Dictionary<string, EndpointMetrics> _metrics = new();

    public void Record(string endpoint, bool success, TimeSpan elapsed)
    {
        lock (_sync)
        {
            // An endpoint's first call creates its entry; keys match exactly, case included.
            if (!_metrics.TryGetValue(endpoint, out var m))
                _metrics[endpoint] = m = new EndpointMetrics();
            m.Calls++;
            if (!success) m.Failures++;
            m.Total += elapsed;
        }
    }

    /// <summary>Writes one line an endpoint to the console and the log.</summary>
    public void PrintMetrics()
    {
        List<string> lines;
        lock (_sync)
        {
            // The average is Total over Calls: 450 ms over 3 calls prints avg 150 ms. An entry is
            // only created by a call, so Calls is at least 1.
            lines = _metrics.OrderBy(p => p.Key).Select(p =>
                $"{p.Key}: {p.Value.Calls} calls, {p.Value.Failures} failed, avg {p.Value.Total.TotalMilliseconds / p.Value.Calls:F0} ms").ToList();
        }
        foreach (var line in lines)
        {
            Console.WriteLine("[METRICS] " + line);
            LogService.Instance.LogInfo("METRICS", line);
        }
    }

    private sealed class EndpointMetrics
    {
        public int Calls;
        public int Failures;
        public TimeSpan Total;
    }
}
