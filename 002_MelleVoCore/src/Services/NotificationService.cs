namespace MelleVo.Core.Services;

/// <summary>
/// In-app notifications. The window that shows them listens to <see cref="NotificationRaised"/>.
/// </summary>
public sealed class NotificationService
{
    public static NotificationService Instance { get; } = new();

    /// <summary>Title, message and kind of each notification.</summary>
    public event Action<string, string, NotificationType>? NotificationRaised;

    public void Success(string title, string message) => Raise(title, message, NotificationType.Success);

    public void Error(string title, string message) => Raise(title, message, NotificationType.Error);

    public void Info(string title, string message) => Raise(title, message, NotificationType.Info);

    private void Raise(string title, string message, NotificationType type)
    {
        LogService.Instance.LogInfo("NOTIFY", $"{type}: {title} - {message}");
        NotificationRaised?.Invoke(title, message, type);
    }
}
