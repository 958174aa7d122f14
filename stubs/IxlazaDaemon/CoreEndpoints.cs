// Stand-in for the IxlaZa daemon: the endpoints of the wallet's daemon client (DaemonHttpService):
// info, balance, register, send, flame, whispers, privacy, price. JSON names are snake_case.
using Microsoft.AspNetCore.Mvc;

namespace IxlazaDaemon;

public static class CoreEndpoints
{
    public static void MapCoreEndpoints(this IEndpointRouteBuilder app, Ledger ledger)
    {
        app.MapGet("/info", () => Results.Json(new { Height = ledger.Height, Synced = true }));

        app.MapGet("/price", () => Results.Json(new { Price = ledger.Price }));

        app.MapGet("/balance/{address}", (string address) =>
            Results.Json(new { Address = address, Balance = ledger.BalanceOf(address), Exists = ledger.Knows(address) }));

        app.MapPost("/register", (RegisterPost body) =>
            Answer(ledger.Register(body.Address, body.SphincsPk)));

        app.MapPost("/send", (SendPost body) =>
        {
            var (txHash, error) = ledger.Send(body.From, body.To, body.Amount, body.Ticks, body.Signature,
                body.Runes, body.SphincsPk, body.Private);
            return txHash != null
                ? Results.Json(new { Success = true, TxHash = txHash })
                : Results.Json(new { Success = false, Error = error }, statusCode: 400);
        });

        app.MapGet("/flame/{address}", (string address) =>
            Results.Json(new { Address = address, FlameScore = ledger.FlameOf(address) }));

        app.MapGet("/topflame", (int? count) =>
            Results.Json(new
            {
                TopFlame = ledger.TopFlame(count ?? 7).Select(e => new { e.Address, e.Rank, e.FlameScore })
            }));

        app.MapPost("/sendwhispermessage", (WhisperPost body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Message))
                return Answer("Empty message.");
            if (!ledger.HintMatches(body.Address, body.SphincsPk ?? body.Pubkey))
                return Answer("The key does not match the address's registered key.");
            ledger.AddWhisper(body.Address, body.Message);
            return Answer(null);
        });

        app.MapGet("/whispers", (string address, [FromQuery(Name = "key_hint")] string keyHint, ulong? since) =>
        {
            if (!ledger.HintMatches(address, keyHint))
                return Results.Json(new { Success = false, Error = "The key does not match the address's registered key." }, statusCode: 403);
            return Results.Json(new
            {
                Messages = ledger.WhispersSince(since ?? 0),
                ServerTime = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        });

        app.MapPost("/privacy/register", (PrivacyPost body) =>
        {
            if (string.IsNullOrEmpty(body.ViewKeyHash))
                return Answer("No view key hash.");
            ledger.SetPrivacy(body.Address, body.ViewKeyHash);
            return Answer(null);
        });

        app.MapPost("/privacy/disable", (PrivacyPost body) =>
        {
            ledger.SetPrivacy(body.Address, null);
            return Answer(null);
        });

        app.MapGet("/privacy/{address}", (string address) =>
        {
            var hash = ledger.PrivacyOf(address);
            return Results.Json(new { Enabled = hash != null, ViewKeyHash = hash });
        });
    }

    /// <summary>{"success": true}, or 400 with the reason.</summary>
    public static IResult Answer(string? error) => error == null
        ? Results.Json(new { Success = true })
        : Results.Json(new { Success = false, Error = error }, statusCode: 400);

    public record RegisterPost(string Address, string SphincsPk);

    public record SendPost(string From, string To, decimal Amount, string Signature, bool Private, long Ticks,
        string Runes, string? SphincsPk, bool Sphincs);

    public record WhisperPost(string Address, string Message, string? SphincsPk, string? Pubkey);

    public record PrivacyPost(string Address, string? ViewKeyHash);
}
