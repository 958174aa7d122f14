using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelleVo.Core.Services;

/// <summary>
/// The user's settings: one flat JSON object in <c>&lt;AppData&gt;/user_settings.json</c>.
/// </summary>
public sealed class AppSettings
{
    public string? Language { get; set; } = "en";
    public bool QuantumParticleMode { get; set; }
    public bool AIEnabled { get; set; } = true;
    public bool AutoSendTranscription { get; set; }
    public bool AIChatPinned { get; set; }
    public double ChatWindowWidth { get; set; } = 900;
    public double ChatWindowHeight { get; set; } = 700;

    // Addresses of outside servers; MELLEVO_DAEMON_URL and the like override them.
    public string DaemonUrl { get; set; } = "http://127.0.0.1:18650";
    public string AIEndpoint { get; set; } = "http://127.0.0.1:18651/v1/chat/completions";
    public string UpdateManifestUrl { get; set; } = "http://127.0.0.1:18652/manifest.json";

    // The start: minutes without mouse or keyboard activity after which the wallet locks.
    public double IdleLockMinutes { get; set; } = 10;

    // Wallet engine: the wallet the pages show and send from.
    public string? SelectedAddress { get; set; }

    // UI foundation: the theme flags ThemeService restores at start.
    public bool IsQuantumBlueEnabled { get; set; } = true;
    public bool IsCrimsonDominionEnabled { get; set; }
    public bool IsGlassmorphismEnabled { get; set; }
    public bool IsChromeEnabled { get; set; }

    // Mining console: the Hydra host program (empty: the stand-in's build in a dev checkout) and the user's consent to run it.
    public string HydraHostPath { get; set; } = "";
    public bool HydraConsent { get; set; }
}

/// <summary>
/// Loads and saves <see cref="AppSettings"/>. A server address setting is overridden by the
/// environment variable of the same name in upper case with a MELLEVO_ prefix
/// (DaemonUrl → MELLEVO_DAEMON_URL), for tests and tries.
/// </summary>
public sealed class SettingsService
{
    private static readonly Lazy<SettingsService> _instance = new(() => new SettingsService());
    public static SettingsService Instance => _instance.Value;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();

    public SettingsService()
    {
        Settings = Load();
    }

    public AppSettings Settings { get; }

    public string SettingsFilePath => Path.Combine(CrossPlatformFileSystemService.Instance.GetAppDataPath(), "user_settings.json");

    public string? Language
    {
        get => Settings.Language;
        set { Settings.Language = value; SaveSettings(); }
    }

    public bool QuantumParticleMode
    {
        get => Settings.QuantumParticleMode;
        set { Settings.QuantumParticleMode = value; SaveSettings(); }
    }

    public string DaemonUrl => Overridden(nameof(AppSettings.DaemonUrl), Settings.DaemonUrl);
    public string AIEndpoint => Overridden(nameof(AppSettings.AIEndpoint), Settings.AIEndpoint);
    public string UpdateManifestUrl => Overridden(nameof(AppSettings.UpdateManifestUrl), Settings.UpdateManifestUrl);

    public void SaveSettings()
    {
        lock (_gate)
        {
            string tmp = SettingsFilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Settings, JsonOptions));
            File.Move(tmp, SettingsFilePath, overwrite: true);
        }
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("SETTINGS", "Settings file unreadable, defaults used", ex);
        }
        return new AppSettings();
    }

    private static string Overridden(string settingName, string value)
    {
        string variable = "MELLEVO_" + Regex.Replace(settingName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToUpperInvariant();
        string? fromEnvironment = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(fromEnvironment) ? value : fromEnvironment;
    }
}
