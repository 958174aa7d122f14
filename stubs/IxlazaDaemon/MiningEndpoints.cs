// Stand-in for the IxlaZa daemon: the mining endpoints of DaemonHttpService.Mining.cs, the work to
// hash and the submit of a found nonce. JSON names are snake_case.
namespace IxlazaDaemon;

public static class MiningEndpoints
{
    public static void MapMiningEndpoints(this WebApplication app, Ledger ledger)
    {
        app.MapGet("/mining/work", (string? address) => string.IsNullOrEmpty(address)
            ? CoreEndpoints.Answer("No address.")
            : Results.Json(ledger.WorkFor(address)));

        app.MapPost("/mining/submit", (SubmitPost body) =>
        {
            var (block, error) = ledger.SubmitBlock(body.Address, body.Height, body.Nonce);
            return block != null
                ? Results.Json(new { Success = true, block.Height, Reward = block.Amount, BlockHash = block.TxHash })
                : CoreEndpoints.Answer(error);
        });
    }

    public record SubmitPost(string Address, long Height, ulong Nonce);
}
