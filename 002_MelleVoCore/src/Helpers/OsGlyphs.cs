using System.Runtime.InteropServices;
using MelleVo.Core.Services;

namespace MelleVo.Core.Helpers;

/// <summary>
/// Symbols whose emoji form a platform's fonts may lack: there the plain text form is used, as
/// TransactionDisplayItem does for its hidden-address mark.
/// </summary>
public static class OsGlyphs
{
    private static readonly bool EmojiTofus = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || OperatingSystem.IsAndroid();

    /// <summary>The badge beside a wallet in privacy mode.</summary>
    public static string PrivateBadge => EmojiTofus
        ? LanguageService.Instance.Get("private")
        : "\U0001F6E1 " + LanguageService.Instance.Get("private");
}
