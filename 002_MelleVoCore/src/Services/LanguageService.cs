using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace MelleVo.Core.Services;

/// <summary>
/// Translated strings. Each language is a flat <c>key → text</c> JSON file (<c>{0}</c> placeholders)
/// embedded in the MelleVo.UI assembly as <c>MelleVo.UI.Strings.&lt;code&gt;.json</c>; a file of the
/// same name in the user's language folder (<see cref="GetLogFilePath"/>) adds to or overrides it.
/// English fills every key a language lacks; a key missing everywhere reads as <c>[key]</c>.
/// </summary>
public sealed class LanguageService
{
    private const string Fallback = "en";
    private const string ResourcePrefix = "MelleVo.UI.Strings.";

    private static readonly Lazy<LanguageService> _instance = new(() => new LanguageService());
    public static LanguageService Instance => _instance.Value;

    private static Assembly? _resourceAssembly;

    /// <summary>Languages offered to the user: code, native name, flag.</summary>
    public static IReadOnlyList<(string Code, string Name, string Flag)> Catalog { get; } = new[]
    {
        ("en", "English", "🇬🇧"),
        ("sk", "Slovenčina", "🇸🇰"),
    };

    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);

    public string CurrentLanguage { get; private set; } = Fallback;

    /// <summary>Raised with the new language code.</summary>
    public event Action<string>? OnLanguageChanged;

    /// <summary>The assembly whose embedded Strings/*.json hold the translations (MelleVo.UI).</summary>
    public static void SetResourceAssembly(Assembly assembly) => _resourceAssembly = assembly;

    /// <summary>The user's language folder: extra or corrected translations as &lt;code&gt;.json.</summary>
    public static string GetLogFilePath() =>
        Path.Combine(CrossPlatformFileSystemService.Instance.GetAppDataPath(), "languages");

    public string Get(string key) =>
        Table(CurrentLanguage).TryGetValue(key, out var text) || Table(Fallback).TryGetValue(key, out text)
            ? text
            : $"[{key}]";

    public string Get(string key, params object[] args)
    {
        string format = Get(key);
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return format; }
    }

    /// <summary>Switches language, saves the choice and tells listeners; false for an unknown code.</summary>
    public bool SetLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || Table(code).Count == 0) return false;
        if (string.Equals(code, CurrentLanguage, StringComparison.OrdinalIgnoreCase)) return true;
        CurrentLanguage = code;
        try { SettingsService.Instance.Language = code; }
        catch (Exception ex) { LogService.Instance.LogError("LANG", "Language choice not saved", ex); }
        OnLanguageChanged?.Invoke(code);
        return true;
    }

    public IEnumerable<string> AllKeys() => Table(Fallback).Keys.Union(Table(CurrentLanguage).Keys).ToList();

    public IEnumerable<(string code, string displayName)> GetAvailableLanguages()
    {
        var list = Catalog.Select(c => (c.Code, c.Name)).ToList();
        foreach (string code in DiskLanguageCodes())
            if (!list.Any(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)))
                list.Add((code, code));
        return list;
    }

    public IEnumerable<string> StringsFor(string code) => Table(code).Values;

    /// <summary>Every string of every language there is, embedded or on disk.</summary>
    public IEnumerable<string> AllStringsFromDisk() =>
        GetAvailableLanguages().SelectMany(l => Table(l.code).Values).ToList();

    /// <summary>Loads every language off the UI thread, so a later switch is instant.</summary>
    public void BeginBackgroundPrewarm() =>
        Task.Run(() => { foreach (var (code, _) in GetAvailableLanguages()) Table(code); });

    private IReadOnlyDictionary<string, string> Table(string code) => _tables.GetOrAdd(code, Load);

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var stream = ResourceAssembly()?.GetManifestResourceStream(ResourcePrefix + code + ".json");
            if (stream != null) Merge(table, JsonSerializer.Deserialize<Dictionary<string, string>>(stream));

            string onDisk = Path.Combine(GetLogFilePath(), code + ".json");
            if (File.Exists(onDisk)) Merge(table, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(onDisk)));
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("LANG", $"Language '{code}' could not be read", ex);
        }
        return table;
    }

    private static void Merge(Dictionary<string, string> into, Dictionary<string, string>? from)
    {
        if (from == null) return;
        foreach (var (key, text) in from) into[key] = text;
    }

    private static IEnumerable<string> DiskLanguageCodes()
    {
        string dir = GetLogFilePath();
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f)!)
            : Enumerable.Empty<string>();
    }

    /// <summary>The UI assembly, also before <see cref="SetResourceAssembly"/> runs (the glyph scan at start-up).</summary>
    private static Assembly? ResourceAssembly()
    {
        if (_resourceAssembly != null) return _resourceAssembly;
        try { return Assembly.Load("MelleVo.UI"); }
        catch { return null; }
    }
}
