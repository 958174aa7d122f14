/*
 * Exports a created wallet through the settings page's ExportToUSBDialog into a folder the USB
 * service lists as a drive, then checks the written files by hand and imports the decrypted key
 * into an emptied wallet store. The .enc file must match the hex SHA-256 in its .checksum file,
 * must not decrypt under another passphrase, and must hold an ImportedWalletData whose own
 * checksum covers address, private key and public key. StandInDaemon supplies the balance shown in
 * the wallet selector; the daemon and the drive folder are both removed in finally.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MelleVo.Core.Security;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Settings;

public class UsbExportTests
{
    [AvaloniaFact]
    public async Task Export_WritesAnEncryptedFileWhoseKeyImportsBackToTheSameAddress()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync("Backup Ark");
        const string passphrase = "a long usb passphrase";
        // A folder under /media/<user> is a mounted drive to the USB service.
        string drive = Directory.CreateDirectory(Path.Combine("/media", Environment.UserName, "mellevo-test-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        // Started and stopped off the UI thread: both block on tasks that would wait for this thread.
        var daemon = await Task.Run(() => StandInDaemon.Start((created.Address, 7m)));
        try
        {
            using var page = new SettingsPage();
            ExportToUSBDialog? dialog = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(ExportToUSBDialog), (sender, _) => dialog = (ExportToUSBDialog)sender!))
                page.Click(page.View.FindControl<Button>("ExportToUSBButton")!);
            Assert.NotNull(dialog);
            var drives = dialog.FindControl<ComboBox>("DriveSelector")!;
            var wallets = dialog.FindControl<ComboBox>("WalletSelector")!;
            // The dialog fills both selectors asynchronously, so UI jobs run until at least one
            // drive and exactly one wallet are listed.
            SettingsPage.WaitFor(() => drives.ItemCount > 0 && wallets.ItemCount == 1);
            Assert.Contains("7.00 IXLAZA", (string)wallets.Items[0]!);

            // Picks the entry naming the test folder. FindIndex gives -1 if no entry does, which
            // leaves no drive selected.
            drives.SelectedIndex = drives.Items.Cast<string>().ToList().FindIndex(item => item.Contains(drive));
            dialog.FindControl<TextBox>("PassphraseBox")!.Text = passphrase;
            dialog.FindControl<TextBox>("ConfirmPassphraseBox")!.Text = passphrase;
            SettingsPage.Click(dialog, dialog.FindControl<Button>("ExportButton")!);
            // The dialog closing marks the end of the export.
            SettingsPage.WaitFor(() => !dialog.IsVisible);

            // Assert.Single proves exactly one export was written. The pattern checks that the
            // file name carries the wallet name with its space turned into an underscore.
            string enc = Assert.Single(Directory.GetFiles(drive, "ixlaza_Backup_Ark_*.enc"));
            byte[] blob = File.ReadAllBytes(enc);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(blob)), File.ReadAllText(Path.ChangeExtension(enc, ".checksum")));
            // Decrypt returns null for a wrong passphrase instead of throwing.
            Assert.Null(PassphraseCipher.Decrypt(blob, "not the passphrase"));
            var data = JsonSerializer.Deserialize<ImportedWalletData>(PassphraseCipher.Decrypt(blob, passphrase)!)!;
            Assert.Equal(created.Address, data.Address);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{data.Address}:{data.PrivateKeyHex}:{data.PublicKeyHex}"))),
                data.ChecksumSHA256);

            // Starting fresh removes the created wallet, so the import must rebuild the same
            // address from the exported key alone, under a new password.
            await TestWallets.StartFreshAsync();
            var imported = await WalletService.Instance.ImportWalletAsync(data.WalletName, data.PrivateKeyHex, "another password", data.Address);
            Assert.True(imported!.Success);
            Assert.Equal(created.Address, imported.Address);
        }
        finally
        {
            // Disposed off the UI thread for the same reason the daemon was started there.
            await Task.Run(daemon.Dispose);
            Directory.Delete(drive, true);
        }
    }
}
