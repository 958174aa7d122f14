using MelleVo.Core.Security;

namespace MelleVo.Core.Services;

/// <summary>
/// The restore dialog's limit: three failed restores, then a wait of <see cref="Lockout"/>.
/// A successful restore clears the count. WalletService.RestoreWalletAsync adds the
/// SeedRecoveryGuard's daily limits on top.
/// </summary>
public class SeedRestoreRateLimiter
{
    private static readonly Lazy<SeedRestoreRateLimiter> _instance = new(() => new SeedRestoreRateLimiter());
    public static SeedRestoreRateLimiter Instance => _instance.Value;

    public const int MaxAttempts = 3;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);

    private readonly object _sync = new();
    private int _failedAttempts;
    private DateTime _lockedUntilUtc = DateTime.MinValue;

    public SeedRestoreRateLimiter()
    {
    }

    /// <summary>False, with the reason, while locked out.</summary>
    public bool CanAttemptRestore(out string message)
    {
        var wait = GetLockoutStatus();
        message = wait > TimeSpan.Zero
            ? $"Too many failed restore attempts. Try again in {SeedRecoveryGuard.Describe(wait)}."
            : "";
        return wait <= TimeSpan.Zero;
    }

    public int GetRemainingAttempts()
    {
        lock (_sync) return GetLockoutStatus() > TimeSpan.Zero ? 0 : MaxAttempts - _failedAttempts;
    }

    /// <summary>Time left of the lockout (zero when not locked); an ended lockout clears the count.</summary>
    public TimeSpan GetLockoutStatus()
    {
        lock (_sync)
        {
            var left = _lockedUntilUtc - DateTime.UtcNow;
            if (left > TimeSpan.Zero) return left;
            if (_lockedUntilUtc != DateTime.MinValue)
            {
                _lockedUntilUtc = DateTime.MinValue;
                _failedAttempts = 0;
            }
            return TimeSpan.Zero;
        }
    }

    public void RecordFailedAttempt()
    {
        lock (_sync)
        {
            if (GetLockoutStatus() > TimeSpan.Zero) return;
            if (++_failedAttempts >= MaxAttempts)
                _lockedUntilUtc = DateTime.UtcNow + Lockout;
        }
    }

    public void RecordSuccessfulRestore()
    {
        lock (_sync)
        {
            _failedAttempts = 0;
            _lockedUntilUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Asks the daemon about a restored address: (known on chain, balance, message). The message
    /// says why when the daemon could not answer ("rate limit" when it refused for load).
    /// </summary>
    public async Task<(bool exists, decimal balance, string? message)> ValidateAddressWithDaemonAsync(string address)
    {
        try
        {
            var (balance, exists) = await DaemonHttpService.Instance.GetBalanceAsync(address);
            return (exists, balance, null);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            return (false, 0m, "Daemon rate limit reached; the address will be checked later.");
        }
        catch (Exception ex)
        {
            return (false, 0m, $"Daemon unreachable: {ex.Message}");
        }
    }
}
