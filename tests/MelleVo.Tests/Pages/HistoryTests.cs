using System.Text;
using Avalonia.Headless.XUnit;
using IxlazaDaemon;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Mining;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Pages;

public class HistoryTests
{
    /// <summary>
    /// SX followed by 33 twos, used as the other party of the seeded sends.
    /// </summary>
    private static readonly string Other = "SX" + new string('2', 33);

    /// <summary>A wallet whose history holds a send, a receipt, a stake and a block reward.</summary>
    internal static async Task<string> WalletWithHistoryAsync()
    {
        await TestWallets.StartFreshAsync();
        var me = (await TestWallets.CreateAsync("Ark")).Address;
        var now = DateTime.UtcNow;
        var history = PersistentDataService.Instance;
        // Rows are seeded oldest first, one minute apart; this Completed send's hash is the one
        // the filters and the deletion look for.
        await history.AddTransactionAsync(new Transaction { TxHash = "aa11sent", Type = TransactionType.Send, FromAddress = me, ToAddress = Other, Amount = 3m, Status = TransactionStatus.Completed, Timestamp = now.AddMinutes(-4) });
        // A Confirmed receipt with no hash; the test expects it to read as complete with 10
        // confirmations.
        await history.AddTransactionAsync(new Transaction { Type = TransactionType.Receive, ToAddress = me, Amount = 5m, Status = TransactionStatus.Confirmed, Timestamp = now.AddMinutes(-3) });
        // A send with no status whose Extra bytes read stake; the staking filter picks it, and it
        // shows 0 confirmations.
        await history.AddTransactionAsync(new Transaction { TxHash = "bb22stake", Type = TransactionType.Send, FromAddress = me, ToAddress = Other, Amount = 2m, Extra = Encoding.UTF8.GetBytes("stake"), Timestamp = now.AddMinutes(-2) });
        // A receipt whose hash starts with mining-block, the one row the Mining filter keeps.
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

        // Each FilterType assignment refreshes Transactions at once, and each filter here leaves
        // exactly one row.
        vm.FilterType = "Sent";
        Assert.Equal("aa11sent", vm.Transactions.Single().TxHash);
        vm.FilterType = "Received";
        var receipt = vm.Transactions.Single();
        Assert.Equal(5m, receipt.Amount);
        Assert.Equal(LanguageService.Instance.Get("tx_status_complete"), receipt.StatusDisplay);
        Assert.Equal("10", receipt.ConfirmationsDisplay);
        // The staking filter is given as its localized label, while the other filters use English
        // names.
        vm.FilterType = LanguageService.Instance.Get("filter_staking");
        Assert.Equal("bb22stake", vm.Transactions.Single().TxHash);
        Assert.Equal("0", vm.Transactions.Single().ConfirmationsDisplay); // still pending
        vm.FilterType = "Mining";
        Assert.Equal(50m, vm.Transactions.Single().Amount);

        vm.FilterType = "All";
        // Search ignores case: BB22 finds bb22stake.
        vm.SearchQuery = "BB22";
        Assert.Equal("bb22stake", vm.Transactions.Single().TxHash);
        vm.SearchQuery = "nothing like it";
        Assert.Empty(vm.Transactions);
        // With no match, the total line is hist_total formatted with two zeros.
        Assert.Equal(LanguageService.Instance.Get("hist_total", 0, 0), vm.TotalTransactionsDisplay);

        vm.SearchQuery = "";
        var dropped = vm.Transactions.First();
        await vm.InitializeAsync(); // the refresh drops the old rows, which no longer follow the language
        // The dropped row must raise no PropertyChanged while the language is switched away and
        // back.
        int raised = 0;
        dropped.PropertyChanged += (_, _) => raised++;
        LanguageService.Instance.SetLanguage("sk");
        LanguageService.Instance.SetLanguage("en");
        Assert.Equal(0, raised);
        // The command deletes asynchronously, so the test waits for the count to reach 3 before
        // checking storage.
        vm.DeleteTransactionCommand.Execute(vm.Transactions.First(t => t.TxHash == "aa11sent"));
        await Eventually.True(() => vm.Transactions.Count == 3, "the deletion");
        Assert.DoesNotContain((await PersistentDataService.Instance.GetTransactionsAsync(me)), t => t.TxHash == "aa11sent");
    }

    /// <summary>The wallet's history as the history page shows it.</summary>
    private static async Task<List<TransactionDisplayItem>> RowsOf(string address) =>
        (await PersistentDataService.Instance.GetTransactionsAsync(address)).Select(t => new TransactionDisplayItem(t, address)).ToList();

    [AvaloniaFact]
    public async Task CreditsTheProgramRecords_ASendBetweenItsWallets_AVaultLockAndUnlockWithItsReward_AndBlocks_ShowOnceUnderTheirType()
    {
        await TestWallets.StartFreshAsync();
        HydraV1VolunteerHostManager.Instance.SetConsent(false);
        var main = (await TestWallets.CreateAsync("Main")).Address;
        var second = (await TestWallets.CreateAsync("Second")).Address;
        using var daemon = StandInDaemon.Start((main, 100m));
        daemon.Ledger.MiningDifficulty = 1;
        var receipts = new List<(string Address, decimal Amount)>();
        // Each receipt is stored as the address and the rise, now minus previous, e.g. 100 to 107
        // gives 7.
        Action<string, decimal, decimal> onReceipt = (address, previous, now) => receipts.Add((address, now - previous));
        BalanceMonitorService.OnBalanceIncreased += onReceipt;
        try
        {
            // A first check before any activity, so the monitor starts from the funded 100.
            await BalanceMonitorService.Instance.CheckBalancesAsync();

            var send = new SendViewModel();
            await send.InitializeAsync();
            (send.RecipientAddress, send.Amount) = (second, "12.5");
            await send.SendTransactionAsync();
            Assert.True(send.TxHash != null, send.ErrorMessage);

            var vault = new StakeVaultViewModel();
            await vault.InitializeAsync();
            (vault.LockAmount, vault.LockDays) = ("5", 7);
            Assert.True(await vault.LockAsync(), vault.StatusMessage);
            // Moving the stake clock eight days ahead passes the seven-day lock, so the unlock is
            // allowed.
            daemon.Ledger.StakeClockOffset = TimeSpan.FromDays(8);
            await vault.RefreshAsync();
            Assert.True(await vault.UnlockAsync(vault.ActiveLocks.Single()), vault.StatusMessage);

            var miner = MiningConsoleTests.Answering(burn: true, consent: true);
            try
            {
                await miner.StartMiningAsync();
                await Eventually.True(() => miner.BlocksMined > 0, "a block");
            }
            finally
            {
                await miner.StopMiningAsync();
            }
            // Blocks are counted from the coinbase transactions; the loop waits up to 30 seconds
            // for that many Mining rows in the history.
            int blocks = daemon.Ledger.Transactions.Count(t => t.From == Ledger.CoinbaseSender);
            for (var waited = DateTime.UtcNow; (await RowsOf(main)).Count(r => r.Type == TransactionType.Mining) < blocks;)
            {
                Assert.True(DateTime.UtcNow - waited < TimeSpan.FromSeconds(30), "the block rows");
                await Task.Delay(20);
            }

            // The program's own credits are no receipts.
            await BalanceMonitorService.Instance.CheckBalancesAsync();
            Assert.Empty(receipts);

            var mainRows = await RowsOf(main);
            // One send, a stake and an unstake of 5 each, and one Mining row per block at the
            // block reward; both sides are sorted, so row order does not matter.
            var expected = new[]
            {
                (TransactionType.Send, 12.5m), (TransactionType.Stake, 5m), (TransactionType.Unstake, 5m),
            }.Concat(Enumerable.Repeat((TransactionType.Mining, Ledger.BlockReward), blocks));
            Assert.Equal(expected.Order(), mainRows.Select(r => (r.Type, r.Amount)).Order());
            Assert.Equal(send.TxHash, mainRows.Single(r => r.Amount == 12.5m).TxId);
            // The unlock returns the stake plus its reward; the unstake row shows only the reward
            // as its fee, e.g. a return of 5.02 reads +0.02 IXLAZA.
            var reward = vault.LastUnlockReturned - 5m;
            Assert.True(reward > 0);
            Assert.Equal($"+{reward:N2} IXLAZA", mainRows.Single(r => r.Type == TransactionType.Unstake).FeeDisplay);
            var dashboard = new DashboardViewModel();
            await dashboard.InitializeAsync();
            // Nothing stays staked after the unlock; the APY is the reward over the 5 staked,
            // times 100, e.g. 0.02 gives 0.4.
            Assert.Equal((0m, reward, reward / 5m * 100), (dashboard.StakedBalance, dashboard.StakingRewards, dashboard.StakingApy));
            // The second wallet's only row is the receipt that carries the send's hash.
            var received = Assert.Single(await RowsOf(second));
            Assert.Equal((TransactionType.Receive, 12.5m, send.TxHash), (received.Type, received.Amount, received.TxHash));

            // A payment from outside still is.
            daemon.Ledger.Credit(main, 7m);
            await BalanceMonitorService.Instance.CheckBalancesAsync();
            // The outside credit of 7 is the single receipt raised.
            Assert.Equal((main, 7m), Assert.Single(receipts));
        }
        finally
        {
            // The event is static, so the handler is removed to keep later tests from adding to
            // this list.
            BalanceMonitorService.OnBalanceIncreased -= onReceipt;
        }
    }
}
