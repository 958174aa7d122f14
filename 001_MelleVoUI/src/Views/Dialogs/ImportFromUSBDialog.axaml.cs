/*
 * Lists the removable drives, then the encrypted control files on the chosen drive, and imports
 * the selected file off the UI thread. RefreshDrives fills the drive list and hands over to
 * ListControlFiles, which also runs whenever the drive selection changes. Both methods rebuild a
 * selector's items and its backing list together, so item i of a selector is entry i of its list.
 * ImportButton_Click checks the selection and the passphrase, then runs ReadControlFile on a
 * worker thread, stores the result and closes. ReadControlFile checks in order: the checksum file
 * exists, the hash of the blob, the decryption, and the checksum inside the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MelleVo.Core.Models;
using MelleVo.Core.Security;
using MelleVo.Core.Services;

namespace MelleVo.UI.Views.Dialogs
{
    /// <summary>
    /// Reads a wallet control file that ExportToUSBDialog wrote to a USB drive
    /// (ixlaza_*.enc with its .checksum) and decrypts it with the export passphrase. Closes with
    /// true once <see cref="ImportedWallet"/> holds the file's wallet.
    /// </summary>
    public partial class ImportFromUSBDialog : Window
    {
        /// <summary>
        /// Kept in step with DriveSelector's items: the selector's index i is drive i here.
        /// </summary>
        private List<USBDriveInfo> _removableDrives = new();
        /// <summary>
        /// Full paths, kept in step with FileSelector's items, which show only the file names.
        /// </summary>
        private List<string> _controlFiles = new();

        /// <summary>The wallet of the control file read; null until Import succeeded.</summary>
        public ImportedWalletData? ImportedWallet { get; private set; }

        public ImportFromUSBDialog()
        {
            InitializeComponent();
            DialogChrome.Enable(this);
            // Drives are scanned once the window is loaded; the refresh button scans again.
            Loaded += (_, _) => RefreshDrives();
        }

        private void RefreshDrives()
        {
            try
            {
                _removableDrives = CrossPlatformUSBService.GetRemovableDrives();
                DriveSelector.Items.Clear();
                foreach (var drive in _removableDrives)
                    DriveSelector.Items.Add(drive.DisplayName);
                DriveStatusText.Text = _removableDrives.Count == 0
                    ? LanguageService.Instance.Get("usbimp_no_drives")
                    : LanguageService.Instance.Get("usbexp_found_drives", _removableDrives.Count);
                DriveSelector.SelectedIndex = _removableDrives.Count > 0 ? 0 : -1;
                // Rebuilds the file list for the drive just selected, or empties it when no drive
                // was found.
                ListControlFiles();
            }
            catch (Exception ex)
            {
                // A scan that throws leaves the earlier drive list and selector items as they
                // were.
                DriveStatusText.Text = LanguageService.Instance.Get("usbexp_error_scanning", ex.Message);
            }
        }

        /// <summary>The control files on the chosen drive, newest name first.</summary>
        private void ListControlFiles()
        {
            FileSelector.Items.Clear();
            // Reset first, so no selected drive or a failed listing leaves an empty list and
            // Import disabled.
            _controlFiles = new List<string>();
            int index = DriveSelector.SelectedIndex;
            if (index >= 0 && index < _removableDrives.Count)
            {
                try
                {
                    // Ordinal descending order on full paths: "ixlaza_b.enc" comes before
                    // "ixlaza_a.enc", and the first entry is selected below.
                    _controlFiles = Directory.GetFiles(_removableDrives[index].Path, "ixlaza_*.enc")
                        .OrderByDescending(f => f, StringComparer.Ordinal).ToList();
                }
                catch (Exception ex)
                {
                    // A listing failure is only logged; the user sees the "no files" status.
                    LogService.Instance.LogError("USB", "Listing control files failed", ex);
                }
                FileStatusText.Text = _controlFiles.Count == 0
                    ? LanguageService.Instance.Get("usbimp_no_files")
                    : LanguageService.Instance.Get("usbimp_found_files", _controlFiles.Count);
            }
            foreach (var file in _controlFiles)
                FileSelector.Items.Add(Path.GetFileName(file));
            FileSelector.SelectedIndex = _controlFiles.Count > 0 ? 0 : -1;
            ImportButton.IsEnabled = _controlFiles.Count > 0;
        }

        private void DriveSelector_SelectionChanged(object? sender, SelectionChangedEventArgs e) => ListControlFiles();

        private void RefreshDrives_Click(object? sender, RoutedEventArgs e) => RefreshDrives();

        private async void ImportButton_Click(object? sender, RoutedEventArgs e)
        {
            int index = FileSelector.SelectedIndex;
            if (index < 0 || index >= _controlFiles.Count)
            {
                StatusText.Text = LanguageService.Instance.Get("usbimp_please_select_file");
                return;
            }
            var passphrase = PassphraseBox.Text ?? "";
            if (string.IsNullOrEmpty(passphrase))
            {
                StatusText.Text = LanguageService.Instance.Get("usbexp_please_enter_passphrase");
                return;
            }

            // Disabled while reading so a second click can't start a parallel import; it is
            // re-enabled only on failure, because success closes the window.
            ImportButton.IsEnabled = false;
            StatusText.Text = "";
            try
            {
                var path = _controlFiles[index];
                // File reads, hashing and decryption run on the thread pool; the await comes back
                // to the UI thread, where Close runs.
                ImportedWallet = await Task.Run(() => ReadControlFile(path, passphrase));
                Close(true);
            }
            catch (Exception ex)
            {
                LogService.Instance.LogWarning("USB", $"Control file not imported: {ex.Message}");
                // ReadControlFile's InvalidDataException messages are already localised and shown
                // as they are; other failures, such as I/O or malformed JSON, go inside
                // usbimp_unreadable.
                StatusText.Text = ex is InvalidDataException ? ex.Message : LanguageService.Instance.Get("usbimp_unreadable", ex.Message);
                ImportButton.IsEnabled = true;
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }

        /// <summary>
        /// Reads a control file as ExportToUSBDialog writes it: the .checksum beside it holds the
        /// SHA-256 of the whole .enc blob, the blob is PassphraseCipher's, and the JSON inside
        /// carries the SHA-256 of "Address:PrivateKeyHex:PublicKeyHex". Throws
        /// InvalidDataException, with a message for the user, when any of these fails.
        /// </summary>
        public static ImportedWalletData ReadControlFile(string encPath, string passphrase)
        {
            var lang = LanguageService.Instance;
            // For example, "ixlaza_x.enc" maps to "ixlaza_x.checksum" in the same folder.
            var checksumPath = Path.ChangeExtension(encPath, ".checksum");
            if (!File.Exists(checksumPath))
                throw new InvalidDataException(lang.Get("usbimp_checksum_missing"));

            var blob = File.ReadAllBytes(encPath);
            // Convert.ToHexString gives uppercase hex, so the comparison ignores case, and Trim
            // drops a trailing newline in the file.
            if (!string.Equals(File.ReadAllText(checksumPath).Trim(), Convert.ToHexString(SHA256.HashData(blob)), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(lang.Get("usbimp_checksum_mismatch"));

            // A null from Decrypt is reported as a wrong passphrase.
            var plain = PassphraseCipher.Decrypt(blob, passphrase)
                ?? throw new InvalidDataException(lang.Get("usbimp_wrong_passphrase"));
            ImportedWalletData? data;
            try
            {
                data = JsonSerializer.Deserialize<ImportedWalletData>(plain, new JsonSerializerOptions
                {
                    TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
                });
            }
            finally
            {
                // The decrypted bytes are wiped even when deserialisation throws.
                CryptographicOperations.ZeroMemory(plain);
            }

            // For example, Address "A", PrivateKeyHex "k" and PublicKeyHex "p" give the SHA-256 of
            // "A:k:p".
            var expected = data == null ? null
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{data.Address}:{data.PrivateKeyHex}:{data.PublicKeyHex}")));
            // A JSON body of null gets the same mismatch message as a wrong checksum.
            if (data == null || !string.Equals(data.ChecksumSHA256, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(lang.Get("usbimp_checksum_mismatch"));
            return data;
        }
    }
}
