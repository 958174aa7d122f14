/*
 * Generates new addresses from the receive page until WalletService.MaxWallets is reached,
 * checking after each one that the new wallet is named, selected and current. At the limit the
 * commands refuse. A key-cleared unlock of the last wallet with the test password then proves it
 * was stored under the session password.
 */
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Pages;

public class ReceiveTests
{
    [Fact]
    public async Task NewAddress_AddsAWalletUnderTheSessionPassword_UpToFive()
    {
        await TestWallets.StartFreshAsync();
        var first = await TestWallets.CreateAsync("Ark");
        using var daemon = StandInDaemon.Start((first.Address, 7m));
        var vm = new ReceiveViewModel();
        await vm.InitializeAsync();
        Assert.Equal(first.Address, vm.SelectedAddress);
        Assert.Equal("7.00000000 IXLAZA", vm.WalletAddresses.Single().BalanceDisplay);

        // Starts at 2 because the first wallet already exists.
        for (int count = 2; count <= WalletService.MaxWallets; count++)
        {
            Assert.True(vm.GenerateNewAddressCommand.CanExecute(null));
            vm.GenerateNewAddressCommand.Execute(null);
            Assert.True(vm.ShowNewAddressDialog);
            string name = vm.NextAddressName;
            vm.ConfirmNewAddressCommand.Execute(null);
            await Eventually.True(() => vm.WalletAddresses.Count == count && !vm.IsGeneratingAddress, $"address {count}");

            var made = WalletService.Instance.Wallets.Last();
            Assert.Equal(name, made.Name);
            Assert.Equal(made.Address, vm.SelectedAddress);
            Assert.Equal(made.Address, WalletService.Instance.CurrentAddress);
            Assert.False(vm.ShowNewAddressDialog);
            Assert.True(vm.ShowPostGenesisBanner);
        }

        Assert.Equal(WalletService.MaxWallets, WalletService.Instance.Wallets.Select(w => w.Address).Distinct().Count());
        Assert.False(vm.CanGenerateNewAddress);
        Assert.False(vm.GenerateNewAddressCommand.CanExecute(null));
        Assert.False(vm.ConfirmNewAddressCommand.CanExecute(null));

        WalletService.Instance.ClearCachedKeys();
        // Index MaxWallets − 1 is the last wallet made, unlocked after the cached keys are gone.
        Assert.True(await WalletService.Instance.UnlockWalletAsync(WalletService.MaxWallets - 1, TestWallets.Password, false));
    }
}
