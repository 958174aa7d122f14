/*
 * Opens each main page in a headless window and reads the text it shows once the page's own
 * asynchronous loading has finished. Data comes from real wallet files, HistoryTests' wallet with
 * four transactions, and a StandInDaemon for balances. Texts flattens every TextBlock so
 * assertions can look for formatted values.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Pages;

/// <summary>Each page as the main window shows it: built, attached, and filled from the wallet.</summary>
public class PageViewTests
{
    private static Window Show(Control view)
    {
        // Unlike the offers tests, no jobs are run here; each test waits or runs them itself.
        var window = new Window { Content = view, Width = 1200, Height = 1000 };
        window.Show();
        return window;
    }

    private static List<string> Texts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public async Task Dashboard_ShowsTheBalance_AndTheLatestTransactions_NeverAStandInFigure()
    {
        var me = await HistoryTests.WalletWithHistoryAsync();
        using var daemon = StandInDaemon.Start((me, 42.5m));
        var view = new DashboardView();
        var window = Show(view);
        var balance = view.FindControl<TextBlock>("BalanceValue")!;
        // The balance is shown with eight decimals, so 42.5 must appear in its N8 form.
        await Eventually.True(() => balance.Text == 42.5m.ToString("N8"), "the balance");
        await Eventually.True(() => view.FindControl<ItemsControl>("TransactionsItemsControl")!.ItemCount == 4, "the transactions");
        Dispatcher.UIThread.RunJobs();

        var texts = Texts(view);
        Assert.Contains("3.0000 IXLAZA", texts);
        Assert.Contains("mining-block-7", texts);
        // None of these fixed figures may appear in place of the wallet's real numbers.
        Assert.DoesNotContain(texts, t => t.Contains("125,847") || t.Contains("1,234.56") || t.Contains("8.50%") || t.Contains("25,848"));

        // Coins that arrive while the dashboard is open show there, as in the header.
        daemon.Ledger.Credit(me, 7.5m);
        // Checking balances now, instead of waiting, pushes the credited 7.5 to the page, so the
        // shown balance becomes 42.5 + 7.5 = 50.
        await BalanceMonitorService.Instance.CheckBalancesAsync();
        await Eventually.True(() => balance.Text == 50m.ToString("N8"), "the new balance");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Receive_ShowsTheAddresses_WithBalances_AndTheSelectedOnesQrCode()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync("Ark");
        using var daemon = StandInDaemon.Start((wallet.Address, 12m));
        var view = new ReceiveView();
        var window = Show(view);
        await Eventually.True(() => view.FindControl<TextBlock>("CurrentAddressText")!.Text == wallet.Address, "the address");
        await Eventually.True(() => Texts(view).Contains("12.00000000 IXLAZA"), "the balance");

        Assert.NotNull(view.FindControl<Image>("QrCodeImage")!.Source);
        // Shows one address out of a limit of five.
        Assert.Contains(LanguageService.Instance.Get("receive_address_count", 1, 5), Texts(view));
        Assert.Contains(wallet.Address, Texts(view.FindControl<ItemsControl>("AddressList")!));
        window.Close();
    }

    [AvaloniaFact]
    public async Task History_ShowsTheRows_AReceiptAsComplete_AndADoubleTapOpensItsDetails()
    {
        await HistoryTests.WalletWithHistoryAsync();
        var view = new HistoryView();
        var window = Show(view);
        var list = view.FindControl<ItemsControl>("TransactionList")!;
        await Eventually.True(() => list.ItemCount == 4, "the rows");
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("+5.00 IXLAZA", Texts(list));
        Assert.Contains("-3.00 IXLAZA", Texts(list));
        Assert.Equal(2, Texts(list).Count(t => t == LanguageService.Instance.Get("tx_status_complete")));

        Window? opened = null;
        // A class handler catches whichever window opens next; disposing it at the end removes the
        // handler.
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => opened = (Window)sender!);
        var firstRow = list.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "-3.00 IXLAZA");
        // Two clicks on the same row make the double tap that opens the details window.
        Eventually.Click(window, firstRow);
        Eventually.Click(window, firstRow);
        var details = Assert.IsType<TransactionDetailsDialog>(opened?.Content);
        // The details dialog shows the amount with six decimals, unlike the row's two.
        Assert.Equal("-3.000000", details.FindControl<TextBlock>("AmountText")!.Text);
        opened!.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void AddressBook_ShowsTheSavedAddresses()
    {
        AddressBookTests.StartEmpty();
        var view = new AddressBookView();
        var window = Show(view);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Genesis", Texts(view));
        Assert.Contains("SX1BgBAxQE4VuZoGnEUV8LH35JFwT12oNrf", Texts(view));
        window.Close();
    }
}
