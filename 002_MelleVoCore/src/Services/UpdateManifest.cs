using System.Net.Http.Json;
using System.Text.Json;

namespace MelleVo.Core.Services;

/// <summary>
/// The update manifest at <see cref="SettingsService.UpdateManifestUrl"/>, read by
/// <see cref="VersionCheckService"/> and <see cref="UpdateService"/>:
/// <c>{ "version", "minimumVersion", "changelog", "files": { "&lt;platform&gt;": { "file", "sha256" } },
/// "websiteCompromised", "securityThreatDetected", "emergencyDownloadUrl" }</c>. A file is named relative
/// to the manifest's address (or in full); the platform is <see cref="UpdateService.GetPlatformName"/>.
/// </summary>
internal sealed class UpdateManifest
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public string Version { get; set; } = "";
    public string? MinimumVersion { get; set; }
    public string Changelog { get; set; } = "";
    public Dictionary<string, UpdateManifestFile> Files { get; set; } = new();
    public bool WebsiteCompromised { get; set; }
    public bool SecurityThreatDetected { get; set; }
    public string? EmergencyDownloadUrl { get; set; }

    /// <summary>Where the manifest was read from; files are named relative to it.</summary>
    public Uri Source { get; private set; } = null!;

    /// <summary>The running version: the MelleVo assemblies' version.</summary>
    public static Version CurrentVersion => Normalize(typeof(UpdateManifest).Assembly.GetName().Version!);

    public bool IsNewer => Parse(Version) is { } latest && latest > CurrentVersion;

    /// <summary>The running version is below the minimum the manifest still supports.</summary>
    public bool IsMandatory => Parse(MinimumVersion) is { } minimum && CurrentVersion < minimum;

    /// <summary>This platform's file, or null when the manifest has none.</summary>
    public UpdateManifestFile? FileForThisPlatform =>
        Files.TryGetValue(UpdateService.GetPlatformName(), out var file) ? file : null;

    public Uri AddressOf(UpdateManifestFile file) => new(Source, file.File);

    public static async Task<UpdateManifest> LoadAsync()
    {
        var source = new Uri(SettingsService.Instance.UpdateManifestUrl);
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(source, JsonOptions)
            ?? throw new InvalidDataException("Empty update manifest");
        manifest.Source = source;
        return manifest;
    }

    private static Version? Parse(string? text) =>
        System.Version.TryParse(text, out var version) ? Normalize(version) : null;

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}

/// <summary>One platform's download in the update manifest.</summary>
internal sealed class UpdateManifestFile
{
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
