namespace MelleVo.Core.Services;

/// <summary>A wallet card in the recovery-phrase export: <see cref="Index"/> is its place in WalletService.Wallets.</summary>
public class WalletDisplayItem
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string AddressDisplay { get; set; } = "";
    public string Icon { get; set; } = "";
}
