using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia.Media;
using SkiaSharp;
using MelleVo.Core.Helpers;
using MelleVo.Core.Services;

namespace MelleVo.UI.Services;

/// <summary>
/// Computes script-aware font fallback for Avalonia: every distinct codepoint
/// the UI and the loaded languages can display is matched against the
/// system's installed fonts (Skia's <see cref="SKFontManager.MatchCharacter"/>)
/// and the covering families become the font-manager fallback list. This is
/// what makes UI-language selection render everywhere — Japanese / Chinese /
/// Arabic glyphs are covered by whichever installed font provides them,
/// regardless of which family the theme declares as primary.
///
/// Two modes (desktop):
///   • fast scan — the English strings plus the <em>saved</em> language, the
///     app symbols and the language catalog names; runs synchronously before
///     the Avalonia app starts so the saved language's glyphs resolve from the
///     very first frame.
///   • full scan — every language string on disk, on a background thread after
///     the window is up; the result is cached to glyph-fallbacks.json in the
///     cache directory, keyed by (schema, app version, symbol set, user-language
///     files, font list), so every later launch uses the full scan instantly.
///
/// Mobile skips the cache and the language files: only the app symbols and
/// the catalog names are scanned, synchronously at startup. A bundled flag
/// font is always registered ahead of the computed list.
/// </summary>
public static class GlyphFallbackService
{
    /// <summary>
    /// App / ecosystem symbols outside the localization sample set.
    /// </summary>
    private const string AppSymbols =
        "⚛✦✧✓✗✕⊘⊕⊗🔥🔒🔓⚷⟨⟩🖂✍\uFE0E𓂃𓃭𓄂🖊ꕥ𝒮𝔁█▬➵𖦏◼🗫🌀⏱\uFE0F💰⚠\uFE0F❌✅⏳🔄📊📍🔐🎯📤📋🧹ℹ\uFE0F🛑⛏\uFE0F🔍💸⛽🔔📥📦🗑\uFE0F➵→←↑↓•★☆♦∞≥≤±×÷√∑∫∂∇ℏΨΦΩ≈…⚡🛡\uFE0Fﾊﾐﾋｰｳｼﾅﾓﾆｻﾜﾂｵﾘｱﾎﾃﾏｹﾒｴｶｷﾑﾕﾗｾﾈｽﾀﾇ";

    /// <summary>The on-disk font-fallback cache schema (bump to invalidate).</summary>
    private const int CacheSchema = 1;

    /// <summary>Computed by <see cref="BuildOptions"/>, consumed by the warmer (ordering-safe).</summary>
    private static string? _pendingFingerprint;

    private static int _warmStarted;

    /// <summary>
    /// Builds the startup <see cref="FontManagerOptions"/> for the application
    /// builder. Always returns options (never throws): a failure here would
    /// otherwise block the entire app from starting.
    /// </summary>
    public static FontManagerOptions BuildOptions()
    {
        string primary = SafeDefaultFamily();
        var fallbacks = new List<FontFallback>();
        try
        {
            var sw = Stopwatch.StartNew();
            bool mobile = IxlazaPlatform.IsMobile;
            // Mobile has an empty fingerprint, which also keeps WarmCacheInBackground from
            // running.
            string fingerprint = mobile ? "" : Fingerprint();
            List<string>? cached = mobile ? null : TryLoadCache(fingerprint);
            string mode;
            List<string> families;

            if (cached != null)
            {
                mode = "cache";
                families = cached;
            }
            else
            {
                var codepoints = new HashSet<int>();
                if (!mobile)
                {
                    LanguageService lang = LanguageService.Instance;
                    foreach (string s in lang.StringsFor("en"))
                        Scan(s, codepoints);
                    string? saved = SavedLanguageCode();
                    // English is already scanned, so it is skipped here to avoid a second pass.
                    if (!string.IsNullOrEmpty(saved) && saved != "en")
                    {
                        foreach (string s in lang.StringsFor(saved))
                            Scan(s, codepoints);
                    }
                }
                Scan(AppSymbols, codepoints);
                foreach ((string _, string native, string english) in LanguageService.Catalog)
                {
                    Scan(english, codepoints);
                    Scan(native, codepoints);
                }
                // The fast scan never swaps in Noto faces; only the background full scan does, so
                // the first launch may list different families than later cached launches.
                families = Resolve(codepoints, primary,
                    upgradeToNoto: false,
                    out _, out _);
                if (!mobile)
                    _pendingFingerprint = fingerprint;
                mode = "fast scan";
            }
            {
                foreach (string family in families)
                    fallbacks.Add(new FontFallback { FontFamily = new FontFamily(family) });
            }
            sw.Stop();
            Console.WriteLine(
                $"[GLYPH-FALLBACK] {mode}: {fallbacks.Count} fallback fonts [{string.Join(", ", families)}] in {sw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[GLYPH-FALLBACK] detection failed ({ex.GetType().Name}: {ex.Message}) — continuing with no extra fallbacks");
        }

        // Runs after the try block, so the flag font is registered even when detection failed or
        // the cache was used.
        InsertFlagFallbacks(fallbacks);

        return new FontManagerOptions
        {
            DefaultFamilyName = primary,
            FontFallbacks = fallbacks,
        };
    }

    /// <summary>
    /// Full-coverage scan. On desktop, rescans every language string on disk
    /// and prefers Noto faces, then caches the result to glyph-fallbacks.json
    /// (rendering picks it up on the next launch). Mobile and already-warm
    /// launches return immediately. Launches a low-priority background thread;
    /// never blocks the UI.
    /// </summary>
    public static void WarmCacheInBackground()
    {
        string? fp = _pendingFingerprint;
        // An empty fingerprint also stops the warmer, so a fingerprint that failed to compute
        // never causes a cache write.
        if (string.IsNullOrEmpty(fp))
            return; // mobile, or the on-disk fallback cache was valid

        // Ensures only one background scan per process, even if called repeatedly.
        if (Interlocked.Exchange(ref _warmStarted, 1) != 0)
            return;

        var thread = new Thread(() =>
        {
            try
            {
                var sw = Stopwatch.StartNew();
                HashSet<int> codepoints = CollectCodepoints();
                string primary = SafeDefaultFamily();
                List<string> families = Resolve(codepoints, primary,
                    upgradeToNoto: true,
                    out int notoUpgrades, out int unresolved);
                // The fingerprint saved is the one taken at startup, so files changed during the
                // scan make the next launch rescan.
                SaveCache(fp, primary, families);
                Console.WriteLine(
                    $"[GLYPH-FALLBACK] full scan cached: {codepoints.Count} codepoints → {families.Count} fonts " +
                    $"({notoUpgrades} upgraded to Noto, unresolved={unresolved}) in {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GLYPH-FALLBACK] background scan failed ({ex.GetType().Name}: {ex.Message})");
            }
        })
        {
            IsBackground = true,
            Name = "glyph-fallback-warm",
            Priority = ThreadPriority.Lowest,
        };
        thread.Start();
    }

    /// <summary>
    /// Resolves codepoints to the minimal covering font-family list. When
    /// <paramref name="upgradeToNoto"/> is set, a Noto face that also covers a
    /// character is preferred over whatever face the system would pick first.
    /// Codepoints no installed font covers are counted in
    /// <paramref name="unresolved"/>.
    /// </summary>
    private static List<string> Resolve(HashSet<int> codepoints, string safeDefault, bool upgradeToNoto,
        out int notoUpgrades, out int unresolved)
    {
        notoUpgrades = 0;
        unresolved = 0;
        var result = new List<string>();
        var picked = new List<SKTypeface>();
        var sorted = codepoints.ToList();
        // Sorting makes the greedy pick order deterministic, so the same inputs give the same
        // family list.
        sorted.Sort();

        SKFontManager fm = SKFontManager.Default;
        List<SKTypeface>? notoFaces = null;
        var seenFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The default family is excluded from the result because it is already the primary font.
        if (!string.IsNullOrWhiteSpace(safeDefault))
            seenFamilies.Add(safeDefault);

        foreach (int cp in sorted)
        {
            bool covered = false;
            // Greedy cover: a codepoint already drawable by a picked face adds no new family.
            for (int i = 0; i < picked.Count; i++)
            {
                if (picked[i].ContainsGlyph(cp))
                {
                    covered = true;
                    break;
                }
            }
            if (covered)
                continue;

            SKTypeface? face = fm.MatchCharacter(cp);
            if (face == null)
            {
                unresolved++;
                continue;
            }

            // When no Noto face covers the codepoint, the system's match is kept.
            if (upgradeToNoto && !face.FamilyName.StartsWith("Noto", StringComparison.OrdinalIgnoreCase))
            {
                notoFaces ??= LoadNotoFaces(fm);
                for (int i = 0; i < notoFaces.Count; i++)
                {
                    if (notoFaces[i].ContainsGlyph(cp))
                    {
                        face = notoFaces[i];
                        notoUpgrades++;
                        break;
                    }
                }
            }

            picked.Add(face);
            if (seenFamilies.Add(face.FamilyName))
                result.Add(face.FamilyName);
        }

        return result;
    }

    /// <summary>
    /// Everything the cached stack depends on: cache schema, app version, the
    /// app-symbol set, every user-language file's name + size + last-write
    /// ticks, and the system font list.
    /// </summary>
    private static string Fingerprint()
    {
        var sb = new StringBuilder();
        sb.Append("schema=").Append(CacheSchema).Append('\n');
        sb.Append("app=").Append(typeof(GlyphFallbackService).Assembly.GetName().Version).Append('\n');
        // Only the length of the symbol set is hashed, so editing symbols without changing the
        // count keeps the old cache.
        sb.Append("symbols=").Append(AppSymbols.Length).Append('\n');
        try
        {
            // Every JSON file in this directory counts; sorting ordinally keeps the hash
            // independent of directory listing order.
            string langDir = LanguageService.GetLogFilePath();
            if (!string.IsNullOrEmpty(langDir) && Directory.Exists(langDir))
            {
                foreach (string file in Directory.GetFiles(langDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                {
                    var info = new FileInfo(file);
                    sb.Append(info.Name).Append(':')
                      .Append(info.Length).Append(':')
                      .Append(info.LastWriteTimeUtc.Ticks).Append('\n');
                }
            }
        }
        catch
        {
        }
        try
        {
            SKFontManager fm = SKFontManager.Default;
            int count = fm.FontFamilyCount;
            sb.Append("families=").Append(count).Append('\n');
            for (int i = 0; i < count; i++)
            {
                sb.Append(fm.GetFamilyName(i)).Append('\n');
            }
        }
        catch
        {
        }
        // Hex SHA-256 of the description, 64 characters, compared exactly against the cached
        // value.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string CachePath()
    {
        string dir = CrossPlatformFileSystemService.Instance.GetCachePath();
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "glyph-fallbacks.json");
    }

    private sealed class CacheFile
    {
        public int Schema { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Default { get; set; } = "";
        public List<string> Families { get; set; } = new();
    }

    /// <summary>Loads a cached family list when present and fingerprint-valid; otherwise null.</summary>
    private static List<string>? TryLoadCache(string fingerprint)
    {
        try
        {
            string path = CachePath();
            if (!File.Exists(path))
                return null;
            var file = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path));
            if (file == null || file.Schema != CacheSchema || file.Fingerprint != fingerprint)
                return null;
            // Bounds on count and name length keep a damaged file from feeding bad family names to
            // the font manager.
            if (file.Families.Count > 64 || file.Families.Any(f => string.IsNullOrWhiteSpace(f) || f.Length > 128))
                return null; // defensive: a corrupt cache must not brick startup
            return file.Families;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveCache(string fingerprint, string safeDefault, List<string> families)
    {
        try
        {
            string path = CachePath();
            // Written to a temp file and then moved over, so a crash mid-write never leaves a
            // truncated cache in place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new CacheFile
            {
                Schema = CacheSchema,
                Fingerprint = fingerprint,
                Default = safeDefault,
                Families = families,
            }));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GLYPH-FALLBACK] cache not written ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// The Language code persisted in user_settings.json, or null. Read
    /// directly (SettingsService's singleton initializes at ServiceLocator
    /// configure, and the fast scan must not depend on DI), with strict
    /// allowlist validation — the value is used to select files.
    /// </summary>
    private static string? SavedLanguageCode()
    {
        try
        {
            string path = Path.Combine(CrossPlatformFileSystemService.Instance.GetAppDataPath(), "user_settings.json");
            if (!File.Exists(path))
                return null;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name.Equals("Language", StringComparison.OrdinalIgnoreCase) &&
                    prop.Value.ValueKind == JsonValueKind.String)
                {
                    string? code = prop.Value.GetString();
                    // Codes longer than 8 or containing anything beyond letters, digits, '-' and
                    // '_' are rejected, so the value cannot form a path.
                    return code != null && code.Length <= 8 && code.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                        ? code
                        : null;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Registers the bundled Noto Color Emoji Flags font ahead of the computed
    /// stack for the regional-indicator range (U+1F1E6..U+1F1FF) and the globe
    /// emoji (U+1F30D..U+1F310). If it cannot be registered, flags may fall
    /// back to letter pairs.
    /// </summary>
    private static void InsertFlagFallbacks(List<FontFallback> fallbacks)
    {
        try
        {
            // Avares URI: Avalonia shares one FontManager across every root
            // view — a relative URI resolves against a random window's
            // BaseUri and crashes ("No embedded font with key
            // .../NotoColorEmoji.ttf").
            var emoji = new FontFamily("avares://MelleVo.UI/Assets/Fonts#Noto Color Emoji Flags");
            // Index 0 and 1 put the flag ranges ahead of every computed family, so flags never
            // resolve to a system font first.
            fallbacks.Insert(0, new FontFallback { FontFamily = emoji, UnicodeRange = new UnicodeRange(0x1F1E6, 0x1F1FF) });
            fallbacks.Insert(1, new FontFallback { FontFamily = emoji, UnicodeRange = new UnicodeRange(0x1F30D, 0x1F310) });
            Console.WriteLine("[GLYPH-FALLBACK] bundled Noto Color Emoji Flags registered for U+1F1E6..U+1F1FF + U+1F30D..U+1F310");
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[GLYPH-FALLBACK] bundled flag font unavailable ({ex.GetType().Name}) — flags may fall back to letter pairs");
        }
    }

    private static string SafeDefaultFamily()
    {
        try
        {
            using SKTypeface? typeface = SKTypeface.Default;
            string? family = typeface?.FamilyName;
            if (!string.IsNullOrWhiteSpace(family))
                return family;
        }
        catch
        {
        }
        // Used when Skia reports no default family, so callers always get a non-empty name.
        return "sans-serif";
    }

    /// <summary>All installed Noto* families loaded as typefaces (full scan only).</summary>
    private static List<SKTypeface> LoadNotoFaces(SKFontManager fm)
    {
        var notoFaces = new List<SKTypeface>();
        try
        {
            int count = fm.FontFamilyCount;
            for (int i = 0; i < count; i++)
            {
                string? name = fm.GetFamilyName(i);
                if (string.IsNullOrEmpty(name) || !name.StartsWith("Noto", StringComparison.OrdinalIgnoreCase))
                    continue;
                // One typeface per family, the family's default style only.
                SKTypeface? face = SKTypeface.FromFamilyName(name);
                if (face != null)
                    notoFaces.Add(face);
            }
        }
        catch
        {
        }
        return notoFaces;
    }

    /// <summary>Full-scan codepoint set: every language string on disk + app symbols + catalog names.</summary>
    private static HashSet<int> CollectCodepoints()
    {
        var set = new HashSet<int>();
        if (!IxlazaPlatform.IsMobile)
        {
            LanguageService lang = LanguageService.Instance;
            foreach (string s in lang.AllStringsFromDisk())
                Scan(s, set);
        }

        Scan(AppSymbols, set);
        foreach ((string _, string native, string english) in LanguageService.Catalog)
        {
            Scan(english, set);
            Scan(native, set);
        }
        return set;
    }

    private static void Scan(string s, HashSet<int> set)
    {
        if (string.IsNullOrEmpty(s))
            return;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            int cp;
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                cp = char.ConvertToUtf32(c, s[i + 1]);
                i++;
            }
            else if (char.IsSurrogate(c))
            {
                // Unpaired surrogates cannot form a codepoint and are dropped.
                continue;
            }
            else
            {
                cp = c;
            }

            // ASCII is skipped on the assumption that the primary font covers it.
            if (cp >= 0x80)
                set.Add(cp);
        }
    }
}
