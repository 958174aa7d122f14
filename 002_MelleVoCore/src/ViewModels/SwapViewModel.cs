/*
 * Backs the swap screen over the shared escrow, wallet and language services. RefreshOrdersAsync
 * reloads the escrow's orders and rebuilds two lists: the current wallet's own offers and everyone
 * else's. The create, cancel and take actions each refresh the lists once they finish. The
 * commands discard the tasks they start, so each method reports its caught failures through
 * ErrorMessage. Taking an offer reserves it, shows where to send the USDC, then stays suspended
 * until the escrow reports a final status.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels
{
    /// <summary>
    /// Swap offers between two supported assets, on the escrow the offers page uses
    /// (SwapEscrowService): the current wallet offers IXLAZA for USDC (the IXLAZA are locked in
    /// escrow), takes another's offer by depositing the USDC, and cancels its own.
    /// </summary>
    public class SwapViewModel : ViewModelBase
    {
        /// <summary>
        /// Polling interval that TakeOfferAsync passes to WaitForDepositAsync while it waits for
        /// the USDC deposit.
        /// </summary>
        private static readonly TimeSpan DepositCheckInterval = TimeSpan.FromSeconds(3);

        private readonly SwapEscrowService _escrow = SwapEscrowService.Instance;
        private readonly WalletService _wallets = WalletService.Instance;
        private readonly LanguageService _lang = LanguageService.Instance;

        /// <summary>
        /// Amounts are held as typed text and parsed with OfferViewModel.ParseAmount only when they
        /// are needed.
        /// </summary>
        private string _offerAmount = "";
        private string _requestAmount = "";
        /// <summary>
        /// These defaults are the only pairing that CreateOfferAsync accepts: IXLAZA sent, USDC
        /// requested.
        /// </summary>
        private string _selectedOfferAsset = "IXLAZA";
        private string _selectedRequestAsset = "USDC";
        private string? _errorMessage;
        private string? _statusMessage;
        private bool _isCreatingOffer;

        public SwapViewModel()
        {
            SwapAssetsCommand = new RelayCommand(SwapAssets);
            // CanExecute is false while IsCreatingOffer is set. ViewModelBase asks RelayCommand to
            // requery on every property change, so the button re-enables when the flag clears.
            CreateOfferCommand = new RelayCommand(() => _ = CreateOfferAsync(), () => !IsCreatingOffer);
            RefreshOrdersCommand = new RelayCommand(() => _ = RefreshOrdersAsync());
            // Cancel and take receive the clicked item as their parameter; a null item makes the
            // method return at once.
            CancelOfferCommand = new RelayCommand<SwapOrderItem>(item => _ = CancelOfferAsync(item));
            TakeOfferCommand = new RelayCommand<SwapOrderItem>(item => _ = TakeOfferAsync(item));
        }

        /// <summary>The assets the escrow trades.</summary>
        public string[] SupportedAssets { get; } = { "IXLAZA", "USDC" };

        /// <summary>
        /// Both lists are cleared and refilled with new items on every refresh. IsSelected and
        /// ExpiresAt set on a taken item therefore last only until the next refresh.
        /// </summary>
        public ObservableCollection<SwapOrderItem> MyOrders { get; } = new();
        public ObservableCollection<SwapOrderItem> ActiveOrders { get; } = new();

        public string OfferAmount
        {
            get => _offerAmount;
            // ExchangeRate is computed rather than stored, so it is announced whenever either
            // amount actually changes.
            set { if (SetProperty(ref _offerAmount, value)) OnPropertyChanged(nameof(ExchangeRate)); }
        }

        public string RequestAmount
        {
            get => _requestAmount;
            set { if (SetProperty(ref _requestAmount, value)) OnPropertyChanged(nameof(ExchangeRate)); }
        }

        public string SelectedOfferAsset
        {
            get => _selectedOfferAsset;
            set => SetProperty(ref _selectedOfferAsset, value);
        }

        public string SelectedRequestAsset
        {
            get => _selectedRequestAsset;
            set => SetProperty(ref _selectedRequestAsset, value);
        }

        /// <summary>What one unit sent fetches; 0 until both amounts are given.</summary>
        public decimal ExchangeRate =>
            OfferViewModel.ParseAmount(OfferAmount) is > 0 and var offer && OfferViewModel.ParseAmount(RequestAmount) is { } request
                ? request / offer
                : 0m;

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>What happened last: an offer made, a deposit to send, a swap done.</summary>
        public string? StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public bool IsCreatingOffer
        {
            get => _isCreatingOffer;
            private set => SetProperty(ref _isCreatingOffer, value);
        }

        public string LocalizedCreateSwap => _lang.Get("swap_create");
        public string LocalizedYouSend => _lang.Get("swap_you_send");
        public string LocalizedYouReceive => _lang.Get("swap_you_receive");
        public string LocalizedExchangeRate => _lang.Get("swap_exchange_rate");
        public string LocalizedAtomicSwaps => _lang.Get("swap_atomic_swaps");
        public string LocalizedMyOpenOrders => _lang.Get("swap_my_open_orders");
        public string LocalizedCancel => _lang.Get("cancel");
        public string LocalizedAvailableSwapOffers => _lang.Get("swap_available_offers");
        public string LocalizedTakeOffer => _lang.Get("swap_take_offer");

        public ICommand SwapAssetsCommand { get; }
        public ICommand CreateOfferCommand { get; }
        public ICommand RefreshOrdersCommand { get; }
        /// <summary>Parameter: one of <see cref="MyOrders"/>.</summary>
        public ICommand CancelOfferCommand { get; }
        /// <summary>Parameter: one of <see cref="ActiveOrders"/>.</summary>
        public ICommand TakeOfferCommand { get; }

        public Task InitializeAsync() => RefreshOrdersAsync();

        /// <summary>The orders the daemon holds: the current wallet's, and the others' to take.</summary>
        public async Task RefreshOrdersAsync()
        {
            // The orders are reloaded before they are read, so GetActiveOrders reflects the
            // escrow's current state.
            await _escrow.LoadOrdersAsync();
            string? me = _wallets.CurrentAddress;
            // Orders with no IXLAZA left are dropped, and the cheapest price per IXLAZA comes
            // first in both lists.
            var active = _escrow.GetActiveOrders().Where(o => o.IxlazaAmount > 0).OrderBy(o => o.PricePerIxlaza).ToList();
            MyOrders.Clear();
            // The split is by seller address. With no wallet selected, me is null, so every order
            // that has a seller address goes to ActiveOrders.
            foreach (var order in active.Where(o => o.SellerAddress == me)) MyOrders.Add(new SwapOrderItem(order));
            ActiveOrders.Clear();
            foreach (var order in active.Where(o => o.SellerAddress != me)) ActiveOrders.Add(new SwapOrderItem(order));
        }

        /// <summary>Flips the two sides.</summary>
        private void SwapAssets()
        {
            (SelectedOfferAsset, SelectedRequestAsset) = (SelectedRequestAsset, SelectedOfferAsset);
            (OfferAmount, RequestAmount) = (RequestAmount, OfferAmount);
        }

        /// <summary>
        /// Offers IXLAZA for USDC: the IXLAZA are locked in escrow. The USDC side lives on another
        /// chain, so it is paid by taking an offer, not offered.
        /// </summary>
        public async Task CreateOfferAsync()
        {
            ErrorMessage = null;
            var offer = OfferViewModel.ParseAmount(OfferAmount);
            var request = OfferViewModel.ParseAmount(RequestAmount);
            // The checks stop at the first failure: same asset, then non-IXLAZA offer, then the
            // amounts, then a missing wallet.
            if (SelectedOfferAsset == SelectedRequestAsset) { ErrorMessage = _lang.Get("swap_same_asset"); return; }
            if (SelectedOfferAsset != "IXLAZA") { ErrorMessage = _lang.Get("swap_offer_ixlaza_only"); return; }
            // The pattern is not > 0 also rejects null, the result for text that cannot be parsed.
            if (offer is not > 0 || request is not > 0) { ErrorMessage = _lang.Get("offers_invalid_amount"); return; }
            if (_wallets.CurrentAddress is not { } me) { ErrorMessage = _lang.Get("offers_no_wallet"); return; }

            IsCreatingOffer = true;
            try
            {
                // The escrow stores a unit price rather than a total. For example, 200 IXLAZA for
                // 50 USDC gives 50 / 200 = 0.25 USDC per IXLAZA.
                await _escrow.CreateSellOrderAsync(me, offer.Value, request.Value / offer.Value);
                // The form is cleared only after the order was created; on a caught error the
                // typed amounts stay.
                OfferAmount = "";
                RequestAmount = "";
                await RefreshOrdersAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // Only argument and invalid-operation exceptions become messages; any other
                // exception ends the returned task.
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on every path, so the create command is enabled again even after an error.
                IsCreatingOffer = false;
            }
        }

        private async Task CancelOfferAsync(SwapOrderItem? item)
        {
            if (item == null) return;
            ErrorMessage = null;
            try
            {
                // The maker address recorded on the item is passed along with the order id; an
                // unauthorized exception becomes a message.
                await _escrow.CancelSellOrderAsync(item.OrderId, item.MakerAddress);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                ErrorMessage = ex.Message;
            }
            // Refreshes even after a failed cancel, so the lists match the escrow again.
            await RefreshOrdersAsync();
        }

        /// <summary>
        /// Takes the whole offer: reserves it with a USDC deposit address, then waits for the
        /// deposit; once it arrives the IXLAZA go to the current wallet.
        /// </summary>
        public async Task TakeOfferAsync(SwapOrderItem? item)
        {
            if (item == null) return;
            ErrorMessage = null;
            if (_wallets.CurrentAddress is not { } me) { ErrorMessage = _lang.Get("offers_no_wallet"); return; }

            BuyEscrow escrow;
            try
            {
                // Requests the whole IXLAZA amount of the offer; a partial take is never asked
                // for.
                escrow = await _escrow.CreateBuyEscrowAsync(item.OrderId, me, item.OfferAmount);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                ErrorMessage = ex.Message;
                return;
            }
            // The item is marked only after the reservation succeeded.
            item.IsSelected = true;
            // The escrow gives the expiry in Unix seconds; it is shown in local time.
            item.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(escrow.ExpiresAt).LocalDateTime;
            // Only the first deposit address is shown, with the USDC amount to send.
            StatusMessage = _lang.Get("swap_deposit_to", escrow.UsdcAmount.ToString("N2", CultureInfo.CurrentCulture), escrow.DepositAddresses[0]);

            // Suspends here until WaitForDepositAsync returns a status, checking every three
            // seconds.
            var status = await _escrow.WaitForDepositAsync(escrow.EscrowId, DepositCheckInterval);
            // Completed reports the IXLAZA received. Expired and every other status get their own
            // failure texts, with the status passed as a format argument.
            StatusMessage = status == EscrowStatus.Completed
                ? _lang.Get("swap_done", escrow.IxlazaAmount.ToString("N2", CultureInfo.CurrentCulture))
                : _lang.Get(status == EscrowStatus.Expired ? "offers_expired" : "offers_buy_failed", status);
            // The refresh replaces the items, so the taken item's IsSelected and ExpiresAt marks
            // vanish.
            await RefreshOrdersAsync();
        }
    }

    /// <summary>A swap offer: <see cref="OfferAmount"/> IXLAZA for <see cref="RequestAmount"/> USDC.</summary>
    public class SwapOrderItem : ViewModelBase
    {
        private bool _isSelected;
        private DateTime? _expiresAt;

        public SwapOrderItem(SellOrder order)
        {
            OrderId = order.OrderId;
            MakerAddress = order.SellerAddress;
            OfferAmount = order.IxlazaAmount;
            // The total is rebuilt from the unit price: 200 IXLAZA × 0.25 = 50 USDC, matching what
            // CreateOfferAsync derived.
            RequestAmount = order.IxlazaAmount * order.PricePerIxlaza;
            // CreatedAt arrives in Unix seconds and is converted to local time.
            CreatedAt = DateTimeOffset.FromUnixTimeSeconds(order.CreatedAt).LocalDateTime;
            // Kept as the status enum's name text for display.
            Status = order.Status.ToString();
        }

        public uint OrderId { get; }
        public string MakerAddress { get; }
        public decimal OfferAmount { get; }
        /// <summary>
        /// Every item is fixed as IXLAZA offered for USDC, the only direction the escrow orders
        /// describe.
        /// </summary>
        public string OfferAsset => "IXLAZA";
        public decimal RequestAmount { get; }
        public string RequestAsset => "USDC";
        public DateTime CreatedAt { get; }
        public string Status { get; }

        /// <summary>Taken by this wallet, waiting for its deposit.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>When the deposit address of a taken offer lapses; none for an offer not taken.</summary>
        public DateTime? ExpiresAt
        {
            get => _expiresAt;
            set => SetProperty(ref _expiresAt, value);
        }
    }
}
