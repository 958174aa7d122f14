/*
 * Exercises the ThemeService singleton and its static OnThemeChanged event, counting raises
 * through a local handler. In finally, each test removes that handler and restores Quantum Blue,
 * because the singleton and its saved settings outlive the test. One test checks that turning a
 * theme flag on turns the previous one off and saves both flags. The other checks that
 * LoadFromSettings copies the flags from SettingsService.Instance and raises the event once.
 */
using MelleVo.Core.Services;
using MelleVo.UI.Services;
using Xunit;

namespace MelleVo.Tests.UI;

public class ThemeServiceTests
{
    [Fact]
    public void SwitchingTheme_TellsListeners_KeepsOneThemeOn_AndIsSaved()
    {
        var theme = ThemeService.Instance;
        int raised = 0;
        void Count() => raised++;
        ThemeService.OnThemeChanged += Count;
        try
        {
            theme.SetTheme("Quantum Blue");
            // The count is reset after SetTheme so that only the raise caused by the flag change
            // below is counted.
            raised = 0;

            theme.IsCrimsonDominionEnabled = true;

            Assert.Equal(1, raised);
            Assert.False(theme.IsQuantumBlueEnabled);
            Assert.Equal("Crimson Dominion", theme.CurrentTheme);
            // A separate SettingsService instance sees the new flags, so the change was saved and
            // not only held in the singleton.
            var saved = new SettingsService().Settings;
            Assert.True(saved.IsCrimsonDominionEnabled);
            Assert.False(saved.IsQuantumBlueEnabled);

            theme.IsCrimsonDominionEnabled = false;
            // Turning off the only enabled theme falls back to Classic.
            Assert.Equal("Classic", theme.CurrentTheme);
        }
        finally
        {
            ThemeService.OnThemeChanged -= Count;
            theme.SetTheme("Quantum Blue");
        }
    }

    [Fact]
    public void LoadFromSettings_ReadsTheSavedFlags_AndTellsListenersThatReadEarlier()
    {
        var theme = ThemeService.Instance;
        int raised = 0;
        void Count() => raised++;
        ThemeService.OnThemeChanged += Count;
        try
        {
            var settings = SettingsService.Instance.Settings;
            settings.IsQuantumBlueEnabled = false;
            settings.IsChromeEnabled = true;
            settings.IsGlassmorphismEnabled = true;

            theme.LoadFromSettings();

            Assert.Equal(1, raised);
            Assert.True(theme.IsChromeEnabled);
            Assert.True(theme.IsGlassmorphismEnabled);
            Assert.False(theme.IsQuantumBlueEnabled);
        }
        finally
        {
            ThemeService.OnThemeChanged -= Count;
            theme.IsGlassmorphismEnabled = false;
            theme.SetTheme("Quantum Blue");
        }
    }
}
