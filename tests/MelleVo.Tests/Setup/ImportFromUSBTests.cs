/*
 * Builds a control file with ExportAsync from a created wallet and reads it back with
 * ImportFromUSBDialog.ReadControlFile, without opening any window. The first test carries the read
 * fields through WalletSetupViewModel's control-file import into an emptied store and checks that
 * the wallet unlocks under the new password. The second checks that a wrong passphrase and a
 * flipped byte each throw an InvalidDataException with a localized message. Each test writes into
 * its own folder under TestEnvironment.Root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelleVo.Core.Security;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Setup;

/// <summary>A wallet control file as ExportToUSBDialog writes it, read back by ImportFromUSBDialog.</summary>
public class ImportFromUSBTests
{
    private const string Passphrase = "usb export passphrase";

    /// <summary>Writes the .enc and .checksum pair the way ExportToUSBDialog.ExportButton_Click does.</summary>
    private static async Task<string> ExportAsync(CreatedWallet created, string folder)
    {
        // Single throws unless exactly one stored wallet has the created address.
        var wallet = WalletService.Instance.Wallets.Single(w => w.Address == created.Address);
        var privateKeyHex = (await WalletService.Instance.GetDecryptedPrivateKeyAsync(created.Address))!;
        // The inner checksum covers address, private key and public key, joined by colons in that
        // order. A null public key interpolates as an empty part, which matches the empty string
        // stored in PublicKeyHex below.
        var dataToHash = $"{wallet.Address}:{privateKeyHex}:{wallet.PublicKeyHex}";
        var exportData = new
        {
            WalletName = wallet.Name,
            Address = wallet.Address,
            PrivateKeyHex = privateKeyHex,
            PublicKeyHex = wallet.PublicKeyHex ?? "",
            SphincsPublicKeyHex = wallet.SphincsPublicKeyHex ?? "",
            SphincsPrivateKeyHex = "",
            ExportedAt = DateTime.UtcNow,
            Version = "2.0",
            ChecksumSHA256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataToHash))),
        };
        // The anonymous type is serialised with these property names as its JSON keys.
        var json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });
        // The whole JSON is encrypted under the class's fixed passphrase. The outer checksum below
        // is taken over the encrypted bytes, not over the JSON.
        var encrypted = PassphraseCipher.Encrypt(Encoding.UTF8.GetBytes(json), Passphrase);

        // For a wallet named Cold Storage this gives ixlaza_Cold_Storage_, then the first ten
        // address characters and a local time stamp. Address[..10] throws if the address is
        // shorter than ten characters.
        var fileName = $"ixlaza_{wallet.Name.Replace(" ", "_")}_{wallet.Address[..10]}_{DateTime.Now:yyyyMMdd_HHmmss}";
        Directory.CreateDirectory(folder);
        var encPath = Path.Combine(folder, fileName + ".enc");
        await File.WriteAllBytesAsync(encPath, encrypted);
        await File.WriteAllTextAsync(Path.Combine(folder, fileName + ".checksum"), Convert.ToHexString(SHA256.HashData(encrypted)));
        return encPath;
    }

    [Fact]
    public async Task AControlFileOfAWallet_ImportsUnderANewPassword_WithItsAddress()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync("Cold Storage");
        var encPath = await ExportAsync(created, Path.Combine(TestEnvironment.Root, "usb1"));
        await TestWallets.StartFreshAsync();
        // The daemon is started only after the fresh start, with no ledger entries given.
        using var daemon = StandInDaemon.Start();

        var file = ImportFromUSBDialog.ReadControlFile(encPath, Passphrase);
        var vm = new WalletSetupViewModel();
        bool completed = false;
        vm.OnSetupComplete += () => completed = true;
        vm.LoadControlFile(file.WalletName, file.Address, file.PrivateKeyHex, file.SeedPhrase);
        vm.CurrentMode = SetupMode.ImportControlFileManual;
        // Both passwords must match for the import to go through. ErrorMessage is passed as the
        // assertion message, so a refusal shows its reason.
        vm.Password = vm.ConfirmPassword = "a new device password";
        await vm.ImportControlFileAsync();

        Assert.True(completed, vm.ErrorMessage);
        var wallet = Assert.Single(WalletService.Instance.Wallets);
        Assert.Equal((created.Address, "Cold Storage"), (wallet.Address, wallet.Name));
        // Clearing the cached keys makes the unlock below work from the new password instead of a
        // key already held in memory.
        WalletService.Instance.ClearCachedKeys();
        Assert.True(await WalletService.Instance.UnlockWalletAsync(0, "a new device password", false));
    }

    [Fact]
    public async Task AWrongPassphrase_OrAnAlteredFile_IsRefused()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        var encPath = await ExportAsync(created, Path.Combine(TestEnvironment.Root, "usb2"));

        // A wrong passphrase is refused with the usbimp_wrong_passphrase text in the current
        // language.
        var wrong = Assert.Throws<InvalidDataException>(() => ImportFromUSBDialog.ReadControlFile(encPath, "not the passphrase"));
        Assert.Equal(LanguageService.Instance.Get("usbimp_wrong_passphrase"), wrong.Message);

        var bytes = await File.ReadAllBytesAsync(encPath);
        // Flipping the lowest bit of the last byte leaves the .checksum file stale. The right
        // passphrase is then refused with the checksum message instead.
        bytes[^1] ^= 1;
        await File.WriteAllBytesAsync(encPath, bytes);
        var altered = Assert.Throws<InvalidDataException>(() => ImportFromUSBDialog.ReadControlFile(encPath, Passphrase));
        Assert.Equal(LanguageService.Instance.Get("usbimp_checksum_mismatch"), altered.Message);
    }
}
