namespace MelleVo.Core.Services
{
    /// <summary>
    /// Values 0 to 3 line up with the four-member enum in MelleVo.Core.Interfaces; Transaction
    /// onward (4 to 8) exist only here.
    /// </summary>
    public enum NotificationType
    {
        Info,
        Success,
        Warning,
        Error,
        Transaction,
        Staking,
        Mining,
        Security,
        Update
    }
}
