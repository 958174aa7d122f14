namespace MelleVo.Core.Interfaces;

/// <summary>
/// Cross-platform file system operations interface
/// </summary>
public interface IFileSystemService
{
    /// <summary>
    /// Gets the application data directory path
    /// </summary>
    string GetAppDataPath();
    
    /// <summary>
    /// Gets the application local data directory path
    /// </summary>
    string GetLocalAppDataPath();
    
    /// <summary>
    /// Gets the logs directory path
    /// </summary>
    string GetLogsPath();
    
    /// <summary>
    /// Gets the wallet data directory path
    /// </summary>
    string GetWalletDataPath();
    
    /// <summary>
    /// Gets the blockchain data directory path
    /// </summary>
    string GetBlockchainDataPath();
    
    /// <summary>
    /// Gets the cache directory path
    /// </summary>
    string GetCachePath();
    
    /// <summary>
    /// Gets the temporary directory path
    /// </summary>
    string GetTempPath();
    
    /// <summary>
    /// Gets the executable path
    /// </summary>
    string GetExecutablePath();
    
    /// <summary>
    /// Gets the directory containing the executable
    /// </summary>
    string GetExecutableDirectory();
    
    /// <summary>
    /// Ensures a directory exists
    /// </summary>
    void EnsureDirectoryExists(string path);
    
    /// <summary>
    /// Gets a safe filename by removing invalid characters
    /// </summary>
    string GetSafeFileName(string unsafeName);
}
