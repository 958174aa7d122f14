/*
 * Drives StakeVaultViewModel against StandInDaemon and checks lock and unlock outcomes in both the
 * view model's balances and the daemon ledger. OpenVaultAsync initializes a new view model and
 * reads the address WalletService made current when the test wallet was created. Maturity is
 * reached by moving the ledger's StakeClockOffset forward and calling RefreshAsync, so the view
 * model reloads its locks. IsStakingInProgress is static, so it is shared by every view model
 * instance. That is why a second instance's lock is refused while the first one runs.
 */
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Vault;

/// <summary>The Synergy Vault's locks, through StakeVaultViewModel against the daemon stand-in.</summary>
public class StakeVaultTests
{
    private static async Task<(StakeVaultViewModel Vm, string Address)> OpenVaultAsync()
    {
        var vm = new StakeVaultViewModel();
        // InitializeAsync must finish before the balances and locks are read.
        await vm.InitializeAsync();
        return (vm, WalletService.Instance.CurrentAddress!);
    }

    [Fact]
    public async Task Lock_TenOfAFundedWallet_LeavesTheSpendableBalanceForAnActiveLock()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync();
        using var daemon = StandInDaemon.Start((wallet.Address, 100m));
        var (vm, address) = await OpenVaultAsync();

        vm.LockAmount = "10";
        vm.LockDays = 7;
        Assert.True(await vm.LockAsync(), vm.StatusMessage);

        // 100 funded minus 10 locked leaves 90 spendable, while the total stays 100.
        Assert.Equal(90m, daemon.Ledger.BalanceOf(address));
        Assert.Equal((90m, 10m, 100m), (vm.UnlockedBalance, vm.LockedBalance, vm.TotalBalance));
        var card = Assert.Single(vm.ActiveLocks);
        Assert.Equal((10m, 7, false, "LOCKED"), (card.Amount, card.Days, card.IsMatured, card.StatusText));
        // The same card object backs both the list and LastLock.
        Assert.Same(card, vm.LastLock);
        Assert.True(vm.ShowLockSuccess);
        Assert.False(StakeVaultViewModel.IsStakingInProgress);
    }

    [Fact]
    public async Task Unlock_IsRefusedBeforeTheSevenDays_AndReturnsTheCoinsWithTheIncentiveAfter()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync();
        using var daemon = StandInDaemon.Start((wallet.Address, 100m));
        var (vm, address) = await OpenVaultAsync();
        vm.LockAmount = "10";
        vm.LockDays = 7;
        Assert.True(await vm.LockAsync(), vm.StatusMessage);
        var card = Assert.Single(vm.ActiveLocks);

        // Before seven days the command is disabled, and a direct UnlockAsync call is refused too,
        // with no coins moved.
        Assert.False(vm.UnlockCommand.CanExecute(card));
        Assert.False(await vm.UnlockAsync(card));
        Assert.Contains("can't be unlocked before", vm.StatusMessage);
        Assert.Equal(90m, daemon.Ledger.BalanceOf(address));
        Assert.Single(vm.ActiveLocks);

        // One minute past seven days puts the lock past maturity.
        daemon.Ledger.StakeClockOffset = TimeSpan.FromDays(7) + TimeSpan.FromMinutes(1);
        await vm.RefreshAsync();
        // After the refresh, the card is read again from ActiveLocks, now marked matured.
        card = Assert.Single(vm.ActiveLocks);
        Assert.True(card.IsMatured);
        Assert.True(vm.UnlockCommand.CanExecute(card));
        Assert.True(await vm.UnlockAsync(card), vm.StatusMessage);

        decimal incentive = card.Incentive;
        Assert.True(incentive > 0);
        // The unlock returns the locked 10 plus the card's incentive, and the ledger balance rises
        // by the same sum.
        Assert.Equal(10m + incentive, vm.LastUnlockReturned);
        Assert.Equal(90m + 10m + incentive, daemon.Ledger.BalanceOf(address));
        Assert.Equal((90m + 10m + incentive, 0m), (vm.UnlockedBalance, vm.LockedBalance));
        Assert.Empty(vm.ActiveLocks);
        Assert.True(vm.ShowUnlockSuccess);
        // A matured lock pays once.
        Assert.False(await vm.UnlockAsync(card));
    }

    [Fact]
    public async Task StakingInProgress_HoldsTheFlagWhileALockIsUnderWay_AndRefusesAnother()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync();
        using var daemon = StandInDaemon.Start((wallet.Address, 100m));
        var (vm, address) = await OpenVaultAsync();
        var other = new StakeVaultViewModel { LockAmount = "5" };

        vm.LockAmount = "10";
        // The lock is not awaited, so the flags can be checked while it is under way.
        var locking = vm.LockAsync();
        Assert.True(StakeVaultViewModel.IsStakingInProgress);
        Assert.True(vm.IsSecuringVault);
        Assert.False(vm.LockCommand.CanExecute(null));
        // The other view model is refused because the static flag is up.
        Assert.False(await other.LockAsync());
        Assert.True(await locking, vm.StatusMessage);
        Assert.False(StakeVaultViewModel.IsStakingInProgress);
        Assert.False(vm.IsSecuringVault);

        // Refused locks leave the flag down and the coins where they were.
        vm.LockAmount = "1000";
        // 1000 is more than the 90 left, and "ten" below is not a number; both locks return false
        // without raising the flag.
        Assert.False(await vm.LockAsync());
        Assert.Contains("Insufficient", vm.StatusMessage);
        vm.LockAmount = "ten";
        Assert.False(await vm.LockAsync());
        Assert.False(StakeVaultViewModel.IsStakingInProgress);
        Assert.Equal(90m, daemon.Ledger.BalanceOf(address));
    }
}
