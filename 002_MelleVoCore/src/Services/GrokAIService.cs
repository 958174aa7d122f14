using System.Net.Http.Json;
using System.Text.Json;
using MelleVo.Core.ViewModels;

namespace MelleVo.Core.Services;

/// <summary>
/// The AI Oracle behind the chat window. Local commands ("clear") are answered here; every other
/// question goes as an OpenAI-style chat request to the AIEndpoint setting, with the conversation
/// the chat keeps in chat_history.json (the view model saves the question there before asking).
/// </summary>
public sealed class GrokAIService
{
    private static readonly Lazy<GrokAIService> _instance = new(() => new GrokAIService());
    public static GrokAIService Instance => _instance.Value;

    /// <summary>The reply that tells the chat to clear its history.</summary>
    public const string ClearCommandReply = "__CLEAR__";

    private const string Model = "grok";

    private const string SystemPrompt =
        "You are Quantum CyberTiger, the AI Oracle of the MelleVo wallet for the IxlaZa coin. " +
        "Answer questions about Synergy and crypto briefly and plainly.";

    private static readonly string[] ClearCommands = { "clear", "clear chat", "clear history" };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Answers the commands the chat handles itself: (true, reply) when the message is one, else
    /// (false, ""). A spoken command may end in a full stop or an exclamation mark.
    /// </summary>
    public Task<(bool handled, string response)> ProcessLocalCommandAsync(string message)
    {
        string command = message.Trim().TrimEnd('.', '!').Trim().ToLowerInvariant();
        return Task.FromResult(ClearCommands.Contains(command) ? (true, ClearCommandReply) : (false, ""));
    }

    /// <summary>Asks the Oracle; throws when the endpoint can't be reached or gives no answer.</summary>
    public async Task<string> InvokeOracleAsync(string message)
    {
        var messages = new List<ChatTurn> { new("system", SystemPrompt) };
        messages.AddRange(LoadHistory());
        if (messages[^1].Role != "user" || messages[^1].Content != message)
            messages.Add(new ChatTurn("user", message));

        using var response = await Http.PostAsJsonAsync(SettingsService.Instance.AIEndpoint,
            new ChatRequest(Model, messages), JsonOptions);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<ChatResponse>(JsonOptions);
        string? answer = reply?.Choices?.FirstOrDefault()?.Message?.Content;
        if (string.IsNullOrWhiteSpace(answer))
            throw new InvalidOperationException("The oracle gave no answer.");
        return answer.Trim();
    }

    /// <summary>The saved conversation as chat turns, without the loading bubbles.</summary>
    private static IEnumerable<ChatTurn> LoadHistory()
    {
        try
        {
            if (!File.Exists(AIChatViewModel.ChatHistoryPath)) return Array.Empty<ChatTurn>();
            var saved = JsonSerializer.Deserialize<List<AIChatMessage>>(File.ReadAllText(AIChatViewModel.ChatHistoryPath));
            return (saved ?? new())
                .Where(m => !m.IsLoading && !string.IsNullOrWhiteSpace(m.Content))
                .Select(m => new ChatTurn(m.IsUser ? "user" : "assistant", m.Content))
                .ToList();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogWarning("AI", $"Chat history unreadable, question sent alone: {ex.Message}");
            return Array.Empty<ChatTurn>();
        }
    }

    private sealed record ChatTurn(string Role, string Content);

    private sealed record ChatRequest(string Model, List<ChatTurn> Messages);

    private sealed record ChatResponse(List<ChatChoice>? Choices);

    private sealed record ChatChoice(ChatTurn? Message);
}
