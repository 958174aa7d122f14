namespace MelleVo.Core.ViewModels;

/// <summary>
/// One bubble of the AI Oracle chat; the list is stored as JSON in chat_history.json. Content and
/// IsLoading notify, because the voice-engine loading message changes in place.
/// </summary>
public class AIChatMessage : ViewModelBase
{
    private string _content = "";
    private bool _isLoading;

    public string Sender { get; set; } = "";

    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    /// <summary>Local time of the message, "HH:mm".</summary>
    public string Timestamp { get; set; } = "";

    public bool IsUser { get; set; }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
}
