namespace MelleVo.Core.Models;

/// <summary>One wallet address the user holds.</summary>
public class Wallet
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
}
