namespace MelleVo.Core.Services;

/// <summary>Whether any wallet is in privacy mode, as the privacy settings last applied it.</summary>
public class PrivacyModeService
{
    private static readonly Lazy<PrivacyModeService> _instance = new(() => new PrivacyModeService());
    public static PrivacyModeService Instance => _instance.Value;

    /// <summary>Public for the DI container; the code uses <see cref="Instance"/>.</summary>
    public PrivacyModeService()
    {
    }

    public bool IsEnabled { get; private set; }

    public void SetEnabled(bool enabled) => IsEnabled = enabled;
}
