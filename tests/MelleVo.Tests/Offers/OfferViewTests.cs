/*
 * Drives the offers page and the swap page through real clicks and typing in a headless window. A
 * StandInDaemon holds the chain and the USDC ledger, and the shared WalletService and
 * SwapEscrowService singletons hold wallets and orders. Each test resets the wallets, creates its
 * own, starts the daemon with 500 IXLAZA for one address and opens the view. It then waits with
 * Eventually for the view model's asynchronous loads before acting. Balances are read back from
 * WalletService and USDC from the daemon's ledger, so each step is checked both on screen and in
 * the money it moved.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Offers;

/// <summary>
/// The offers page and the swap page as the program opens them (new OfferView(), new SwapView()),
/// driven with the headless mouse and keyboard against the daemon stand-in.
/// </summary>
public class OfferViewTests
{
    private static WalletService Wallets => WalletService.Instance;

    /// <summary>
    /// The stand-in with 500 IXLAZA for the address, stopped off the UI thread: the stop blocks on
    /// tasks that would wait for this thread.
    /// </summary>
    private static Daemon StartDaemon(string address) => new(StandInDaemon.Start((address, 500m)));

    /// <summary>
    /// Lets the tests write await using for the daemon, so it is stopped through the off-thread
    /// path even when an assertion fails, and exposes its ledger for paying and reading USDC.
    /// </summary>
    private sealed class Daemon(StandInDaemon daemon) : IAsyncDisposable
    {
        public IxlazaDaemon.Ledger Ledger => daemon.Ledger;
        public async ValueTask DisposeAsync() => await Task.Run(daemon.Dispose);
    }

    private static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1280, Height = 900 };
        window.Show();
        // Runs the queued dispatcher work so the view is laid out and its controls exist before
        // the test looks them up.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Finds the one visual button bound to the command; item narrows it to the row whose
    /// DataContext is that object, as for per-offer buttons. Single throws when none or several
    /// match, so an ambiguous layout fails the test here.
    /// </summary>
    private static Button ButtonFor(Control view, System.Windows.Input.ICommand command, object? item = null) =>
        view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command && (item == null || b.DataContext == item));

    [AvaloniaFact]
    public async Task OfferView_SellOfferFromTheDialog_LocksTheCoins_AndItsCancelButtonReturnsThem()
    {
        await TestWallets.StartFreshAsync();
        var seller = await TestWallets.CreateAsync("Seller");
        await using var daemon = StartDaemon(seller.Address);
        var view = new OfferView();
        var window = Show(view);
        var vm = Assert.IsType<OfferViewModel>(view.DataContext);
        // The view model loads wallets asynchronously; acting before the one wallet is listed and
        // loading has ended would click an empty page.
        await Eventually.True(() => vm.Wallets.Count == 1 && !vm.IsLoading);
        Assert.Single(view.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("walletCard"));

        Eventually.Click(window, ButtonFor(view, vm.OpenCreateOfferDialogCommand));
        Assert.True(view.FindControl<Border>("CreateOfferOverlay")!.IsVisible);
        Eventually.Type(window, view.FindControl<TextBox>("SellAmountBox")!, "120");
        Eventually.Type(window, view.FindControl<TextBox>("SellPriceBox")!, "0.05");
        // 120 of the 500 go into the offer, so 380 should stay spendable once it exists.
        Eventually.Click(window, view.FindControl<Button>("CreateOfferButton")!);
        await Eventually.True(() => vm.Offers.Any(o => o.IsMyOffer));

        Assert.False(view.FindControl<Border>("CreateOfferOverlay")!.IsVisible);
        Assert.Equal(380m, await Wallets.GetBalanceAsync(seller.Address));
        Assert.True(vm.Wallets[0].HasOffer);
        var mine = vm.Offers.Single(o => o.IsMyOffer);
        // On one's own offer the row's trade button acts as the cancel button; its brush must
        // match the colour the row model gives.
        var cancel = ButtonFor(view, vm.TradeCommand, mine);
        Assert.Equal(Avalonia.Media.Color.Parse(mine.ButtonBackground), Assert.IsAssignableFrom<Avalonia.Media.ISolidColorBrush>(cancel.Background).Color);
        Eventually.Click(window, cancel);
        // Cancelling returns the 120, which restores 500, and the wallet card no longer shows an
        // offer.
        await Eventually.True(() => !vm.Offers.Any(o => o.IsMyOffer));

        Assert.Equal(500m, await Wallets.GetBalanceAsync(seller.Address));
        Assert.False(vm.Wallets[0].HasOffer);
        window.Close();
    }

    [AvaloniaFact]
    public async Task OfferView_Buy_ConfirmedInTheDialog_ShowsTheDepositQr_ThenTheVerifiedAndSuccessCards()
    {
        await TestWallets.StartFreshAsync();
        var buyer = await TestWallets.CreateAsync("Buyer");
        // The seller is made with WalletService directly, so the page lists two wallets; the
        // daemon funds only the seller.
        var seller = await Wallets.CreateWalletAsync("Seller", TestWallets.Password);
        await using var daemon = StartDaemon(seller.Address);
        // The 200-coin order at 0.05 exists before the page opens, so the first load must show it.
        await SwapEscrowService.Instance.CreateSellOrderAsync(seller.Address, 200m, 0.05m);
        var view = new OfferView();
        var window = Show(view);
        var vm = Assert.IsType<OfferViewModel>(view.DataContext);
        await Eventually.True(() => vm.Offers.Any(o => o.SellerAddress == seller.Address) && vm.Wallets.Count == 2);

        var offer = vm.Offers.Single(o => o.SellerAddress == seller.Address);
        Eventually.Click(window, ButtonFor(view, vm.TradeCommand, offer));
        Assert.True(view.FindControl<Border>("BuyDialogOverlay")!.IsVisible);
        var amountBox = view.FindControl<TextBox>("BuyAmountBox")!;
        // Cleared first so the typed text becomes the whole amount rather than being added to what
        // the box held.
        amountBox.Text = "";
        Eventually.Type(window, amountBox, "100");
        Eventually.Click(window, view.FindControl<Button>("BuyButton")!);
        var confirm = view.FindControl<ConfirmationDialog>("DepositConfirmationDialog")!;
        await Eventually.True(() => confirm.IsVisible);
        // 100 IXLAZA at 0.05 each asks for 5 USDC, shown with two decimals.
        Assert.Contains("5.00 USDC", confirm.FindControl<TextBlock>("MessageText")!.Text);
        Eventually.Click(window, confirm.FindControl<Button>("ConfirmButton")!);
        await Eventually.True(() => vm.ShowDepositDialog);

        Assert.False(confirm.IsVisible);
        Assert.NotNull(view.FindControl<Image>("DepositQrCodeImage")!.Source);
        // Pays 5 USDC to the burner address that the QR dialog shows; the test reads a null result
        // as the ledger accepting the deposit.
        Assert.Null(daemon.Ledger.DepositUsdc(vm.DepositBurnerAddress!, 5m));
        await Eventually.True(() => vm.ShowDepositConfirmation);
        await Eventually.True(() => view.FindControl<Panel>("QuantumAnimationHost")!.Children.Count > 0);
        // Verification has moved 100 IXLAZA to the buyer and the 5 USDC to the seller on the
        // ledger.
        Assert.Equal(100m, await Wallets.GetBalanceAsync(buyer.Address));
        Assert.Equal(5m, daemon.Ledger.UsdcBalanceOf(seller.Address));

        // Called directly to leave the verified card; the swap animation host then fills, and the
        // amount received is the 100 bought.
        vm.CompleteDepositConfirmation();
        await Eventually.True(() => view.FindControl<Panel>("QuantumSwapAnimationHost")!.Children.Count > 0);
        Assert.Equal(100, vm.QuantumAmountReceived);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SwapView_CreateCancelAndFlip_ThenAnotherWalletTakesTheOfferByDeposit()
    {
        await TestWallets.StartFreshAsync();
        var maker = await TestWallets.CreateAsync("Maker");
        var taker = await Wallets.CreateWalletAsync("Taker", TestWallets.Password);
        await using var daemon = StartDaemon(maker.Address);
        var view = new SwapView();
        var window = Show(view);
        var vm = Assert.IsType<SwapViewModel>(view.DataContext);

        // 100 IXLAZA for 5 USDC gives 5 / 100 = 0.05 per coin.
        vm.OfferAmount = "100";
        vm.RequestAmount = "5";
        Assert.Equal(0.05m, vm.ExchangeRate);
        Eventually.Click(window, ButtonFor(view, vm.SwapAssetsCommand));
        // Flipping swaps the two assets and carries the request amount into the offer field.
        Assert.Equal(("USDC", "IXLAZA", "5"), (vm.SelectedOfferAsset, vm.SelectedRequestAsset, vm.OfferAmount));
        Eventually.Click(window, ButtonFor(view, vm.CreateOfferCommand));
        // With USDC on offer, the create ends in an error and no order is listed.
        await Eventually.True(() => vm.ErrorMessage != null);
        Assert.Empty(vm.MyOrders);

        Eventually.Click(window, ButtonFor(view, vm.SwapAssetsCommand));
        Eventually.Click(window, ButtonFor(view, vm.CreateOfferCommand));
        await Eventually.True(() => vm.MyOrders.Count == 1);
        // Flipped back, the offer locks 100 of the maker's 500.
        Assert.Equal(400m, await Wallets.GetBalanceAsync(maker.Address));
        Eventually.Click(window, ButtonFor(view, vm.CancelOfferCommand, vm.MyOrders[0]));
        await Eventually.True(() => vm.MyOrders.Count == 0);
        Assert.Equal(500m, await Wallets.GetBalanceAsync(maker.Address));

        vm.OfferAmount = "100";
        vm.RequestAmount = "5";
        Eventually.Click(window, ButtonFor(view, vm.CreateOfferCommand));
        await Eventually.True(() => vm.MyOrders.Count == 1);
        // Selecting the taker's wallet makes the maker's order belong to someone else: after a
        // refresh it leaves MyOrders and is listed among the active orders.
        Wallets.SetSelectedAddress(taker.Address);
        Eventually.Click(window, ButtonFor(view, vm.RefreshOrdersCommand));
        await Eventually.True(() => vm.MyOrders.Count == 0 && vm.ActiveOrders.Count == 1);
        Eventually.Click(window, ButtonFor(view, vm.TakeOfferCommand, vm.ActiveOrders[0]));
        await Eventually.True(() => vm.StatusMessage != null);

        // The deposit address is read from the status message as USDC followed by 36 upper-case
        // hex digits.
        var depositAddress = Regex.Match(vm.StatusMessage!, "USDC[0-9A-F]{36}").Value;
        Assert.Null(daemon.Ledger.DepositUsdc(depositAddress, 5m));
        // Once the 5 USDC arrives the order is filled and leaves the list; the taker holds 100 and
        // the maker 5 USDC.
        await Eventually.True(() => vm.ActiveOrders.Count == 0);
        Assert.Equal(100m, await Wallets.GetBalanceAsync(taker.Address));
        Assert.Equal(5m, daemon.Ledger.UsdcBalanceOf(maker.Address));
        window.Close();
    }
}
