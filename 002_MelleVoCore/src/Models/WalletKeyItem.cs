namespace MelleVo.Core.Models;

/// <summary>A wallet in the private-key export's list; the key is read only once the password is given.</summary>
public class WalletKeyItem
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string PrivateKey { get; set; } = "";
}
