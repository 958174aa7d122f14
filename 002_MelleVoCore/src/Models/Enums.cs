namespace MelleVo.Core.Models
{
    /// <summary>
    /// Transaction status
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>Transaction is pending confirmation</summary>
        Pending = 0,

        /// <summary>Transaction is confirmed on chain</summary>
        Confirmed = 3,

        /// <summary>Transaction is completed</summary>
        Completed = 1,

        /// <summary>Transaction failed</summary>
        Failed = 2,

        /// <summary>Transaction was cancelled</summary>
        Cancelled = 4
    }

    /// <summary>
    /// Transaction type
    /// </summary>
    public enum TransactionType
    {
        /// <summary>Standard send transaction</summary>
        Send = 0,

        /// <summary>Standard send transaction</summary>
        Sent = 0,

        /// <summary>Incoming transaction</summary>
        Receive = 1,

        /// <summary>EasyBuy transaction</summary>
        Buy = 2,

        /// <summary>EasySwap transaction</summary>
        Swap = 3,

        /// <summary>Staking transaction</summary>
        Stake = 4,

        /// <summary>Unstaking transaction</summary>
        Unstake = 5,

        /// <summary>Mining reward transaction</summary>
        Mining = 6,

        /// <summary>Mining reward transaction (block reward)</summary>
        Coinbase = 6,

        /// <summary>Synergy cell entry</summary>
        SynergyCell = 7,

        /// <summary>Matrix point entry</summary>
        MatrixPoint = 8
    }

    /// <summary>
    /// Swap order status
    /// </summary>
    public enum SwapOrderStatus
    {
        /// <summary>Order is active and waiting for matching</summary>
        Active = 0,

        /// <summary>Order is partially filled</summary>
        PartiallyFilled = 1,

        /// <summary>Order is completely filled</summary>
        Filled = 2,

        /// <summary>Order was cancelled</summary>
        Cancelled = 3,

        /// <summary>Order has expired</summary>
        Expired = 4
    }

    /// <summary>
    /// Swap transaction status
    /// </summary>
    public enum SwapStatus
    {
        /// <summary>Swap open</summary>
        Open = 0,

        /// <summary>Swap partially filled</summary>
        PartiallyFilled = 1,

        /// <summary>Swap filled</summary>
        Filled = 2,

        /// <summary>Swap cancelled</summary>
        Cancelled = 3,

        /// <summary>Swap expired</summary>
        Expired = 4
    }

    /// <summary>
    /// Lock period for staking (in days)
    /// </summary>
    public enum LockPeriod
    {
        /// <summary>No lock period</summary>
        None = 0,

        /// <summary>No lock period</summary>
        NoLock = 0,

        /// <summary>7 days lock</summary>
        Days7 = 7,

        /// <summary>7 days lock</summary>
        SevenDays = 7,

        /// <summary>14 days lock</summary>
        Days14 = 14,

        /// <summary>14 days lock</summary>
        FourteenDays = 14,

        /// <summary>30 days lock</summary>
        Days30 = 30,

        /// <summary>30 days lock</summary>
        ThirtyDays = 30
    }

    /// <summary>
    /// Privacy mode for transactions
    /// </summary>
    public enum PrivacyMode
    {
        /// <summary>Standard transparent transaction</summary>
        Visible = 0,

        /// <summary>Standard transparent transaction</summary>
        Public = 0,

        /// <summary>Standard transparent transaction</summary>
        Transparent = 0,

        /// <summary>Invisible transaction - metadata hidden</summary>
        Invisible = 1,

        /// <summary>Stealth transaction - maximum privacy</summary>
        Stealth = 2
    }
}
