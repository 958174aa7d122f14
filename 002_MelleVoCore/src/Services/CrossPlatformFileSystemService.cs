/*
 * Each path getter builds its folder under a platform base folder and passes it through Ensure, so
 * a caller can write into the returned path straight away. The nested getters call their parent
 * getter, so the parent folder is created too. Repeated calls are harmless because creating an
 * existing folder does nothing.
 */
using MelleVo.Core.Interfaces;

namespace MelleVo.Core.Services;

/// <summary>
/// Where MelleVo keeps its files: <c>ApplicationData/MelleVo</c> for wallets, settings, history and
/// logs; <c>LocalApplicationData/MelleVo</c> for caches. Every folder is created on first use.
/// </summary>
public sealed class CrossPlatformFileSystemService : IFileSystemService
{
    public static CrossPlatformFileSystemService Instance { get; } = new();

    private const string AppFolder = "MelleVo";

    public string GetAppDataPath() => Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), AppFolder));

    public string GetLocalAppDataPath() => Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppFolder));

    public string GetLogsPath() => Ensure(Path.Combine(GetAppDataPath(), "logs"));

    public string GetWalletDataPath() => Ensure(Path.Combine(GetAppDataPath(), "wallets"));

    public string GetBlockchainDataPath() => Ensure(Path.Combine(GetLocalAppDataPath(), "blockchain"));

    public string GetCachePath() => Ensure(Path.Combine(GetLocalAppDataPath(), "cache"));

    public string GetTempPath() => Ensure(Path.Combine(Path.GetTempPath(), AppFolder));

    /// <summary>
    /// Environment.ProcessPath can be null; the fallback joins the base directory with the app
    /// domain's friendly name.
    /// </summary>
    public string GetExecutablePath() => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);

    public string GetExecutableDirectory() => AppContext.BaseDirectory;

    public void EnsureDirectoryExists(string path) => Directory.CreateDirectory(path);

    public string GetSafeFileName(string unsafeName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character not allowed in a file name becomes an underscore, so the length never
        // changes; "a/b" gives "a_b" on every platform.
        return new string(unsafeName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
