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

    private sealed class Daemon(StandInDaemon daemon) : IAsyncDisposable
    {
        public IxlazaDaemon.Ledger Ledger => daemon.Ledger;
        public async ValueTask DisposeAsync() => await Task.Run(daemon.Dispose);
    }

    private static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1280, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out");
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static void Click(Window window, Control target)
    {
        Dispatcher.UIThread.RunJobs();
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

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
        await Until(() => vm.Wallets.Count == 1 && !vm.IsLoading);
        Assert.Single(view.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("walletCard"));

        Click(window, ButtonFor(view, vm.OpenCreateOfferDialogCommand));
        Assert.True(view.FindControl<Border>("CreateOfferOverlay")!.IsVisible);
        Type(window, view.FindControl<TextBox>("SellAmountBox")!, "120");
        Type(window, view.FindControl<TextBox>("SellPriceBox")!, "0.05");
        Click(window, view.FindControl<Button>("CreateOfferButton")!);
        await Until(() => vm.Offers.Any(o => o.IsMyOffer));

        Assert.False(view.FindControl<Border>("CreateOfferOverlay")!.IsVisible);
        Assert.Equal(380m, await Wallets.GetBalanceAsync(seller.Address));
        Assert.True(vm.Wallets[0].HasOffer);
        var mine = vm.Offers.Single(o => o.IsMyOffer);
        var cancel = ButtonFor(view, vm.TradeCommand, mine);
        Assert.Equal(Avalonia.Media.Color.Parse(mine.ButtonBackground), Assert.IsAssignableFrom<Avalonia.Media.ISolidColorBrush>(cancel.Background).Color);
        Click(window, cancel);
        await Until(() => !vm.Offers.Any(o => o.IsMyOffer));

        Assert.Equal(500m, await Wallets.GetBalanceAsync(seller.Address));
        Assert.False(vm.Wallets[0].HasOffer);
        window.Close();
    }

    [AvaloniaFact]
    public async Task OfferView_Buy_ConfirmedInTheDialog_ShowsTheDepositQr_ThenTheVerifiedAndSuccessCards()
    {
        await TestWallets.StartFreshAsync();
        var buyer = await TestWallets.CreateAsync("Buyer");
        var seller = await Wallets.CreateWalletAsync("Seller", TestWallets.Password);
        await using var daemon = StartDaemon(seller.Address);
        await SwapEscrowService.Instance.CreateSellOrderAsync(seller.Address, 200m, 0.05m);
        var view = new OfferView();
        var window = Show(view);
        var vm = Assert.IsType<OfferViewModel>(view.DataContext);
        await Until(() => vm.Offers.Any(o => o.SellerAddress == seller.Address) && vm.Wallets.Count == 2);

        var offer = vm.Offers.Single(o => o.SellerAddress == seller.Address);
        Click(window, ButtonFor(view, vm.TradeCommand, offer));
        Assert.True(view.FindControl<Border>("BuyDialogOverlay")!.IsVisible);
        var amountBox = view.FindControl<TextBox>("BuyAmountBox")!;
        amountBox.Text = "";
        Type(window, amountBox, "100");
        Click(window, view.FindControl<Button>("BuyButton")!);
        var confirm = view.FindControl<ConfirmationDialog>("DepositConfirmationDialog")!;
        await Until(() => confirm.IsVisible);
        Assert.Contains("5.00 USDC", confirm.FindControl<TextBlock>("MessageText")!.Text);
        Click(window, confirm.FindControl<Button>("ConfirmButton")!);
        await Until(() => vm.ShowDepositDialog);

        Assert.False(confirm.IsVisible);
        Assert.NotNull(view.FindControl<Image>("DepositQrCodeImage")!.Source);
        Assert.Null(daemon.Ledger.DepositUsdc(vm.DepositBurnerAddress!, 5m));
        await Until(() => vm.ShowDepositConfirmation);
        await Until(() => view.FindControl<Panel>("QuantumAnimationHost")!.Children.Count > 0);
        Assert.Equal(100m, await Wallets.GetBalanceAsync(buyer.Address));
        Assert.Equal(5m, daemon.Ledger.UsdcBalanceOf(seller.Address));

        vm.CompleteDepositConfirmation();
        await Until(() => view.FindControl<Panel>("QuantumSwapAnimationHost")!.Children.Count > 0);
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

        vm.OfferAmount = "100";
        vm.RequestAmount = "5";
        Assert.Equal(0.05m, vm.ExchangeRate);
        Click(window, ButtonFor(view, vm.SwapAssetsCommand));
        Assert.Equal(("USDC", "IXLAZA", "5"), (vm.SelectedOfferAsset, vm.SelectedRequestAsset, vm.OfferAmount));
        Click(window, ButtonFor(view, vm.CreateOfferCommand));
        await Until(() => vm.ErrorMessage != null);
        Assert.Empty(vm.MyOrders);

        Click(window, ButtonFor(view, vm.SwapAssetsCommand));
        Click(window, ButtonFor(view, vm.CreateOfferCommand));
        await Until(() => vm.MyOrders.Count == 1);
        Assert.Equal(400m, await Wallets.GetBalanceAsync(maker.Address));
        Click(window, ButtonFor(view, vm.CancelOfferCommand, vm.MyOrders[0]));
        await Until(() => vm.MyOrders.Count == 0);
        Assert.Equal(500m, await Wallets.GetBalanceAsync(maker.Address));

        vm.OfferAmount = "100";
        vm.RequestAmount = "5";
        Click(window, ButtonFor(view, vm.CreateOfferCommand));
        await Until(() => vm.MyOrders.Count == 1);
        Wallets.SetSelectedAddress(taker.Address);
        Click(window, ButtonFor(view, vm.RefreshOrdersCommand));
        await Until(() => vm.MyOrders.Count == 0 && vm.ActiveOrders.Count == 1);
        Click(window, ButtonFor(view, vm.TakeOfferCommand, vm.ActiveOrders[0]));
        await Until(() => vm.StatusMessage != null);

        var depositAddress = Regex.Match(vm.StatusMessage!, "USDC[0-9A-F]{36}").Value;
        Assert.Null(daemon.Ledger.DepositUsdc(depositAddress, 5m));
        await Until(() => vm.ActiveOrders.Count == 0);
        Assert.Equal(100m, await Wallets.GetBalanceAsync(taker.Address));
        Assert.Equal(5m, daemon.Ledger.UsdcBalanceOf(maker.Address));
        window.Close();
    }
}
