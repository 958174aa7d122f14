// Stand-in for the IxlaZa daemon: the Seraphim Roundtable's endpoints (entry, access, leave).
// Seats and whispers are CoreEndpoints' /topflame, /sendwhispermessage and /whispers.
namespace IxlazaDaemon;

public static class RoundtableEndpoints
{
    public static void MapRoundtableEndpoints(this WebApplication app, Ledger ledger)
    {
        app.MapPost("/roundtable/enter", (BurnPost body) =>
        {
            var (until, error) = ledger.EnterRoundtable(body.Address, body.TxHash);
            return until != null
                ? Results.Json(new { Success = true, HasAccess = true, ExpiresAt = until.Value.ToUnixTimeSeconds() })
                : Results.Json(new { Success = false, Error = error }, statusCode: 400);
        });

        app.MapGet("/roundtable/access/{address}", (string address) =>
        {
            var until = ledger.RoundtableAccessOf(address);
            return Results.Json(new { Success = true, HasAccess = until != null, ExpiresAt = until?.ToUnixTimeSeconds() ?? 0 });
        });

        app.MapPost("/roundtable/leave", (BurnPost body) => CoreEndpoints.Answer(ledger.LeaveRoundtable(body.Address, body.TxHash)));
    }

    public record BurnPost(string Address, string TxHash);
}
