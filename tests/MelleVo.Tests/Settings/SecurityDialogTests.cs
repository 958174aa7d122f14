/*
 * Opens each security dialog through a SettingsPage helper, fills and clicks it as a user would,
 * and checks the outcome. The outcome is read from WalletService, the daemon ledger, the clipboard
 * or the restore rate limiter. Fill sets text box values directly and runs dispatcher jobs so
 * bindings see them, and SettingsPage.WaitFor waits on conditions that asynchronous handlers set.
 * State is shared through singletons, so tests that change the limiter reset it in finally. Tests
 * that start a daemon stop it off the UI thread.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.Security;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Settings;

/// <summary>The security dialogs, each opened from the settings page and answered as the user would.</summary>
public class SecurityDialogTests
{
    /// <summary>
    /// Shorthand for the localised text the dialogs show, so messages are compared in whatever
    /// language is active.
    /// </summary>
    private static string T(string key, params object[] args) => LanguageService.Instance.Get(key, args);

    [AvaloniaFact]
    public async Task ChangePassword_TheNewPasswordOpens_TheOldOneIsRefusedAfter()
    {
        await TestWallets.StartFreshAsync();
        await TestWallets.CreateAsync();
        const string newPassword = "a brand new secret 7";
        using var page = new SettingsPage();

        var dialog = page.Open<ChangePasswordDialog>("ChangePasswordButton");
        Fill(dialog, ("CurrentPasswordBox", TestWallets.Password), ("NewPasswordBox", newPassword), ("ConfirmPasswordBox", newPassword));
        page.Click(dialog.FindControl<Button>("ChangeButton")!);
        // The dialog removes itself from the host once the change succeeds.
        SettingsPage.WaitFor(() => page.DialogHost.Children.Count == 0);

        Assert.True(await WalletService.Instance.VerifyPasswordAsync(newPassword));
        Assert.False(await WalletService.Instance.VerifyPasswordAsync(TestWallets.Password));

        dialog = page.Open<ChangePasswordDialog>("ChangePasswordButton");
        // The old password is now wrong as the current one, so the change is refused and the new
        // password still opens.
        Fill(dialog, ("CurrentPasswordBox", TestWallets.Password), ("NewPasswordBox", "yet another secret"), ("ConfirmPasswordBox", "yet another secret"));
        page.Click(dialog.FindControl<Button>("ChangeButton")!);
        var status = dialog.FindControl<TextBlock>("StatusText")!;
        SettingsPage.WaitFor(() => status.Text == T("cpw_err_incorrect"));
        Assert.True(await WalletService.Instance.VerifyPasswordAsync(newPassword));

        // Enter in the form asks for the change as the button does; the dialog stays open.
        status.Text = "";
        // The confirm box takes focus so the Enter press goes to the form.
        dialog.FindControl<TextBox>("ConfirmPasswordBox")!.Focus();
        page.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The status was cleared first, so this match can only come from the Enter press.
        SettingsPage.WaitFor(() => status.Text == T("cpw_err_incorrect"));
        Assert.Same(dialog, Assert.Single(page.DialogHost.Children));
    }

    [AvaloniaFact]
    public async Task ExportKeys_ShowsThePrivateKeyOnlyForTheRightPassword()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        using var page = new SettingsPage();
        var dialog = page.Open<ExportKeysDialog>("ExportKeysButton");
        var error = dialog.FindControl<TextBlock>("PasswordErrorText")!;
        var keysPanel = dialog.FindControl<Control>("KeysPanel")!;

        Fill(dialog, ("PasswordBox", "not the password"));
        page.Click(UnlockButtonOf(dialog));
        // A wrong password shows an error and keeps the keys hidden.
        SettingsPage.WaitFor(() => error.Text == T("expk_err_incorrect_password"));
        Assert.False(keysPanel.IsVisible);

        Fill(dialog, ("PasswordBox", TestWallets.Password));
        page.Click(UnlockButtonOf(dialog));
        SettingsPage.WaitFor(() => keysPanel.IsVisible);
        // The right password shows the wallet's Kyber private key as hex, matching what creation
        // returned.
        Assert.Equal(created.KyberPrivateKeyHex, dialog.FindControl<TextBox>("PrivateKeyText")!.Text);
    }

    [AvaloniaFact]
    public async Task ExportMnemonic_ShowsThePhraseOnlyForTheRightPassword()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        using var page = new SettingsPage();
        var dialog = page.Open<ExportMnemonicDialog>("ExportMnemonicButton");
        Dispatcher.UIThread.RunJobs();
        // The button tagged 0 is clicked before the password panel is used.
        page.Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Tag is 0));
        var error = dialog.FindControl<TextBlock>("PasswordErrorText")!;
        var seedPanel = dialog.FindControl<Control>("SeedPanel")!;

        Fill(dialog, ("PasswordBox", "not the password"));
        page.Click(UnlockButtonOf(dialog));
        SettingsPage.WaitFor(() => error.Text == T("expm_err_incorrect_password"));
        Assert.False(seedPanel.IsVisible);

        Fill(dialog, ("PasswordBox", TestWallets.Password));
        page.Click(UnlockButtonOf(dialog));
        SettingsPage.WaitFor(() => seedPanel.IsVisible);
        // Each word row is a StackPanel whose second child holds the word; the three columns, read
        // in order, give the phrase.
        var shown = new[] { "Column1Words", "Column2Words", "Column3Words" }
            .SelectMany(column => dialog.FindControl<StackPanel>(column)!.Children)
            .Select(row => ((TextBlock)((StackPanel)row).Children[1]).Text);
        Assert.Equal(created.Words, shown);

        // A copied phrase is wiped after its minute even when the dialog was closed before.
        var clipboard = page.Window.Clipboard!;
        page.Click(dialog.FindControl<Button>("CopyButton")!);
        // The clipboard holds the words joined by single spaces.
        SettingsPage.WaitFor(() => clipboard.GetTextAsync().Result == string.Join(" ", created.Words));
        page.Click(SettingsPageTests.CloseButtonOf(dialog));
        Assert.Empty(page.DialogHost.Children);
        // WaitFor is given a longer limit here, so the wipe, which comes after the dialog has
        // closed, can be seen.
        SettingsPage.WaitFor(() => clipboard.GetTextAsync().Result == "", 75);
    }

    [AvaloniaFact]
    public async Task PrivacyOnAndOff_ReachTheDaemon()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        // Started and stopped off the UI thread: both block on tasks that would wait for this thread.
        var daemon = await Task.Run(() => StandInDaemon.Start((created.Address, 1m)));
        try
        {
            // The daemon knows a wallet once it has sent (the stand-in takes privacy only for known wallets).
            await WalletService.Instance.EnsureWalletRegisteredAsync(created.Address);
            using var page = new SettingsPage();
            var wallet = WalletService.Instance.Wallets.Single();

            TogglePrivacyAndApply(page, created.Address);
            Assert.True(wallet.IsPrivacyEnabled);
            // The stored hash is the lowercase hex SHA-256 of the view key's UTF-8 bytes, and the
            // daemon holds the same value.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(wallet.ViewKey!))).ToLowerInvariant(), wallet.ViewKeyHash);
            Assert.Equal(wallet.ViewKeyHash, daemon.Ledger.PrivacyOf(created.Address));
            Assert.True(PrivacyModeService.Instance.IsEnabled);

            // Toggling again turns privacy off, and the hash is removed both locally and on the
            // daemon.
            TogglePrivacyAndApply(page, created.Address);
            Assert.False(wallet.IsPrivacyEnabled);
            Assert.Null(wallet.ViewKeyHash);
            Assert.Null(daemon.Ledger.PrivacyOf(created.Address));
            Assert.False(PrivacyModeService.Instance.IsEnabled);
        }
        finally
        {
            await Task.Run(daemon.Dispose);
        }
    }

    [AvaloniaFact]
    public async Task Restore_ThreeBadPhrasesLockTheDialog_AWrongWordCountCostsNothing()
    {
        await TestWallets.StartFreshAsync();
        var limiter = SeedRestoreRateLimiter.Instance;
        // Resets first so that failures in earlier tests do not leave the limiter short of
        // attempts.
        limiter.RecordSuccessfulRestore();
        var good = BIP39Service.GenerateMnemonic();
        var bad = BadChecksum(good);
        using var page = new SettingsPage();
        try
        {
            var dialog = page.Open<RestoreWalletDialog>("RestoreWalletButton");
            var attempts = dialog.FindControl<TextBlock>("AttemptsText")!;
            var restore = dialog.FindControl<Button>("RestoreButton")!;
            Fill(dialog, ("PasswordBox", TestWallets.Password), ("ConfirmPasswordBox", TestWallets.Password));

            // Dropping the first word gives a wrong word count, which is refused without using an
            // attempt.
            Fill(dialog, ("SeedPhraseBox", string.Join(' ', good.Split(' ').Skip(1))));
            page.Click(restore);
            Assert.Equal(SeedRestoreRateLimiter.MaxAttempts, limiter.GetRemainingAttempts());

            // Each phrase with a bad checksum uses one attempt. The count is shown after each one
            // until the last, which locks the dialog.
            for (int i = 1; i <= SeedRestoreRateLimiter.MaxAttempts; i++)
            {
                Fill(dialog, ("SeedPhraseBox", bad));
                page.Click(restore);
                if (i < SeedRestoreRateLimiter.MaxAttempts)
                    Assert.Equal(T("rst_attempts_remaining", SeedRestoreRateLimiter.MaxAttempts - i, 3), attempts.Text);
            }
            Assert.False(restore.IsEnabled);
            Assert.Equal(T("rst_locked_btn"), restore.Content);
            Assert.False(limiter.CanAttemptRestore(out var lockout));
            // Once locked, the attempts line shows the limiter's lockout message.
            Assert.Equal(lockout, attempts.Text);

            // Opened again while locked, the dialog takes no phrase at all, not even a good one.
            page.Click(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("qClose")));
            dialog = page.Open<RestoreWalletDialog>("RestoreWalletButton");
            Assert.False(dialog.FindControl<TextBox>("SeedPhraseBox")!.IsEnabled);
            Assert.False(dialog.FindControl<Button>("RestoreButton")!.IsEnabled);
            Assert.Empty(WalletService.Instance.Wallets);
        }
        finally
        {
            // The limiter is a singleton, so it is reset even on failure to keep later restores
            // from being locked out.
            limiter.RecordSuccessfulRestore();
        }
    }

    /// <summary>
    /// The qDanger button in the password panel unlocks; Single fails if the panel holds more than
    /// one.
    /// </summary>
    private static Button UnlockButtonOf(Control dialog) =>
        dialog.FindControl<Control>("PasswordPanel")!.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("qDanger"));

    private static void TogglePrivacyAndApply(SettingsPage page, string address)
    {
        var dialog = page.Open<PrivacySettingsDialog>("PrivacySettingsButton");
        Button? toggle = null;
        // The wallet's toggle is found by its Tag holding the address, waiting until the dialog
        // has listed it.
        SettingsPage.WaitFor(() => (toggle = dialog.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => Equals(b.Tag, address))) != null);
        page.Click(toggle!);
        Dispatcher.UIThread.RunJobs();
        // The qPrimary button applies the change; the wait then holds until the dialog has closed.
        page.Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("qPrimary")));
        SettingsPage.WaitFor(() => page.DialogHost.Children.Count == 0);
    }

    /// <summary>The phrase with two words swapped: valid words, a checksum that fails.</summary>
    private static string BadChecksum(string phrase)
    {
        // Swaps the first word with each later one in turn and returns the first result that fails
        // validation. A swap can still pass, for example when both words are the same, so the loop
        // tries further positions.
        var words = phrase.Split(' ');
        for (int i = 1; i < words.Length; i++)
        {
            var swapped = (string[])words.Clone();
            (swapped[0], swapped[i]) = (swapped[i], swapped[0]);
            var candidate = string.Join(' ', swapped);
            if (!BIP39Service.ValidateMnemonic(candidate)) return candidate;
        }
        // Reached only if every swap still passes the checksum.
        throw new InvalidOperationException("No bad variant found.");
    }

    private static void Fill(Control dialog, params (string Box, string Text)[] fields)
    {
        foreach (var (box, text) in fields)
            dialog.FindControl<TextBox>(box)!.Text = text;
        // Runs dispatcher jobs so bindings and handlers see the new text before the next click.
        Dispatcher.UIThread.RunJobs();
    }
}
