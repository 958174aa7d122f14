using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelleVo.Core.Models;

namespace MelleVo.Core.Services
{
    /// <summary>
    /// IXLAZA ↔ USDC Escrow Swap Service
    /// 
    /// Manages sell orders, buy escrows with deposit addresses
    /// and expiry of escrows that receive no deposit.
    /// </summary>
    public class SwapEscrowService : IDisposable
    {
        /// <summary>
        /// The first access to Instance runs the constructor, which also starts the timeout
        /// monitor.
        /// </summary>
        private static readonly Lazy<SwapEscrowService> _lazyInstance = new(() => new SwapEscrowService());
        public static SwapEscrowService Instance => _lazyInstance.Value;

        // Constants
        private static readonly decimal MIN_SELL_IXLAZA = 50m;
        private static readonly decimal MAX_SELL_IXLAZA = 100000m;
        private static readonly decimal PLATFORM_FEE_BPS = 50m; // 0.5%
        private static readonly decimal USDC_TOLERANCE = 0.000001m; // 1 micro-USDC
        // Timeout configuration
        private const int DEPOSIT_ADDRESS_COUNT = 7;
        private const long TIMEOUT_SECONDS = 86400; // 24 hours
        // Services
        private readonly DaemonHttpService _daemonService;
        private readonly WalletService _walletService;
        // Synchronization
        private readonly ConcurrentDictionary<uint, SemaphoreSlim> _escrowLocks = new();
        private readonly ConcurrentDictionary<uint, SemaphoreSlim> _orderLocks = new();
        private readonly SemaphoreSlim _addressGenLock = new(1, 1);

        // State
        private readonly ConcurrentDictionary<uint, SellOrder> _sellOrders = new();
        private readonly ConcurrentDictionary<uint, BuyEscrow> _buyEscrows = new();
        private readonly ConcurrentDictionary<string, uint> _activeDepositAddresses = new();
        private uint _nextOrderId;
        private uint _nextEscrowId;
        // Cancellation
        private CancellationTokenSource? _monitoringCancellation;
        private bool _disposed;

        // Events
        public event Action<uint, SellOrder>? OnOrderCreated;
        public event Action<uint>? OnOrderCancelled;
        public event Action<uint, SellOrder>? OnOrderUpdated;
        public event Action<uint, uint>? OnEscrowCreated;
        public event Action<uint>? OnEscrowCompleted;
        public event Action<uint>? OnEscrowExpired;

        private SwapEscrowService()
        {
            _daemonService = DaemonHttpService.Instance;
            _walletService = WalletService.Instance;
            
            // Start monitoring for timeouts
            StartTimeoutMonitoring();
        }

        #region Sell Order Management

        /// <summary>
        /// Create a new IXLAZA sell order
        /// Locks IXLAZA in escrow
        /// </summary>
        public async Task<uint> CreateSellOrderAsync(
            string sellerAddress, 
            decimal ixlazaAmount, 
            decimal pricePerIxlaza,
            CancellationToken cancellationToken = default)
        {
            // Validate amount
            if (ixlazaAmount < MIN_SELL_IXLAZA || ixlazaAmount > MAX_SELL_IXLAZA)
            {
                // Both bounds are inclusive: 50 and 100000 are accepted.
                throw new ArgumentException($"IXLAZA amount must be between {MIN_SELL_IXLAZA} and {MAX_SELL_IXLAZA}");
            }

            // Lock IXLAZA in daemon escrow; the daemon names the order
            var orderId = await LockIxlazaInDaemonAsync(sellerAddress, ixlazaAmount, pricePerIxlaza);

            var order = new SellOrder
            {
                OrderId = orderId,
                SellerAddress = sellerAddress,
                IxlazaAmount = ixlazaAmount,
                OriginalIxlazaAmount = ixlazaAmount,
                PricePerIxlaza = pricePerIxlaza,
                Active = true,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Status = SwapOrderStatus.Active
            };

            // The order is stored only after the daemon has accepted the lock, and under the id
            // the daemon returned.
            _sellOrders[orderId] = order;
            OnOrderCreated?.Invoke(orderId, order);

            return orderId;
        }

        public async Task<bool> CancelSellOrderAsync(uint orderId, string sellerAddress, CancellationToken cancellationToken = default)
        {
            if (!_sellOrders.TryGetValue(orderId, out var order))
            {
                return false;
            }

            // Ownership is checked before waiting on the lock, so a wrong caller never blocks
            // others.
            if (order.SellerAddress != sellerAddress)
            {
                throw new UnauthorizedAccessException("Not authorized to cancel this order");
            }

            var orderLock = _orderLocks.GetOrAdd(orderId, _ => new SemaphoreSlim(1, 1));
            await orderLock.WaitAsync(cancellationToken);

            try
            {
                // Unlock IXLAZA (what is on offer and what pending escrows reserved)
                if (!await UnlockIxlazaInDaemonAsync(sellerAddress, order.IxlazaAmount, orderId))
                {
                    // On failure the order stays active and unchanged.
                    throw new InvalidOperationException("Failed to unlock IXLAZA in daemon escrow");
                }

                // Escrows still pending on this order become Cancelled when their deposit is
                // confirmed, because ExecuteSwapAsync checks Active.
                order.Active = false;
                order.Status = SwapOrderStatus.Cancelled;
                _sellOrders[orderId] = order;

                OnOrderCancelled?.Invoke(orderId);
                return true;
            }
            finally
            {
                orderLock.Release();
            }
        }

        public IEnumerable<SellOrder> GetActiveOrders()
        {
            // Lazily evaluated over the live dictionary, so the result reflects changes made while
            // it is enumerated.
            return _sellOrders.Values.Where(o => o.Active);
        }

        public IEnumerable<SellOrder> GetOrdersBySeller(string sellerAddress)
        {
            return _sellOrders.Values.Where(o => o.SellerAddress == sellerAddress);
        }

        #endregion

        #region Buy Escrow Creation

        /// <summary>
        /// Create a BUY escrow, generating 7 unique USDC deposit addresses
        /// The escrow expires after 24 hours
        /// </summary>
        public async Task<BuyEscrow> CreateBuyEscrowAsync(
            uint orderId, 
            string buyerAddress,
            decimal ixlazaAmount,
            CancellationToken cancellationToken = default)
        {
            if (!_sellOrders.TryGetValue(orderId, out var order))
            {
                throw new ArgumentException("Order not found");
            }

            if (!order.Active)
            {
                throw new InvalidOperationException("Order is not active");
            }

            if (ixlazaAmount <= 0)
            {
                throw new ArgumentException("IXLAZA amount must be above zero");
            }

            // An early check that avoids asking the daemon for addresses; it is repeated under the
            // lock before reserving.
            if (ixlazaAmount > order.IxlazaAmount)
            {
                throw new ArgumentException("Requested amount exceeds available");
            }

            // Generate escrow ID
            var escrowId = Interlocked.Increment(ref _nextEscrowId);
            
            // Generate 7 unique deposit addresses
            var depositAddresses = await GenerateDepositAddressesAsync(orderId, buyerAddress, ixlazaAmount, DEPOSIT_ADDRESS_COUNT);

            // Reserve the amount, so that several escrows cannot sell it twice
            var orderLock = _orderLocks.GetOrAdd(orderId, _ => new SemaphoreSlim(1, 1));
            // The order lock is taken only after the addresses exist, so a slow daemon call
            // doesn't block other work on the same order. The escrow id is consumed even if the
            // reservation below fails.
            await orderLock.WaitAsync(cancellationToken);
            try
            {
                // Check again under the order lock: address generation is awaited without it, so
                // in that time the order may have been cancelled or other escrows may have
                // reserved from it.
                if (!order.Active || ixlazaAmount > order.IxlazaAmount)
                {
                    throw new ArgumentException("Requested amount exceeds available");
                }
                // The reservation happens here, once. ExecuteSwapAsync does not subtract it again,
                // and ExpireOverdueEscrowsAsync adds it back if no deposit arrives.
                order.IxlazaAmount -= ixlazaAmount;
            }
            finally
            {
                orderLock.Release();
            }

            // Calculate USDC amount
            var usdcAmount = ixlazaAmount * order.PricePerIxlaza;
            // Basis points over 10000. For example, 100 IXLAZA at 0.25 gives 25 USDC and a fee of
            // 25 * 50 / 10000 = 0.125. The fee is recorded only; the deposit is compared against
            // UsdcAmount alone.
            var platformFee = usdcAmount * PLATFORM_FEE_BPS / 10000m;

            var escrow = new BuyEscrow
            {
                EscrowId = escrowId,
                OrderId = orderId,
                BuyerAddress = buyerAddress,
                SellerAddress = order.SellerAddress,
                IxlazaAmount = ixlazaAmount,
                UsdcAmount = usdcAmount,
                PlatformFee = platformFee,
                DepositAddresses = depositAddresses,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TIMEOUT_SECONDS,
                Status = EscrowStatus.AwaitingDeposit
            };

            _buyEscrows[escrowId] = escrow;
            
            // Register deposit addresses for monitoring
            foreach (var addr in depositAddresses)
            {
                // Each address maps to its escrow until the escrow completes or expires, when it
                // is removed again.
                _activeDepositAddresses[addr] = escrowId;
            }

            OnEscrowCreated?.Invoke(orderId, escrowId);
            return escrow;
        }

        #endregion

        #region Deposit Confirmation

        /// <summary>
        /// Marks the USDC deposit as confirmed and executes the swap
        /// </summary>
        public async Task<bool> ConfirmDepositAsync(uint escrowId, CancellationToken cancellationToken = default)
        {
            if (!_buyEscrows.TryGetValue(escrowId, out var escrow))
            {
                return false;
            }

            // Get or create per-escrow lock
            var escrowLock = _escrowLocks.GetOrAdd(escrowId, _ => new SemaphoreSlim(1, 1));
            await escrowLock.WaitAsync(cancellationToken);
            
            try
            {
                // Checked inside the lock, because ExpireOverdueEscrowsAsync or a concurrent
                // confirm may have changed the status since the lookup.
                if (escrow.Status != EscrowStatus.AwaitingDeposit)
                {
                    return false;
                }

                // The USDC must have arrived at the escrow's deposit addresses
                var deposit = await _daemonService.GetEscrowDepositAsync(escrow.DepositAddresses[0]);
                // Only the first deposit address is queried. The deposit is accepted when it is at
                // least UsdcAmount, so more than the price also passes.
                if (deposit == null || deposit.Received < escrow.UsdcAmount)
                {
                    return false;
                }

                // Set before the swap runs. If the swap then fails, the status becomes Failed or
                // Cancelled, and the check above makes later calls return false.
                escrow.Status = EscrowStatus.DepositConfirmed;
                _buyEscrows[escrowId] = escrow;
                TransactionSoundEvents.RaiseDepositVerified(escrow.UsdcAmount);

                // Immediately trigger swap execution, under the order's lock
                var orderLock = _orderLocks.GetOrAdd(escrow.OrderId, _ => new SemaphoreSlim(1, 1));
                await orderLock.WaitAsync(cancellationToken);
                try
                {
                    // Locks are always taken escrow first, then order, as in
                    // ExpireOverdueEscrowsAsync. Taking them in the other order anywhere could
                    // deadlock against these two paths.
                    return await ExecuteSwapAsync(escrowId, cancellationToken);
                }
                finally
                {
                    orderLock.Release();
                }
            }
            finally
            {
                escrowLock.Release();
            }
        }

        /// <summary>
        /// Execute IXLAZA ↔ USDC swap
        /// </summary>
        private async Task<bool> ExecuteSwapAsync(uint escrowId, CancellationToken cancellationToken = default)
        {
            if (!_buyEscrows.TryGetValue(escrowId, out var escrow))
            {
                return false;
            }

            // A cancelled order's escrow does not complete: its coins went back to the seller
            if (!_sellOrders.TryGetValue(escrow.OrderId, out var current) || !current.Active)
            {
                escrow.Status = EscrowStatus.Cancelled;
                return false;
            }

            // Transfer IXLAZA to buyer
            var txHash = await TransferIxlazaFromEscrowAsync(escrow.DepositAddresses[0]);

            if (string.IsNullOrEmpty(txHash))
            {
                escrow.Status = EscrowStatus.Failed;
                _buyEscrows[escrowId] = escrow;
                return false;
            }

            // Mark as complete
            escrow.Status = EscrowStatus.Completed;
            escrow.CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            escrow.TransactionHash = txHash;
            _buyEscrows[escrowId] = escrow;

            // Update sell order (the amount was reserved when the escrow was created)
            if (_sellOrders.TryGetValue(escrow.OrderId, out var order))
            {
                // The current escrow is already Completed at this point, so it doesn't count as
                // pending. The order is Filled only when nothing is left to reserve and no other
                // escrow for it still awaits or holds a confirmed deposit.
                if (order.IxlazaAmount <= 0 && !_buyEscrows.Values.Any(e => e.OrderId == order.OrderId && e.Status is EscrowStatus.AwaitingDeposit or EscrowStatus.DepositConfirmed))
                {
                    order.Active = false;
                    order.Status = SwapOrderStatus.Filled;
                }
                else
                {
                    order.Status = SwapOrderStatus.PartiallyFilled;
                }
                _sellOrders[escrow.OrderId] = order;
            }

            // Clean up deposit address tracking
            foreach (var addr in escrow.DepositAddresses)
            {
                _activeDepositAddresses.TryRemove(addr, out _);
            }

            OnEscrowCompleted?.Invoke(escrowId);
            return true;
        }

        /// <summary>
        /// Checks the escrow's deposit every <paramref name="interval"/> until the swap completes or
        /// the escrow ends otherwise (expired, cancelled, failed); returns its last status.
        /// </summary>
        public async Task<EscrowStatus> WaitForDepositAsync(uint escrowId, TimeSpan interval, CancellationToken cancellationToken = default)
        {
            // The loop ends as soon as the status leaves AwaitingDeposit. After a failed check it
            // waits one interval before trying again.
            while (_buyEscrows.TryGetValue(escrowId, out var escrow) && escrow.Status == EscrowStatus.AwaitingDeposit)
            {
                if (!await ConfirmDepositAsync(escrowId, cancellationToken))
                {
                    await Task.Delay(interval, cancellationToken);
                }
            }
            // An escrow id that isn't known is reported as Failed.
            return _buyEscrows.TryGetValue(escrowId, out var last) ? last.Status : EscrowStatus.Failed;
        }

        #endregion

        #region Daemon Blockchain Integration

        /// <summary>
        /// Lock IXLAZA in daemon escrow; returns the order id the daemon gives it
        /// </summary>
        private async Task<uint> LockIxlazaInDaemonAsync(string address, decimal amount, decimal pricePerIxlaza)
        {
            // The same ticks value goes into the signed text and into the request, so the two must
            // stay identical.
            long ticks = DateTimeOffset.UtcNow.Ticks;
            var (signature, runes) = await SignAsync(address, DaemonHttpService.EscrowLockText(address, amount, pricePerIxlaza, ticks));
            var reply = await _daemonService.LockEscrowAsync(address, amount, pricePerIxlaza, ticks, signature, runes);
            if (reply?.Success != true)
            {
                throw new InvalidOperationException($"Failed to lock IXLAZA in daemon escrow: {reply?.Error ?? "the daemon can't be reached"}");
            }
            return reply.OrderId;
        }

        /// <summary>
        /// Unlock IXLAZA in daemon escrow (all the order still holds)
        /// </summary>
        private async Task<bool> UnlockIxlazaInDaemonAsync(string address, decimal amount, uint orderId)
        {
            // The same ticks value is signed and sent, as in LockIxlazaInDaemonAsync.
            long ticks = DateTimeOffset.UtcNow.Ticks;
            var (signature, runes) = await SignAsync(address, DaemonHttpService.EscrowUnlockText(address, orderId, ticks));
            return (await _daemonService.UnlockEscrowAsync(orderId, address, ticks, signature, runes))?.Success == true;
        }

        /// <summary>
        /// Generate deposit addresses: the daemon hands them out for this part of the order
        /// </summary>
        private async Task<string[]> GenerateDepositAddressesAsync(uint orderId, string buyerAddress, decimal ixlazaAmount, int count)
        {
            // Wait for lock to prevent race conditions in address generation
            await _addressGenLock.WaitAsync();
            
            try
            {
                var reply = await _daemonService.OpenEscrowDepositAsync(orderId, buyerAddress, ixlazaAmount, count);
                // A successful reply with no addresses is treated as a failure, so an escrow never
                // ends up with an empty address list.
                if (reply?.Success != true || reply.Addresses.Length == 0)
                {
                    throw new InvalidOperationException($"No deposit address: {reply?.Error ?? "the daemon can't be reached"}");
                }
                return reply.Addresses;
            }
            finally
            {
                _addressGenLock.Release();
            }
        }

        /// <summary>
        /// Transfer IXLAZA from escrow to buyer: the daemon releases it once the deposit arrived
        /// </summary>
        private async Task<string> TransferIxlazaFromEscrowAsync(string depositAddress)
        {
            var reply = await _daemonService.ReleaseEscrowAsync(depositAddress);
            // A missing hash becomes an empty string, which ExecuteSwapAsync treats as a failed
            // transfer.
            return reply?.Success == true ? reply.TxHash ?? "" : "";
        }

        /// <summary>
        /// Signs a text with the address's SPHINCS+ key (registered with the daemon first)
        /// </summary>
        private async Task<(string Signature, string Runes)> SignAsync(string address, string text)
        {
            // The key must exist before the wallet is registered and the text signed, hence this
            // order.
            await _walletService.EnsureSphincsKeyAsync(address);
            await _walletService.EnsureWalletRegisteredAsync(address);
            return _walletService.SignTxWithRunes(Encoding.UTF8.GetBytes(text), address);
        }

        /// <summary>
        /// Adds the open orders the daemon holds that this service does not know yet (other
        /// wallets' orders, and this wallet's from an earlier run), and takes the amount the daemon
        /// still holds for each and its first amount (partly filled once some was sold); an order
        /// the daemon no longer holds was closed elsewhere and is no longer active here
        /// </summary>
        public async Task LoadOrdersAsync()
        {
            var reply = await _daemonService.GetEscrowOrdersAsync();
            if (reply == null)
            {
                return;
            }
            // Orders missing from the daemon's list are only marked inactive; their Status is left
            // unchanged. A null reply leaves every order as it was.
            foreach (var order in _sellOrders.Values.Where(o => o.Active && reply.Orders.All(e => e.OrderId != o.OrderId)))
            {
                order.Active = false;
            }
            foreach (var entry in reply.Orders)
            {
                // GetOrAdd keeps an order object already held here, so the amounts below overwrite
                // the local ones, including any reservations made by pending escrows.
                var order = _sellOrders.GetOrAdd(entry.OrderId, _ => new SellOrder
                {
                    OrderId = entry.OrderId,
                    SellerAddress = entry.Seller,
                    PricePerIxlaza = entry.Price,
                    Active = true,
                    CreatedAt = entry.CreatedAt,
                    Status = SwapOrderStatus.Active
                });
                order.IxlazaAmount = entry.Amount;
                order.OriginalIxlazaAmount = entry.OriginalAmount;
                // Status is only ever raised to PartiallyFilled here; it is not set back to Active
                // when the amounts are equal.
                if (entry.Amount < entry.OriginalAmount)
                {
                    order.Status = SwapOrderStatus.PartiallyFilled;
                }
            }
        }

        /// <summary>
        /// Sends USDC the wallet received for its sales to another USDC address; null, or why not
        /// </summary>
        public async Task<string?> WithdrawUsdcAsync(string fromAddress, string toAddress, decimal amount)
        {
            // The same ticks value is signed and sent; the method returns null on success,
            // otherwise the daemon's error or a fixed message.
            long ticks = DateTimeOffset.UtcNow.Ticks;
            var (signature, runes) = await SignAsync(fromAddress, DaemonHttpService.UsdcWithdrawText(fromAddress, toAddress, amount, ticks));
            var reply = await _daemonService.WithdrawUsdcAsync(fromAddress, toAddress, amount, ticks, signature, runes);
            return reply?.Success == true ? null : reply?.Error ?? "The daemon can't be reached";
        }

        #endregion

        #region Timeout Monitoring

        /// <summary>
        /// Monitor for expired escrows (24h timeout)
        /// </summary>
        private void StartTimeoutMonitoring()
        {
            _monitoringCancellation = new CancellationTokenSource();
            _ = MonitorTimeoutsAsync(_monitoringCancellation.Token);
        }

        private async Task MonitorTimeoutsAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first expiry check runs one minute after
                    // start.
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);

                    await ExpireOverdueEscrowsAsync(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                }
                catch (OperationCanceledException)
                {
                    // Normal shutdown
                    break;
                }
                catch
                {
                    // Continue monitoring
                }
            }
        }

        /// <summary>
        /// Expires the escrows still awaiting a deposit at <paramref name="now"/> (Unix seconds)
        /// and gives their reserved IXLAZA back to the order
        /// </summary>
        public async Task ExpireOverdueEscrowsAsync(long now)
        {
            var expiredEscrows = _buyEscrows.Values
                .Where(e => e.Status == EscrowStatus.AwaitingDeposit && e.ExpiresAt < now)
                .ToList();

            foreach (var escrow in expiredEscrows)
            {
                var escrowLock = _escrowLocks.GetOrAdd(escrow.EscrowId, _ => new SemaphoreSlim(1, 1));
                await escrowLock.WaitAsync();
                try
                {
                    // Checked again under the lock: the escrow may have been confirmed between
                    // building the list and acquiring the lock.
                    if (escrow.Status != EscrowStatus.AwaitingDeposit)
                    {
                        continue;
                    }
                    escrow.Status = EscrowStatus.Expired;
                    _buyEscrows[escrow.EscrowId] = escrow;

                    var orderLock = _orderLocks.GetOrAdd(escrow.OrderId, _ => new SemaphoreSlim(1, 1));
                    await orderLock.WaitAsync();
                    if (_sellOrders.TryGetValue(escrow.OrderId, out var order))
                    {
                        // Gives back exactly what CreateBuyEscrowAsync reserved. The order's
                        // status and Active flag are left as they are.
                        order.IxlazaAmount += escrow.IxlazaAmount;
                    }
                    orderLock.Release();

                    // Clean up deposit address tracking
                    foreach (var addr in escrow.DepositAddresses)
                    {
                        _activeDepositAddresses.TryRemove(addr, out _);
                    }

                    OnEscrowExpired?.Invoke(escrow.EscrowId);
                }
                finally
                {
                    escrowLock.Release();
                }
            }
        }

        #endregion

        #region Cleanup

        public void Dispose()
        {
            if (_disposed)
                return;
            
            _disposed = true;
            // Cancelling ends the monitor loop through OperationCanceledException before the token
            // source is disposed.
            _monitoringCancellation?.Cancel();
            _monitoringCancellation?.Dispose();
            
            // Dispose semaphores
            _addressGenLock.Dispose();
            foreach (var lockObj in _escrowLocks.Values)
            {
                lockObj.Dispose();
            }
            foreach (var lockObj in _orderLocks.Values)
            {
                lockObj.Dispose();
            }
        }

        #endregion
    }

    /// <summary>
    /// IXLAZA Sell Order (locked in daemon escrow)
    /// </summary>
    public class SellOrder
    {
        public uint OrderId { get; set; }
        public string SellerAddress { get; set; } = "";
        public decimal IxlazaAmount { get; set; }
        public decimal OriginalIxlazaAmount { get; set; }
        public decimal PricePerIxlaza { get; set; }
        public bool Active { get; set; }
        public long CreatedAt { get; set; }
        public SwapOrderStatus Status { get; set; }
    }

    /// <summary>
    /// BUY Escrow with USDC deposit tracking
    /// </summary>
    public class BuyEscrow
    {
        public uint EscrowId { get; set; }
        public uint OrderId { get; set; }
        public string BuyerAddress { get; set; } = "";
        public string SellerAddress { get; set; } = "";
        public decimal IxlazaAmount { get; set; }
        public decimal UsdcAmount { get; set; }
        public decimal PlatformFee { get; set; }
        public string[] DepositAddresses { get; set; } = Array.Empty<string>();
        public long CreatedAt { get; set; }
        public long ExpiresAt { get; set; }
        public long? CompletedAt { get; set; }
        public EscrowStatus Status { get; set; }
        public string? TransactionHash { get; set; }
    }
}
