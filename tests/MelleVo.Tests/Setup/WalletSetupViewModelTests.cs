/*
 * Runs WalletSetupViewModel's create, restore, QR-scan and key-import flows without any view. Each
 * test starts from an emptied wallet store and, where the flow is expected to finish, a
 * StandInDaemon. NewSetup fills a matching password pair and executes the start command for the
 * wanted mode, so each test begins where the setup screen would after that choice. Events the view
 * would handle are answered by small lambdas. OnSetupComplete marks success, and ErrorMessage
 * carries the reason for any refusal.
 */
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Controls;
using QRCoder;
using SkiaSharp;
using Xunit;

namespace MelleVo.Tests.Setup;

/// <summary>The setup screens' jobs through WalletSetupViewModel, against the daemon stand-in.</summary>
public class WalletSetupViewModelTests
{
    /// <summary>
    /// Any mode other than CreatePassword and Restore goes to StartImportCommand, so ImportKey
    /// starts the import path.
    /// </summary>
    private static WalletSetupViewModel NewSetup(SetupMode mode)
    {
        // The passwords are set before the start command runs; tests that need other values
        // overwrite them afterwards.
        var vm = new WalletSetupViewModel { Password = TestWallets.Password, ConfirmPassword = TestWallets.Password };
        var start = mode switch
        {
            SetupMode.CreatePassword => vm.StartCreateCommand,
            SetupMode.Restore => vm.StartRestoreCommand,
            _ => vm.StartImportCommand,
        };
        start.Execute(null);
        return vm;
    }

    [Fact]
    public async Task CreateVerifyFinish_LeavesAWalletThatUnlocks_AndFinishWaitsForTheVerification()
    {
        await TestWallets.StartFreshAsync();
        using var daemon = StandInDaemon.Start();
        var vm = NewSetup(SetupMode.CreatePassword);
        vm.WalletName = "Ark";
        vm.TosAccepted = true;
        string[]? shownWords = null;
        string? shownKey = null;
        int completed = 0;
        vm.OnMnemonicGenerated += (words, key) => (shownWords, shownKey) = (words, key);
        // The handler sets MnemonicVerified only when it receives 25 words. It takes effect
        // through VerifyWordsCommand, which runs only after the first FinishAsync.
        vm.OnVerifyWordsRequested += words => { vm.MnemonicVerified = words.Length == 25; return Task.CompletedTask; };
        vm.OnSetupComplete += () => completed++;

        await vm.CreateWalletAsync();
        Assert.Equal(SetupMode.ShowMnemonic, vm.CurrentMode);
        Assert.Equal(vm.Mnemonic!.Split(' '), shownWords);
        // The key handed to the view is 4800 characters long.
        Assert.Equal(4800, shownKey!.Length);

        // Finishing before verification only sets an error, and OnSetupComplete is not raised.
        await vm.FinishAsync();
        Assert.Equal(0, completed);
        Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));

        vm.VerifyWordsCommand.Execute(null);
        await vm.FinishAsync();
        Assert.Equal(1, completed);
        Assert.Null(vm.ErrorMessage);

        var wallet = Assert.Single(WalletService.Instance.Wallets);
        Assert.Equal("Ark", wallet.Name);
        Assert.Equal(wallet.Address, WalletService.Instance.GetSelectedAddress());
        // The daemon's ledger holds a key for the new address, so finishing also registered the
        // wallet there.
        Assert.NotNull(daemon.Ledger.KeyHexOf(wallet.Address));
        // With the cached keys cleared, unlocking wallet 0 and reading back its seed phrase show
        // that both are recoverable with the test password alone.
        WalletService.Instance.ClearCachedKeys();
        Assert.True(await WalletService.Instance.UnlockWalletAsync(0, TestWallets.Password, false));
        Assert.Equal(vm.Mnemonic, await WalletService.Instance.GetSeedPhraseAsync(TestWallets.Password, 0));
    }

    /// <summary>
    /// Each row breaks one rule: the terms are not accepted, the password is too short, or the
    /// confirmation differs. Every row must leave the mode at CreatePassword and store no wallet.
    /// </summary>
    [Theory]
    [InlineData(false, TestWallets.Password, TestWallets.Password)]
    [InlineData(true, "short", "short")]
    [InlineData(true, TestWallets.Password, "another password")]
    public async Task Create_IsRefusedWithoutTheTermsOrAGoodConfirmedPassword(bool terms, string password, string confirm)
    {
        await TestWallets.StartFreshAsync();
        var vm = NewSetup(SetupMode.CreatePassword);
        vm.TosAccepted = terms;
        vm.Password = password;
        vm.ConfirmPassword = confirm;

        await vm.CreateWalletAsync();

        Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));
        Assert.Equal(SetupMode.CreatePassword, vm.CurrentMode);
        Assert.False(WalletService.Instance.HasAnyWallet());
    }

    [Fact]
    public async Task RestoreFromTheWordsOfACreatedWallet_GivesItsAddress()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        await TestWallets.StartFreshAsync();
        using var daemon = StandInDaemon.Start();
        var vm = NewSetup(SetupMode.Restore);
        bool completed = false;
        vm.OnSetupComplete += () => completed = true;

        // As typed: upper case, line breaks and double spaces.
        vm.RestorePhrase = "  " + created.Mnemonic.ToUpperInvariant().Replace(" ", "\n ", StringComparison.Ordinal) + " ";
        await vm.RestoreAsync();

        Assert.True(completed, vm.ErrorMessage);
        Assert.Equal(created.Address, WalletService.Instance.GetSelectedAddress());
        // IsCreating must be false again once the restore has ended.
        Assert.False(vm.IsCreating);
    }

    [Fact]
    public async Task AWrong25thWord_IsRefusedWithAnError()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        await TestWallets.StartFreshAsync();
        var words = created.Words;
        // The last word is swapped for one that always differs from the original, so only the 25th
        // word is wrong.
        words[24] = words[24] == "abandon" ? "ability" : "abandon";
        var vm = NewSetup(SetupMode.Restore);
        bool completed = false;
        vm.OnSetupComplete += () => completed = true;

        vm.RestorePhrase = string.Join(' ', words);
        await vm.RestoreAsync();

        Assert.False(completed);
        Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));
        Assert.False(WalletService.Instance.HasAnyWallet());
    }

    [Fact]
    public async Task TheRecoveryQrOfTheSeedScreen_ReadsBackIntoTheRestoreForm()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        // Drawn as WalletSetupView.GenerateSeedQRCode draws it: cyan modules on near-black.
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(created.Mnemonic, QRCodeGenerator.ECCLevel.M);
        // Ten pixels per module, with the quiet zone drawn because the final argument is true.
        var png = new PngByteQRCode(data).GetGraphic(10, new byte[] { 0, 255, 255 }, new byte[] { 10, 10, 10 }, true);
        using var bitmap = SKBitmap.Decode(png);
        var vm = NewSetup(SetupMode.Restore);

        // Text that is not a recovery phrase is refused and sets an error. The decoded QR text is
        // then accepted, fills RestorePhrase exactly and clears that error.
        Assert.False(vm.TryApplyScannedMnemonic("not a recovery phrase"));
        Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));
        Assert.True(vm.TryApplyScannedMnemonic(QrDecode.TryDecode(bitmap)!));
        Assert.Equal(created.Mnemonic, vm.RestorePhrase);
        Assert.Null(vm.ErrorMessage);
    }

    [Fact]
    public async Task ImportingThePastedKeyOfAWallet_GivesItsAddress()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        await TestWallets.StartFreshAsync();
        using var daemon = StandInDaemon.Start();
        var vm = NewSetup(SetupMode.ImportKey);
        bool completed = false;
        vm.OnSetupComplete += () => completed = true;

        // A line break is inserted in the middle of the pasted key, so the import must drop it
        // before using the key.
        vm.ImportKeyHex = created.KyberPrivateKeyHex[..2400] + "\n" + created.KyberPrivateKeyHex[2400..];
        await vm.ImportKeyAsync();

        Assert.True(completed, vm.ErrorMessage);
        Assert.Equal(created.Address, WalletService.Instance.GetSelectedAddress());
    }
}
