/*
 * Appends each entry as text to one log file under the logs folder. The four public methods differ
 * only in level and pass to Write, which builds the line, adds any exception text after it, and
 * appends under a lock so lines from different threads don't interleave. Any failure while
 * building the path or writing is swallowed.
 */
namespace MelleVo.Core.Services;

/// <summary>
/// Application log: one line an entry in <c>&lt;AppData&gt;/logs/mellevo.log</c>. Logging never throws.
/// </summary>
public sealed class LogService
{
    public static LogService Instance { get; } = new();

    private readonly object _gate = new();

    public string LogFilePath => Path.Combine(CrossPlatformFileSystemService.Instance.GetLogsPath(), "mellevo.log");

    public void LogInfo(string category, string message) => Write(ErrorLevel.Info, category, message, null);

    public void LogWarning(string category, string message) => Write(ErrorLevel.Warning, category, message, null);

    public void LogError(string category, string message, Exception? exception = null) => Write(ErrorLevel.Error, category, message, exception);

    public void LogCrash(string source, Exception exception) => Write(ErrorLevel.Critical, source, "Unhandled exception", exception);

    private void Write(ErrorLevel level, string category, string message, Exception? exception)
    {
        try
        {
            // The O format gives an ISO 8601 UTC time that sorts in time order as text.
            string line = $"{DateTime.UtcNow:O} [{level}] [{category}] {message}";
            // Exception.ToString adds the type, message and stack trace, so such an entry spans
            // several lines.
            if (exception != null) line += Environment.NewLine + exception;
            lock (_gate)
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
        }
        catch
        {
            // A log that can't be written must not take the wallet down.
        }
    }
}
