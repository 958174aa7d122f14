namespace MelleVo.Core.Services;

/// <summary>
/// Live version check against the update manifest (<see cref="SettingsService.UpdateManifestUrl"/>).
/// The manifest is the only source: the daemon is not asked, so the result is never dual-key verified.
/// </summary>
public sealed class VersionCheckService
{
    private static readonly Lazy<VersionCheckService> _instance = new(() => new VersionCheckService());
    public static VersionCheckService Instance => _instance.Value;

    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);
    private VersionCheckResult? _last;
    private DateTime _lastCheckedUtc;

    private VersionCheckService() { }

    /// <summary>Reads the manifest; a successful result is reused for a few minutes unless <paramref name="forceRefresh"/>.</summary>
    public async Task<VersionCheckResult> CheckForUpdatesAsync(bool forceRefresh)
    {
        if (!forceRefresh && _last != null && DateTime.UtcNow - _lastCheckedUtc < CacheFor)
            return _last;
        try
        {
            var manifest = await UpdateManifest.LoadAsync();
            var file = manifest.FileForThisPlatform;
            _last = new VersionCheckResult
            {
                Success = true,
                WebsiteCompromised = manifest.WebsiteCompromised,
                SecurityThreatDetected = manifest.SecurityThreatDetected,
                EmergencyDownloadUrl = manifest.EmergencyDownloadUrl,
                LatestWalletVersion = manifest.Version,
                WalletChangelog = manifest.Changelog,
                WalletUpdateAvailable = manifest.IsNewer,
                WalletUpdateMandatory = manifest.IsNewer && manifest.IsMandatory,
                WalletDownloadUrl = file == null ? null : manifest.AddressOf(file).ToString(),
            };
            _lastCheckedUtc = DateTime.UtcNow;
            return _last;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("UPDATE", $"Version check failed: {ex.Message}");
            return new VersionCheckResult { Success = false };
        }
    }
}

/// <summary>What the version check found.</summary>
public sealed class VersionCheckResult
{
    public bool Success { get; init; }
    public bool WebsiteCompromised { get; init; }
    public bool SecurityThreatDetected { get; init; }
    public string? EmergencyDownloadUrl { get; init; }
    /// <summary>Website and daemon agree; always false, the daemon is not asked.</summary>
    public bool DualKeyVerified { get; init; }
    /// <summary>The daemon's answer was used; always false, the daemon is not asked.</summary>
    public bool DaemonSourceOfTruth { get; init; }
    public string? VerificationWarning { get; init; }
    public bool WalletUpdateAvailable { get; init; }
    public bool WalletUpdateMandatory { get; init; }
    public string? LatestWalletVersion { get; init; }
    public string? WalletChangelog { get; init; }
    public string? WalletDownloadUrl { get; init; }
}
