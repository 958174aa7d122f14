/*
 * Exercises SwapEscrowService's order and escrow rules directly, without a view, against a
 * StandInDaemon whose ledger holds both IXLAZA and USDC. MarketAsync gives each test a seller with
 * 500 IXLAZA and a buyer with none. A sell order moves coins into the ledger's escrow account, and
 * a buy escrow reserves part of the order and waits for USDC at its deposit address.
 * ConfirmDepositAsync settles it only while both the escrow and the order are still open. The
 * tests cover settling, expiry, cancelling, amount limits, overselling, and a partial buy made on
 * the daemon outside the service.
 */
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Offers;

/// <summary>
/// The P2P market's escrow through SwapEscrowService against the daemon stand-in, which also plays
/// the USDC chain: a deposit is paid into the escrow's deposit address on the stand-in's ledger.
/// </summary>
public class SwapEscrowServiceTests
{
    private static SwapEscrowService Escrow => SwapEscrowService.Instance;
    private static WalletService Wallets => WalletService.Instance;

    /// <summary>A seller holding 500 IXLAZA and a buyer holding none, on a fresh stand-in.</summary>
    private static async Task<(string Seller, string Buyer, StandInDaemon Daemon)> MarketAsync()
    {
        await TestWallets.StartFreshAsync();
        var seller = await TestWallets.CreateAsync("Seller");
        var buyer = await Wallets.CreateWalletAsync("Buyer", TestWallets.Password);
        return (seller.Address, buyer.Address, StandInDaemon.Start((seller.Address, 500m)));
    }

    [Fact]
    public async Task SellOffer_LocksTheSellersCoinsInEscrow()
    {
        var (seller, _, daemon) = await MarketAsync();
        using var _ = daemon;

        // Locking 200 leaves the seller 300 and puts exactly those 200 in the escrow account.
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 200m, 0.05m);

        Assert.Equal(300m, await Wallets.GetBalanceAsync(seller));
        Assert.Equal(200m, daemon.Ledger.BalanceOf("escrow"));
        var order = Assert.Single(Escrow.GetOrdersBySeller(seller));
        Assert.Equal(orderId, order.OrderId);
        Assert.Contains(order, Escrow.GetActiveOrders());
    }

    [Fact]
    public async Task Buy_WhoseUsdcDepositArrives_MovesTheIxlazaToTheBuyerAndTheUsdcToTheSeller()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 200m, 0.05m);
        // 100 IXLAZA at 0.05 each needs 100 × 0.05 = 5 USDC.
        var escrow = await Escrow.CreateBuyEscrowAsync(orderId, buyer, 100m);
        decimal verified = 0;
        Action<decimal> onVerified = usdc => verified = usdc;
        // The event is static, so the handler is removed in finally to keep it from outliving this
        // test.
        TransactionSoundEvents.OnDepositVerified += onVerified;
        try
        {
            Assert.Equal(5m, escrow.UsdcAmount);
            // Before any USDC arrives, confirming reports false and leaves the escrow waiting.
            Assert.False(await Escrow.ConfirmDepositAsync(escrow.EscrowId));
            Assert.Equal(EscrowStatus.AwaitingDeposit, escrow.Status);

            Assert.Null(daemon.Ledger.DepositUsdc(escrow.DepositAddresses[0], 5m));
            Assert.True(await Escrow.ConfirmDepositAsync(escrow.EscrowId));
        }
        finally
        {
            TransactionSoundEvents.OnDepositVerified -= onVerified;
        }

        Assert.Equal(EscrowStatus.Completed, escrow.Status);
        Assert.Equal(5m, verified);
        Assert.Equal(100m, await Wallets.GetBalanceAsync(buyer));
        // The seller keeps 300: the unsold 100 stay locked in the order, which is now partially
        // filled.
        Assert.Equal(300m, await Wallets.GetBalanceAsync(seller));
        Assert.Equal(5m, await DaemonHttpService.Instance.GetUsdcBalanceAsync(seller));
        var order = Escrow.GetOrdersBySeller(seller).Single();
        Assert.Equal(100m, order.IxlazaAmount);
        Assert.Equal(SwapOrderStatus.PartiallyFilled, order.Status);
    }

    [Fact]
    public async Task Buy_WithoutDeposit_ExpiresAndUnlocksItsPartOfTheOrder()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 200m, 0.05m);
        // Reserving 150 of 200 leaves 50 on offer until the escrow settles or lapses.
        var escrow = await Escrow.CreateBuyEscrowAsync(orderId, buyer, 150m);
        var order = Escrow.GetOrdersBySeller(seller).Single();
        Assert.Equal(50m, order.IxlazaAmount);

        // A clock 25 hours ahead is passed in, so the escrow counts as overdue without any
        // waiting.
        await Escrow.ExpireOverdueEscrowsAsync(DateTimeOffset.UtcNow.AddHours(25).ToUnixTimeSeconds());

        Assert.Equal(EscrowStatus.Expired, escrow.Status);
        Assert.Equal(200m, order.IxlazaAmount);
        // A deposit after the expiry buys nothing; the whole order can be bought again.
        daemon.Ledger.DepositUsdc(escrow.DepositAddresses[0], 7.5m);
        Assert.False(await Escrow.ConfirmDepositAsync(escrow.EscrowId));
        Assert.Equal(0m, await Wallets.GetBalanceAsync(buyer));
        // All 200 are free again, so a single buy of the whole order is accepted.
        Assert.Equal(200m, (await Escrow.CreateBuyEscrowAsync(orderId, buyer, 200m)).IxlazaAmount);
    }

    [Fact]
    public async Task Cancel_ReturnsTheCoinsToTheSellerOnly()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 200m, 0.05m);

        // Only the seller may cancel; the buyer's attempt throws and changes nothing.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Escrow.CancelSellOrderAsync(orderId, buyer));
        Assert.True(await Escrow.CancelSellOrderAsync(orderId, seller));

        Assert.Equal(500m, await Wallets.GetBalanceAsync(seller));
        Assert.Equal(0m, daemon.Ledger.BalanceOf("escrow"));
        Assert.DoesNotContain(Escrow.GetActiveOrders(), o => o.OrderId == orderId);
        Assert.Equal(SwapOrderStatus.Cancelled, Escrow.GetOrdersBySeller(seller).Single().Status);
    }

    [Fact]
    public async Task AnAmountBelow50OrAboveTheOffer_IsRefused()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;

        // Sell orders must be at least 50. The 49.99 order is refused before any coins move, so
        // 500 − 50 = 450 remains after the 50 order.
        await Assert.ThrowsAsync<ArgumentException>(() => Escrow.CreateSellOrderAsync(seller, 49.99m, 0.05m));
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 50m, 0.05m);
        // A buy larger than the 50 on offer is refused, even when it is larger by only a
        // hundredth.
        await Assert.ThrowsAsync<ArgumentException>(() => Escrow.CreateBuyEscrowAsync(orderId, buyer, 50.01m));

        Assert.Equal(450m, await Wallets.GetBalanceAsync(seller));
        Assert.Equal(50m, Escrow.GetOrdersBySeller(seller).Single().IxlazaAmount);
    }

    [Fact]
    public async Task SeveralEscrows_CannotOversellAnOrder()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 100m, 0.05m);

        var first = await Escrow.CreateBuyEscrowAsync(orderId, buyer, 60m);
        // After the first 60, only 40 of the 100 remain, so a second 60 is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => Escrow.CreateBuyEscrowAsync(orderId, buyer, 60m));

        // The first escrow's 60 × 0.05 = 3 USDC settles it, which leaves exactly 40 to buy.
        daemon.Ledger.DepositUsdc(first.DepositAddresses[0], 3m);
        Assert.True(await Escrow.ConfirmDepositAsync(first.EscrowId));
        Assert.Equal(40m, (await Escrow.CreateBuyEscrowAsync(orderId, buyer, 40m)).IxlazaAmount);
    }

    [Fact]
    public async Task ABuyOfZeroOrLess_IsRefused()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 100m, 0.05m);

        // Zero and negative amounts are refused, and the order keeps its full 100.
        await Assert.ThrowsAsync<ArgumentException>(() => Escrow.CreateBuyEscrowAsync(orderId, buyer, 0m));
        await Assert.ThrowsAsync<ArgumentException>(() => Escrow.CreateBuyEscrowAsync(orderId, buyer, -5m));

        Assert.Equal(100m, Escrow.GetOrdersBySeller(seller).Single().IxlazaAmount);
    }

    [Fact]
    public async Task ACancelledOrdersEscrow_DoesNotComplete()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 100m, 0.05m);
        var escrow = await Escrow.CreateBuyEscrowAsync(orderId, buyer, 100m);

        // Cancelling while an escrow is open returns all coins to the seller; a later deposit
        // cannot complete that escrow.
        Assert.True(await Escrow.CancelSellOrderAsync(orderId, seller));
        daemon.Ledger.DepositUsdc(escrow.DepositAddresses[0], 5m);

        Assert.False(await Escrow.ConfirmDepositAsync(escrow.EscrowId));
        Assert.Equal(EscrowStatus.Cancelled, escrow.Status);
        Assert.Equal(0m, await Wallets.GetBalanceAsync(buyer));
        Assert.Equal(500m, await Wallets.GetBalanceAsync(seller));
    }

    [Fact]
    public async Task APartialBuyMadeElsewhere_LeavesTheSellersOrderAtTheDaemonsRemainingAmount_AndCountsAsTheSellersTrade()
    {
        var (seller, buyer, daemon) = await MarketAsync();
        using var _ = daemon;
        uint orderId = await Escrow.CreateSellOrderAsync(seller, 50m, 0.05m);
        // The buy is opened, paid and released on the daemon's ledger itself, bypassing
        // SwapEscrowService, so the service learns of it only when it reads the daemon.
        var (addresses, usdc, error) = daemon.Ledger.OpenDeposit(orderId, buyer, 25m, 1);
        Assert.Null(error);
        daemon.Ledger.DepositUsdc(addresses![0], usdc);
        Assert.Null(daemon.Ledger.ReleaseEscrow(addresses[0]).Error);

        var swap = new MelleVo.Core.ViewModels.SwapViewModel();
        // Refreshing reads the daemon's remaining 25 of the 50 for the seller's order.
        await swap.RefreshOrdersAsync();

        Assert.Equal(25m, Assert.Single(swap.MyOrders).OfferAmount);
        var order = Escrow.GetOrdersBySeller(seller).Single();
        Assert.Equal((50m, SwapOrderStatus.PartiallyFilled), (order.OriginalIxlazaAmount, order.Status));
        // With VerifiedOnly set, the seller still appears, and the outside buy counts as one
        // trade.
        var offers = new MelleVo.Core.ViewModels.OfferViewModel { VerifiedOnly = true };
        await offers.LoadOffersAsync();
        var row = Assert.Single(offers.Offers);
        Assert.Equal((1, true), (row.TradeCount, row.IsVerified));
    }
}
