using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MelleVo.Core.Services;

namespace MelleVo.UI.Services
{
    /// <summary>
    /// Runs a view's lifecycle step (its attach body) so that a failure is logged instead of
    /// escaping into the UI thread, with a watchdog: the body's token is cancelled once
    /// <c>timeoutMs</c> has passed, and a step that took longer is logged.
    /// </summary>
    public static class SafeLifecycle
    {
        public static Task Init(string tag, int timeoutMs, Action<CancellationToken> body)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            var watch = Stopwatch.StartNew();
            try
            {
                body(cts.Token);
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("LIFECYCLE", $"{tag} init failed", ex);
            }
            if (watch.ElapsedMilliseconds > timeoutMs)
                LogService.Instance.LogWarning("LIFECYCLE", $"{tag} init took {watch.ElapsedMilliseconds} ms (limit {timeoutMs} ms)");
            return Task.CompletedTask;
        }
    }
}
