// Stand-in for the IxlaZa daemon: the Synergy Vault's endpoints (lock, unlock, list of locks).
// JSON names are snake_case.
namespace IxlazaDaemon;

public static class StakingEndpoints
{
    public static void MapStakingEndpoints(this WebApplication app, Ledger ledger)
    {
        app.MapPost("/stake/lock", (LockPost body) =>
        {
            var (stake, error) = ledger.Lock(body.Address, body.Amount, body.Days, body.Ticks, body.Signature, body.Runes);
            return stake != null
                ? Results.Json(new { Success = true, StakeId = stake.Id })
                : Results.Json(new { Success = false, Error = error }, statusCode: 400);
        });

        app.MapPost("/stake/unlock", (UnlockPost body) =>
        {
            var (returned, error) = ledger.Unlock(body.Address, body.StakeId, body.Ticks, body.Signature, body.Runes);
            return error == null
                ? Results.Json(new { Success = true, StakeId = body.StakeId, Returned = returned })
                : Results.Json(new { Success = false, Error = error }, statusCode: 400);
        });

        app.MapGet("/stakes/{address}", (string address) => Results.Json(new
        {
            Stakes = ledger.StakesOf(address).Select(s => new
            {
                s.Id, s.Address, s.Amount, s.Days, s.LockedAt, s.UnlocksAt, s.Incentive
            }),
            ServerTime = ledger.StakeClock.ToUnixTimeSeconds()
        }));
    }

    public record LockPost(string Address, decimal Amount, int Days, long Ticks, string Signature, string Runes);

    public record UnlockPost(string Address, string StakeId, long Ticks, string Signature, string Runes);
}
