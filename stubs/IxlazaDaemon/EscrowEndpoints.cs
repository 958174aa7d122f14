// Stand-in for the IxlaZa daemon: the escrow endpoints of the P2P market (DaemonHttpService.Escrow)
// and the USDC chain's part: a balance, a deposit paid in from outside, a withdrawal.
namespace IxlazaDaemon;

public static class EscrowEndpoints
{
    public static void MapEscrowEndpoints(this IEndpointRouteBuilder app, Ledger ledger)
    {
        app.MapPost("/escrow/lock", (LockPost body) =>
        {
            var (orderId, error) = ledger.LockEscrow(body.Seller, body.Amount, body.Price, body.Ticks, body.Signature, body.Runes);
            return orderId != null
                ? Results.Json(new { Success = true, OrderId = orderId })
                : CoreEndpoints.Answer(error);
        });

        app.MapPost("/escrow/unlock", (UnlockPost body) =>
            CoreEndpoints.Answer(ledger.UnlockEscrow(body.OrderId, body.Seller, body.Ticks, body.Signature, body.Runes)));

        app.MapGet("/escrow/orders", () => Results.Json(new
        {
            Orders = ledger.OpenOrders().Select(o => new { o.OrderId, o.Seller, Amount = o.Remaining, OriginalAmount = o.Amount, o.Price, o.CreatedAt })
        }));

        app.MapPost("/escrow/deposit", (DepositPost body) =>
        {
            var (addresses, usdc, error) = ledger.OpenDeposit(body.OrderId, body.Buyer, body.Amount, body.Count);
            return addresses != null
                ? Results.Json(new { Success = true, Addresses = addresses, UsdcAmount = usdc })
                : CoreEndpoints.Answer(error);
        });

        app.MapGet("/escrow/deposit/{address}", (string address) => ledger.DepositOf(address) is { } d
            ? Results.Json(new { Success = true, d.Received, d.Required, d.Released })
            : Results.Json(new { Success = false, Error = "Unknown deposit address." }, statusCode: 404));

        app.MapPost("/escrow/release", (ReleasePost body) =>
        {
            var (txHash, error) = ledger.ReleaseEscrow(body.DepositAddress);
            return txHash != null ? Results.Json(new { Success = true, TxHash = txHash }) : CoreEndpoints.Answer(error);
        });

        app.MapGet("/usdc/{address}", (string address) =>
            Results.Json(new { Address = address, Balance = ledger.UsdcBalanceOf(address) }));

        // The outside USDC chain paying into an address (a buyer's deposit).
        app.MapPost("/usdc/deposit", (UsdcDepositPost body) => CoreEndpoints.Answer(ledger.DepositUsdc(body.Address, body.Amount)));

        app.MapPost("/usdc/withdraw", (WithdrawPost body) =>
            CoreEndpoints.Answer(ledger.WithdrawUsdc(body.From, body.To, body.Amount, body.Ticks, body.Signature, body.Runes)));
    }

    public record LockPost(string Seller, decimal Amount, decimal Price, long Ticks, string Signature, string Runes);

    public record UnlockPost(uint OrderId, string Seller, long Ticks, string Signature, string Runes);

    public record DepositPost(uint OrderId, string Buyer, decimal Amount, int Count);

    public record ReleasePost(string DepositAddress);

    public record UsdcDepositPost(string Address, decimal Amount);

    public record WithdrawPost(string From, string To, decimal Amount, long Ticks, string Signature, string Runes);
}
