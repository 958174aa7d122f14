namespace MelleVo.Core.Interfaces;

/// <summary>What a clicked notification carried.</summary>
public class NotificationClickedEventArgs : EventArgs
{
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
}
