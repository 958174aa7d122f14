using System.Text;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Pages;

public class HistoryTests
{
    private static readonly string Other = "SX" + new string('2', 33);

    /// <summary>A wallet whose history holds a send, a receipt, a stake and a block reward.</summary>
    internal static async Task<string> WalletWithHistoryAsync()
    {
        await TestWallets.StartFreshAsync();
        var me = (await TestWallets.CreateAsync("Ark")).Address;
        var now = DateTime.UtcNow;
        var history = PersistentDataService.Instance;
        await history.AddTransactionAsync(new Transaction { TxHash = "aa11sent", Type = TransactionType.Send, FromAddress = me, ToAddress = Other, Amount = 3m, Status = TransactionStatus.Completed, Timestamp = now.AddMinutes(-4) });
        await history.AddTransactionAsync(new Transaction { Type = TransactionType.Receive, ToAddress = me, Amount = 5m, Status = TransactionStatus.Confirmed, Timestamp = now.AddMinutes(-3) });
        await history.AddTransactionAsync(new Transaction { TxHash = "bb22stake", Type = TransactionType.Send, FromAddress = me, ToAddress = Other, Amount = 2m, Extra = Encoding.UTF8.GetBytes("stake"), Timestamp = now.AddMinutes(-2) });
        await history.AddTransactionAsync(new Transaction { TxHash = "mining-block-7", Type = TransactionType.Receive, ToAddress = me, Amount = 50m, Timestamp = now.AddMinutes(-1) });
        return me;
    }

    [Fact]
    public async Task History_FiltersByTypeAndSearch_AndDeletesARow()
    {
        var me = await WalletWithHistoryAsync();
        var vm = new HistoryViewModel();
        await vm.InitializeAsync();
        Assert.Equal(4, vm.Transactions.Count);

        vm.FilterType = "Sent";
        Assert.Equal("aa11sent", vm.Transactions.Single().TxHash);
        vm.FilterType = "Received";
        var receipt = vm.Transactions.Single();
        Assert.Equal(5m, receipt.Amount);
        Assert.Equal(LanguageService.Instance.Get("tx_status_complete"), receipt.StatusDisplay);
        vm.FilterType = LanguageService.Instance.Get("filter_staking");
        Assert.Equal("bb22stake", vm.Transactions.Single().TxHash);
        vm.FilterType = "Mining";
        Assert.Equal(50m, vm.Transactions.Single().Amount);

        vm.FilterType = "All";
        vm.SearchQuery = "BB22";
        Assert.Equal("bb22stake", vm.Transactions.Single().TxHash);
        vm.SearchQuery = "nothing like it";
        Assert.Empty(vm.Transactions);
        Assert.Equal(LanguageService.Instance.Get("hist_total", 0, 0), vm.TotalTransactionsDisplay);

        vm.SearchQuery = "";
        vm.DeleteTransactionCommand.Execute(vm.Transactions.First(t => t.TxHash == "aa11sent"));
        await Eventually.True(() => vm.Transactions.Count == 3, "the deletion");
        Assert.DoesNotContain((await PersistentDataService.Instance.GetTransactionsAsync(me)), t => t.TxHash == "aa11sent");
    }
}
