// Stand-in for the AI Oracle: POST /v1/chat/completions on 127.0.0.1, answered from the request's
// last user message and the conversation before it (no AI model is behind it). Used by
// Program.Main and, in-process, by the tests.
using System.Net;
using System.Text.Json;

namespace AiOracle;

public static class OracleStandIn
{
    public const string Path = "/v1/chat/completions";

    public static RunningOracle Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        app.MapPost(Path, (ChatRequest request) =>
        {
            var asked = (request.Messages ?? new()).Where(m => m.Role == "user" && !string.IsNullOrWhiteSpace(m.Content)).ToList();
            if (asked.Count == 0)
                return Results.BadRequest(new { error = new { message = "No user message to answer." } });

            string question = asked[^1].Content!.Trim();
            int words = question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            string answer = $"You asked: \"{question}\" ({words} words, question {asked.Count} of this conversation). " +
                            "No AI model answers here; this stand-in only hands your question back.";
            return Results.Ok(new ChatResponse(
                "chatcmpl-" + Guid.NewGuid().ToString("N"),
                "chat.completion",
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                request.Model ?? "",
                new() { new ChatChoice(0, new ChatTurn("assistant", answer), "stop") }));
        });

        app.StartAsync().GetAwaiter().GetResult();
        return new RunningOracle(app, $"http://127.0.0.1:{port}{Path}");
    }
}

public sealed record ChatTurn(string? Role, string? Content);

public sealed record ChatRequest(string? Model, List<ChatTurn>? Messages);

public sealed record ChatChoice(int Index, ChatTurn Message, string FinishReason);

public sealed record ChatResponse(string Id, string Object, long Created, string Model, List<ChatChoice> Choices);

/// <summary>A started stand-in; disposing stops it.</summary>
public sealed class RunningOracle(WebApplication app, string endpoint) : IDisposable
{
    /// <summary>The URL for the AIEndpoint setting.</summary>
    public string Endpoint { get; } = endpoint;

    /// <summary>Blocks until Ctrl+C or SIGTERM stops the server.</summary>
    public void WaitForShutdown() => app.WaitForShutdown();

    public void Dispose()
    {
        app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
    }
}
