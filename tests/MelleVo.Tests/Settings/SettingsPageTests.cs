/*
 * Drives the settings page through SettingsPage with headless mouse clicks and checks what each
 * click changes: which dialog opens in the page's DialogHost or as a separate window, which static
 * events of SettingsViewModel and ThemeService fire, and what SettingsService and LanguageService
 * hold and write to the settings file. The first test starts from a fresh store with one created
 * wallet; the second works on the page alone. Handlers added to static events are removed in
 * finally blocks so later tests never see them. CloseButtonOf and ItemOf run pending UI jobs
 * before searching, so children added by queued work are found.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Services;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Settings;

public class SettingsPageTests
{
    [AvaloniaFact]
    public async Task EachSecurityButton_OpensItsDialog_AndTheDialogClosesAgain()
    {
        await TestWallets.StartFreshAsync();
        await TestWallets.CreateAsync();
        using var page = new SettingsPage();

        // Each pair names a page button and the exact dialog type it must put into DialogHost. A
        // dialog left behind would make the next Open fail its Assert.Single.
        var overPage = new (string Button, Type Dialog)[]
        {
            ("ChangePasswordButton", typeof(ChangePasswordDialog)),
            ("ExportKeysButton", typeof(ExportKeysDialog)),
            ("ExportMnemonicButton", typeof(ExportMnemonicDialog)),
            ("PrivacySettingsButton", typeof(PrivacySettingsDialog)),
            ("RestoreWalletButton", typeof(RestoreWalletDialog)),
        };
        foreach (var (button, type) in overPage)
        {
            var dialog = page.Open<Control>(button);
            // Open only checks that the child is assignable to Control, so the exact type is
            // checked here.
            Assert.IsType(type, dialog);
            page.Click(CloseButtonOf(dialog));
            Assert.Empty(page.DialogHost.Children);
            // The host must be hidden again as well as emptied.
            Assert.False(page.DialogHost.IsVisible);
        }

        // The USB export is a window of its own, modal to the page's window.
        Window? opened = null;
        // The class handler catches the WindowOpenedEvent of any ExportToUSBDialog. Disposing the
        // returned subscription at the end of the using statement limits it to this one click, so
        // later window openings do not set opened.
        using (Window.WindowOpenedEvent.AddClassHandler(typeof(ExportToUSBDialog), (sender, _) => opened = (Window)sender!))
            page.Click(page.View.FindControl<Button>("ExportToUSBButton")!);
        var usb = Assert.IsType<ExportToUSBDialog>(opened);
        // The static Click is called with the dialog's own window, because the close button's
        // centre must be translated into that window's coordinates, not the page's.
        SettingsPage.Click(usb, CloseButtonOf(usb));
        Assert.False(usb.IsVisible);

        // After a new receive address the main window asks the page for the recovery-phrase export.
        SettingsViewModel.RequestExportMnemonicExternal();
        // The static request reaches this page's view and opens the dialog in its host, the same
        // way a button click does.
        Assert.IsType<ExportMnemonicDialog>(Assert.Single(page.DialogHost.Children));

        // requests counts how often the static OnCreateNewWalletRequested event fires, and exactly
        // one firing is expected after the finally.
        int requests = 0;
        Action count = () => requests++;
        SettingsViewModel.OnCreateNewWalletRequested += count;
        try
        {
            // The mnemonic dialog is closed first, leaving the host empty as the loop above
            // checked, before the create-new-wallet button is clicked.
            page.Click(CloseButtonOf((Control)page.DialogHost.Children[0]));
            page.Click(page.View.FindControl<Button>("CreateNewWalletButton")!);
        }
        finally
        {
            // Removed in finally so that a failed click does not leave the handler on the static
            // event for other tests.
            SettingsViewModel.OnCreateNewWalletRequested -= count;
        }
        Assert.Equal(1, requests);
    }

    [AvaloniaFact]
    public void LanguageThemeParticlesAndAssistant_TakeEffectAndAreSaved()
    {
        using var page = new SettingsPage();
        var themes = ThemeService.Instance;

        var languages = page.View.FindControl<ListBox>("LanguageList")!;
        // The title is found by its English text, so the page must start in English. The same
        // TextBlock is checked after switching, which shows the text is updated in place rather
        // than in a new control.
        var title = page.View.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Settings");
        // A LocalizedBinding's string lives as long as its control, not only until the next collection.
        GC.Collect();
        // Collecting and running finalizers before the switch means the update checked below has
        // survived a collection.
        GC.WaitForPendingFinalizers();
        page.Click(ItemOf(languages, "sk"));
        Assert.Equal("sk", LanguageService.Instance.CurrentLanguage);
        Assert.Equal("Nastavenia", title.Text);
        page.Click(ItemOf(languages, "en"));
        // Switching back is checked on SettingsService, so the choice is stored and not only
        // applied by LanguageService.
        Assert.Equal("en", SettingsService.Instance.Language);

        // The two theme toggles act as a choice of one: turning on Crimson Dominion unchecks
        // Quantum Blue, and the reverse is checked below.
        page.Click(page.View.FindControl<CheckBox>("CrimsonDominionToggle")!);
        Assert.Equal("Crimson Dominion", themes.CurrentTheme);
        Assert.False(page.View.FindControl<CheckBox>("QuantumBlueToggle")!.IsChecked);
        // Glassmorphism is independent of the colour theme, so turning it on leaves Crimson
        // Dominion on. It is clicked again to turn it off before the theme is switched.
        page.Click(page.View.FindControl<CheckBox>("GlassmorphismToggle")!);
        Assert.True(themes.IsGlassmorphismEnabled);
        Assert.True(themes.IsCrimsonDominionEnabled);
        page.Click(page.View.FindControl<CheckBox>("GlassmorphismToggle")!);
        page.Click(page.View.FindControl<CheckBox>("QuantumBlueToggle")!);
        Assert.Equal("Quantum Blue", themes.CurrentTheme);
        Assert.False(page.View.FindControl<CheckBox>("CrimsonDominionToggle")!.IsChecked);

        // The main window hears of the particle layer with the theme flags.
        int themeNews = 0;
        Action heard = () => themeNews++;
        // assistant starts null, so the later assertions also prove that OnAIEnabledChanged was
        // raised at all.
        bool? assistant = null;
        Action<bool> assistantHeard = on => assistant = on;
        ThemeService.OnThemeChanged += heard;
        SettingsViewModel.OnAIEnabledChanged += assistantHeard;
        try
        {
            page.Click(page.View.FindControl<CheckBox>("ParticleToggle")!);
            Assert.True(SettingsService.Instance.QuantumParticleMode);
            Assert.Equal(1, themeNews);

            // Turning the assistant off raises the event with false. The settings file already
            // holds AIEnabled false and QuantumParticleMode true, so each toggle is written to
            // disk as soon as it is clicked.
            page.Click(page.View.FindControl<CheckBox>("AIToggle")!);
            Assert.False(assistant);
            var saved = JsonNode.Parse(File.ReadAllText(SettingsService.Instance.SettingsFilePath))!;
            Assert.False((bool)saved["AIEnabled"]!);
            Assert.True((bool)saved["QuantumParticleMode"]!);

            // The first clicks showed the assistant began on and particles began off. Clicking
            // both again returns them to those values, as the next two assertions check.
            page.Click(page.View.FindControl<CheckBox>("AIToggle")!);
            page.Click(page.View.FindControl<CheckBox>("ParticleToggle")!);
            Assert.True(assistant);
            Assert.False(SettingsService.Instance.QuantumParticleMode);
        }
        finally
        {
            ThemeService.OnThemeChanged -= heard;
            SettingsViewModel.OnAIEnabledChanged -= assistantHeard;
        }
    }

    /// <summary>
    /// Runs pending UI jobs so the dialog's visual children exist, then returns the first
    /// descendant button with the qClose class. First throws if the dialog has none.
    /// </summary>
    internal static Button CloseButtonOf(Control dialog)
    {
        Dispatcher.UIThread.RunJobs();
        return dialog.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("qClose"));
    }

    /// <summary>
    /// Searches the logical tree for the item whose LanguageItem data has the given code. Every
    /// item's DataContext is cast to LanguageItem, so an item holding another type would throw.
    /// </summary>
    private static ListBoxItem ItemOf(ListBox list, string code)
    {
        Dispatcher.UIThread.RunJobs();
        return list.GetLogicalDescendants().OfType<ListBoxItem>().First(i => ((LanguageItem)i.DataContext!).Code == code);
    }
}
