/*
 * Holds one wallet record as settable properties; every non-nullable string starts empty rather
 * than null, and only the authorization key and seed phrase may stay null.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace MelleVo.UI.Views.Dialogs;

/// <summary>
/// Data imported from a wallet backup file.
/// </summary>
public class ImportedWalletData
{
    public string WalletName { get; set; } = "";
    public string Address { get; set; } = "";
    public string PrivateKeyHex { get; set; } = "";
    public string PublicKeyHex { get; set; } = "";
    public string SphincsPublicKeyHex { get; set; } = "";
    public string SphincsPrivateKeyHex { get; set; } = "";
    public string Version { get; set; } = "";
    public string ChecksumSHA256 { get; set; } = "";
    /// <summary>
    /// Has no initializer, so it holds DateTime.MinValue until assigned.
    /// </summary>
    public DateTime ExportedAt { get; set; }
    public string? AddressAuthKey { get; set; }
    public string? SeedPhrase { get; set; }
}
