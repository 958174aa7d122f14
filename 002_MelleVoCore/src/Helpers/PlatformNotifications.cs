namespace MelleVo.Core.Helpers;

/// <summary>
/// Abstraction za in-app / system notifikacie (raw string title+body, bez platform tipov v Core).
/// Kym Show nie je priradene, TryShow je tichy no-op.
/// </summary>
public static class PlatformNotifications
{
    /// <summary>
    /// Platformova akcia na zobrazenie notifikacie (title, body).
    /// </summary>
    public static Action<string, string> Show { get; set; }

    /// <summary>
    /// Bezpecne odosle notifikaciu — ak Show nie je zaregistrovane alebo zlyha, nic sa nestane.
    /// </summary>
    public static void TryShow(string title, string body)
    {
        // Show is read once here, so a handler replaced between the null check and the call cannot
        // cause a null invoke; any exception from the handler is swallowed so the caller
        // continues.
        try { Show?.Invoke(title, body); }
        catch { /* swallow — notifikacia neblokuje caller */ }
    }
}
