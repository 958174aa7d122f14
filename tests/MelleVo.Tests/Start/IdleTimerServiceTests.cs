/*
 * Runs the shared IdleTimerService with the idle lock cut to 0.4 seconds and counts
 * OnIdleLockTriggered events. The setting is changed and the handler attached before Initialize is
 * called; the finally block detaches the handler, restores the saved minutes, locks the service
 * and reloads its settings, so the singleton is left locked with the saved setting.
 */
using MelleVo.Core.Services;
using Xunit;

namespace MelleVo.Tests.Start;

public class IdleTimerServiceTests
{
    private const double IdleMinutes = 0.4 / 60; // 0.4 s

    [Fact]
    public async Task LocksOnceAfterTheIdleTime_ActivityPostponesIt_NotWhileLocked()
    {
        var idle = IdleTimerService.Instance;
        int locks = 0;
        // Interlocked keeps the count right if the event is raised on another thread.
        void OnLock() => Interlocked.Increment(ref locks);
        double saved = SettingsService.Instance.Settings.IdleLockMinutes;
        SettingsService.Instance.Settings.IdleLockMinutes = IdleMinutes;
        idle.OnIdleLockTriggered += OnLock;
        try
        {
            idle.Initialize();
            idle.SetLocked(false);

            // Activity every 100 ms for a second keeps the wallet open.
            for (int i = 0; i < 10; i++)
            {
                // Each 100 ms pause is shorter than the 0.4 s limit, so the ten resets leave no
                // lock.
                await Task.Delay(100);
                idle.ResetIdleTimer();
            }
            Assert.Equal(0, locks);

            // Then quiet: one lock, and no second one for the same idle stretch.
            await WaitUntil(() => locks > 0, TimeSpan.FromSeconds(3));
            // A further second is more than two more 0.4 s spans, yet the count must stay at one
            // for this quiet stretch.
            await Task.Delay(1000);
            Assert.Equal(1, locks);

            // Locked: idling raises nothing; unlocking starts a fresh count.
            idle.SetLocked(true);
            // A reset while locked must not start a count that fires.
            idle.ResetIdleTimer();
            await Task.Delay(1000);
            Assert.Equal(1, locks);
            idle.SetLocked(false);
            // No activity is needed after unlocking for the second lock to come.
            await WaitUntil(() => locks > 1, TimeSpan.FromSeconds(3));
            Assert.Equal(2, locks);
        }
        finally
        {
            idle.OnIdleLockTriggered -= OnLock;
            SettingsService.Instance.Settings.IdleLockMinutes = saved;
            idle.SetLocked(true);
            idle.LoadSettings();
        }
    }

    private static async Task WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        // Returns quietly on timeout; the assertion that follows reports the failure.
        while (!condition() && DateTime.UtcNow < until)
            await Task.Delay(20);
    }
}
