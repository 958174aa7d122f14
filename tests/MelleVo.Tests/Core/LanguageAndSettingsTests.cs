/*
 * Tests the language service and the settings store on the real shared data folder: switching
 * language, falling back to English, filling placeholders, checking that English has every string
 * key the source code reads, and checking that settings survive a save, survive a broken file and
 * give way to an environment variable. LanguageService.Instance and SettingsService.Instance are
 * changed in place, so each test puts back what it changed in a finally block. A fresh
 * SettingsService is built wherever a test must see what was stored rather than what the singleton
 * holds in memory.
 */
using System.Text.RegularExpressions;
using MelleVo.Core.Services;
using MelleVo.Tests.Start;
using Xunit;

namespace MelleVo.Tests.Core;

public class LanguageAndSettingsTests
{
    [Fact]
    public void LanguageService_SwitchesToSlovak_FallsBackToEnglishAndFormatsPlaceholders()
    {
        var lang = LanguageService.Instance;
        // English is set first so that the two captured strings are English whatever an earlier
        // test left behind.
        lang.SetLanguage("en");
        string englishUnlock = lang.Get("unlock_button");
        string englishUsbTitle = lang.Get("usbexp_window_title");
        try
        {
            Assert.False(lang.SetLanguage("xx"));
            Assert.True(lang.SetLanguage("sk"));
            Assert.Equal("sk", lang.CurrentLanguage);
            // A new SettingsService also reports "sk", so the choice went into the stored settings
            // and not only into the language service.
            Assert.Equal("sk", new SettingsService().Settings.Language);

            // Slovak has the unlock button but not the USB export dialog: English fills that in.
            Assert.NotEqual(englishUnlock, lang.Get("unlock_button"));
            Assert.Equal(englishUsbTitle, lang.Get("usbexp_window_title"));
            Assert.Equal("Nesprávne heslo. Zostávajúce pokusy: 2.", lang.Get("unlock_err_incorrect_attempts", 2));
            // A key that no language has comes back as its name in brackets; the next test uses
            // that form to find missing keys.
            Assert.Equal("[no_such_key]", lang.Get("no_such_key"));
        }
        finally
        {
            lang.SetLanguage("en");
        }
    }

    [Fact]
    public void EnglishStrings_HoldEveryKeyTheCodeReads()
    {
        // Group 1 takes the key of a .Get("key") call, group 2 the key after Translate or
        // LocalizedBinding, with or without Key=, and group 3 the key of L.key; for example
        // "Translate Key=unlock_button" gives unlock_button in group 2.
        var pattern = new Regex(@"\.Get\(""([a-z0-9_]+)""|(?:Translate|LocalizedBinding) (?:Key=)?([a-z0-9_]+)|L\.([a-z0-9_]+)");
        var keys = new SortedSet<string>();
        // Only the repository root's folders whose names start with 00 are scanned, and within
        // them only .cs and .axaml files outside obj and bin.
        foreach (string dir in Directory.GetDirectories(RepositoryPaths.Root, "00*"))
        foreach (string file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
        {
            if (!(file.EndsWith(".cs") || file.EndsWith(".axaml"))) continue;
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") ||
                file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")) continue;
            foreach (string line in File.ReadLines(file))
            {
                string code = line.TrimStart();
                // Lines that begin as comments are skipped, so a key named only in a comment or
                // doc block is not required in en.json.
                if (code.StartsWith("//") || code.StartsWith("*") || code.StartsWith("/*") || code.StartsWith("<!--")) continue;
                foreach (Match m in pattern.Matches(code))
                    keys.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            }
        }

        var lang = LanguageService.Instance;
        lang.SetLanguage("en");
        // A low count means the scan found no source, and then the missing-key check would pass
        // with nothing checked.
        Assert.True(keys.Count > 300, $"only {keys.Count} keys found: is the source tree there?");
        var missing = keys.Where(k => lang.Get(k) == $"[{k}]").ToList();
        Assert.True(missing.Count == 0, "en.json lacks: " + string.Join(", ", missing));
    }

    [Fact]
    public void Settings_SurviveASaveAndAReload()
    {
        var settings = SettingsService.Instance.Settings;
        double width = settings.ChatWindowWidth;
        bool aiEnabled = settings.AIEnabled;
        try
        {
            settings.ChatWindowWidth = 1234;
            settings.AIEnabled = !aiEnabled;
            SettingsService.Instance.SaveSettings();

            // A new service reads the saved settings; asking the singleton would pass even without
            // a save.
            var reloaded = new SettingsService().Settings;
            Assert.Equal(1234, reloaded.ChatWindowWidth);
            Assert.Equal(!aiEnabled, reloaded.AIEnabled);
        }
        finally
        {
            // The old values are saved back because the same settings file is read by every later
            // test.
            settings.ChatWindowWidth = width;
            settings.AIEnabled = aiEnabled;
            SettingsService.Instance.SaveSettings();
        }
    }

    [Fact]
    public void Settings_UnreadableFileGivesDefaults()
    {
        string path = SettingsService.Instance.SettingsFilePath;
        // Saving first makes sure the file exists, so its text can be read now and written back
        // afterwards.
        SettingsService.Instance.SaveSettings();
        string saved = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, "{ not json");
            var reloaded = new SettingsService();
            // Broken JSON yields the defaults of a new AppSettings, with AI enabled, instead of an
            // error.
            Assert.Equal(new AppSettings().DaemonUrl, reloaded.Settings.DaemonUrl);
            Assert.True(reloaded.Settings.AIEnabled);
        }
        finally
        {
            File.WriteAllText(path, saved);
        }
    }

    [Fact]
    public void Settings_EnvironmentVariableOverridesDaemonUrl()
    {
        var service = new SettingsService();
        service.Settings.DaemonUrl = "http://127.0.0.1:1111";
        string? before = Environment.GetEnvironmentVariable("MELLEVO_DAEMON_URL");
        try
        {
            Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", "http://127.0.0.1:2222");
            // The variable wins over the stored DaemonUrl; setting it to null removes it, and the
            // stored value shows again.
            Assert.Equal("http://127.0.0.1:2222", service.DaemonUrl);
            Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", null);
            Assert.Equal("http://127.0.0.1:1111", service.DaemonUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", before);
        }
    }
}
