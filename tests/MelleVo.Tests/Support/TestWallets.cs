using MelleVo.Core.Security;
using MelleVo.Core.Services;

namespace MelleVo.Tests.Support;

/// <summary>Wallets made through the real WalletService on the test data folder.</summary>
internal static class TestWallets
{
    public const string Password = "correct horse 42";

    /// <summary>No wallets, keys or selection; the seed-recovery guard starts over.</summary>
    public static async Task StartFreshAsync()
    {
        await WalletService.Instance.EraseAllWalletsAsync();
        SeedRecoveryGuard.Reset();
    }

    /// <summary>A new wallet (unlocked, selected when it is the first).</summary>
    public static Task<CreatedWallet> CreateAsync(string name = "Test", string password = Password) =>
        WalletService.Instance.CreateWalletAsync(name, password);
}
