namespace MelleVo.Core.Helpers;

/// <summary>
/// Abstraction platformovo závislej ochrany obrazovky pred zachytením.
/// Override vykoná platformové prepnutie; chyba sa iba zapíše na konzolu.
/// </summary>
public static class PlatformSecureScreen
{
    public static Action<bool> Override;

    /// <summary>
    /// True = secure mode was last requested via Set.
    /// </summary>
    public static bool IsSecureActive { get; private set; }

    public static void Set(bool secure)
    {
        // The flag is updated before calling Override, so it reflects the requested state even
        // when Override is unset or throws; it does not confirm that the platform applied the
        // change.
        IsSecureActive = secure;
        try { Override?.Invoke(secure); }
        catch (Exception ex) { Console.WriteLine($"[SECURE] toggle failed: {ex.Message}"); }
    }
}
