namespace MelleVo.Core.Services;

/// <summary>
/// Money events the desktop's TransactionSoundService plays a sound for. Core raises them; it plays nothing itself.
/// </summary>
public static class TransactionSoundEvents
{
    /// <summary>Address, previous balance, new balance.</summary>
    public static event Action<string, decimal, decimal>? OnBalanceIncreased;

    /// <summary>USDC amount of a verified escrow deposit.</summary>
    public static event Action<decimal>? OnDepositVerified;

    /// <summary>Height and reward of a block the miner found.</summary>
    public static event Action<long, decimal>? OnBlockMined;

    public static void RaiseBalanceIncreased(string address, decimal previousBalance, decimal newBalance) =>
        OnBalanceIncreased?.Invoke(address, previousBalance, newBalance);

    public static void RaiseDepositVerified(decimal usdcAmount) => OnDepositVerified?.Invoke(usdcAmount);

    public static void RaiseBlockMined(long height, decimal reward) => OnBlockMined?.Invoke(height, reward);
}
