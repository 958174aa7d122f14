namespace MelleVo.Core.Interfaces
{
    /// <summary>
    /// Interface for system notifications
    /// </summary>
    public interface INotificationService : IDisposable
    {
        /// <summary>
        /// Shows a notification
        /// </summary>
        Task ShowNotificationAsync(string title, string message);

        /// <summary>
        /// Shows a notification with a specific type
        /// </summary>
        Task ShowNotificationAsync(string title, string message, NotificationType type);

        /// <summary>
        /// Shows a transaction received notification
        /// </summary>
        Task ShowTransactionReceivedAsync(decimal amount, string fromAddress);

        /// <summary>
        /// Shows a transaction sent notification
        /// </summary>
        Task ShowTransactionSentAsync(decimal amount, string toAddress);

        /// <summary>
        /// Shows a staking reward notification
        /// </summary>
        Task ShowStakingRewardAsync(decimal amount);

        /// <summary>
        /// Shows a block found notification
        /// </summary>
        Task ShowBlockFoundAsync(long blockHeight, decimal reward);

        /// <summary>
        /// Gets or sets whether notifications are enabled
        /// </summary>
        bool AreNotificationsEnabled { get; set; }

        /// <summary>
        /// Event raised when user clicks on a notification
        /// </summary>
        event EventHandler<NotificationClickedEventArgs>? NotificationClicked;
    }

    /// <summary>
    /// Notification types
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Members take implicit values 0 to 3. The enum of the same name in MelleVo.Core.Services
        /// uses these four names at the same values, so casting between the two keeps these four. A
        /// file that imports both namespaces must qualify the name, or the compiler reports it as
        /// ambiguous.
        /// </summary>
        Info,
        Success,
        Warning,
        Error
    }
}
