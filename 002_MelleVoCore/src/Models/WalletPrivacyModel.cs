namespace MelleVo.Core.Models;

/// <summary>
/// A wallet card in the privacy settings: the state being edited, the state stored
/// (<see cref="OriginalPrivacyState"/>), and the texts and colours the card shows for it.
/// </summary>
public class WalletPrivacyModel
{
    public string WalletName { get; set; } = "";
    public string Address { get; set; } = "";
    public decimal Balance { get; set; }
    public bool IsPrivacyEnabled { get; set; }
    public bool OriginalPrivacyState { get; set; }
    public string ViewKey { get; set; } = "";
    public string ViewKeyHash { get; set; } = "";

    public string AddressShort => Address.Length > 16 ? $"{Address[..8]}...{Address[^8..]}" : Address;
    public string BalanceDisplay => $"{Balance:N2} IXLAZA";
    public string PrivacyStatusText => IsPrivacyEnabled ? "Private: transactions hidden" : "Public: transactions visible";
    public string StatusColor => IsPrivacyEnabled ? "#00FF88" : "#8AAACC";
    public string ToggleButtonText => IsPrivacyEnabled ? "Make public" : "Make private";
    public string PrivacyIconColor => IsPrivacyEnabled ? "#00FF88" : "#6A7A8A";

    /// <summary>The padlock of the change-password dialog when private, the eye of the password field when public.</summary>
    public string PrivacyIconData => IsPrivacyEnabled
        ? "M12,17A2,2 0 0,0 14,15C14,13.89 13.1,13 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8A2,2 0 0,1 20,10V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V10C4,8.89 4.9,8 6,8H7V6A5,5 0 0,1 12,1A5,5 0 0,1 17,6V8H18M12,3A3,3 0 0,0 9,6V8H15V6A3,3 0 0,0 12,3Z"
        : "M12,9A3,3 0 0,0 9,12A3,3 0 0,0 12,15A3,3 0 0,0 15,12A3,3 0 0,0 12,9M12,17A5,5 0 0,1 7,12A5,5 0 0,1 12,7A5,5 0 0,1 17,12A5,5 0 0,1 12,17M12,4.5C7,4.5 2.73,7.61 1,12C2.73,16.39 7,19.5 12,19.5C17,19.5 21.27,16.39 23,12C21.27,7.61 17,4.5 12,4.5Z";
}
