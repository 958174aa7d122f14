namespace MelleVo.Core.Models;

/// <summary>A wallet in the USB export's list, with its live balance and public keys.</summary>
public class WalletExportItem
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public decimal Balance { get; set; }
    public string PublicKeyHex { get; set; } = "";
    public string SphincsPublicKeyHex { get; set; } = "";
    public string SphincsPrivateKeyHex { get; set; } = "";
}
