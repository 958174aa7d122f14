/*
 * Points the update services at a local copy of the update site through
 * MELLEVO_UPDATE_MANIFEST_URL and checks both ends. VersionCheckService and UpdateService must
 * agree on the offered version and the download must land byte for byte in the Downloads folder,
 * while a package altered after its manifest was written must be refused and removed. ManifestAt
 * sets the variable and returns a Restore that clears it, so each test's using declaration undoes
 * it even when an assertion fails.
 */
using MelleVo.Core.Services;
using Xunit;

namespace MelleVo.Tests.Start;

public class UpdateServiceTests
{
    /// <summary>
    /// The served update site: a manifest plus the package it describes.
    /// </summary>
    private static string StandIn => Path.Combine(RepositoryPaths.Root, "stubs", "UpdateServer");

    private static string DownloadsFile(string version) =>
        Path.Combine(TestEnvironment.Root, "Downloads", UpdateService.GetDownloadFilename(version));

    [Fact]
    public async Task StandInManifest_OffersTheNewVersion_AndItsDownloadLandsInDownloads()
    {
        using var server = new StaticFileServer(StandIn);
        using var _ = ManifestAt(server);

        var check = await VersionCheckService.Instance.CheckForUpdatesAsync(true);
        Assert.True(check.Success);
        Assert.True(check.WalletUpdateAvailable);
        Assert.False(check.WalletUpdateMandatory || check.DualKeyVerified || check.WebsiteCompromised);

        var update = await UpdateService.Instance.CheckForUpdatesAsync();
        Assert.True(update.UpdateAvailable);
        string version = update.LatestVersion!.Version;
        Assert.Equal(check.LatestWalletVersion, version);

        double lastProgress = 0;
        string? path = await UpdateService.Instance.DownloadToDownloadsAsync(version, p => lastProgress = p);
        Assert.Equal(DownloadsFile(version), path);
        Assert.Equal(File.ReadAllBytes(Path.Combine(StandIn, Path.GetFileName(path!))), File.ReadAllBytes(path!));
        // The progress callback's last report must be 100 once the download completes.
        Assert.Equal(100, lastProgress);
        File.Delete(path!);
    }

    [Fact]
    public async Task Download_WhoseSha256DiffersFromTheManifest_IsDeletedAndRefused()
    {
        // A copy of the stand-in whose package was changed after the manifest was written.
        string folder = Path.Combine(TestEnvironment.Root, "update-site-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(StandIn))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        string package = Directory.GetFiles(folder, "*.zip").Single();
        // Appending text changes the package's SHA-256 while the copied manifest still holds the
        // old hash.
        File.AppendAllText(package, "tampered");

        using var server = new StaticFileServer(folder);
        using var _ = ManifestAt(server);
        var update = await UpdateService.Instance.CheckForUpdatesAsync();
        string version = update.LatestVersion!.Version;

        // Null means the download was refused, and no file for that version may stay in Downloads.
        Assert.Null(await UpdateService.Instance.DownloadToDownloadsAsync(version, _ => { }));
        Assert.False(File.Exists(DownloadsFile(version)));
    }

    private static IDisposable ManifestAt(StaticFileServer server)
    {
        Environment.SetEnvironmentVariable("MELLEVO_UPDATE_MANIFEST_URL", server.Url + "manifest.json");
        return new Restore(() => Environment.SetEnvironmentVariable("MELLEVO_UPDATE_MANIFEST_URL", null));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
