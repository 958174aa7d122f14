/*
 * Runs the IXLAZA-for-USDC market screen over the shared SwapEscrowService and WalletService
 * singletons. InitializeAsync first builds the wallet cards and picks the trading wallet, then
 * loads the escrow's orders; RebuildOffers turns them into filtered, price-sorted rows whose
 * button either buys or cancels depending on whether the seller is the trading wallet. A buy runs
 * in stages: the buy dialog, optional confirmation, escrow reservation, the deposit dialog while
 * polling for the deposit, then the deposit-verified card and, through
 * CompleteDepositConfirmation, the swap-success card. Balance refreshes compare the trading
 * wallet's USDC with a stored baseline to announce received USDC.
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
    /// The P2P market, IXLAZA for USDC, on SwapEscrowService: the offers, the trading wallet, a sell
    /// offer, a buy (USDC deposit, confirmation, IXLAZA received) and a USDC withdrawal. The desktop
    /// OfferView and the mobile swap tab share it.
    /// </summary>
    public class OfferViewModel : ViewModelBase
    {
        /// <summary>How often a pending buy checks whether its deposit arrived.</summary>
        private static readonly TimeSpan DepositCheckInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Singletons, so orders and wallets read here are the same ones other screens change.
        /// </summary>
        private readonly SwapEscrowService _escrow = SwapEscrowService.Instance;
        private readonly WalletService _wallets = WalletService.Instance;
        private readonly LanguageService _lang = LanguageService.Instance;

        /// <summary>
        /// May be null when there is no current wallet; creating, buying and withdrawing then stop
        /// with the no-wallet message.
        /// </summary>
        private string? _tradingAddress;
        private bool _isLoading;
        private bool _verifiedOnly;
        private string _searchText = "";
        private string? _statusMessage;
        private bool _isWalletPickerCollapsed;
        private bool _showCreateOfferDialog;
        private bool _showBuyDialog;
        private bool _showDepositDialog;
        private bool _showWithdrawDialog;
        private bool _showDepositConfirmation;
        private bool _showQuantumSuccess;
        private bool _showUsdcReceived;
        private bool _isCreatingOffer;
        private bool _isProcessingBuy;
        private bool _isProcessingWithdraw;
        private bool _isDepositWaiting;
        private string _sellAmount = "";
        private string _sellPrice = "";
        private OfferRow? _selectedOffer;
        private string _buyAmount = "";
        private string? _depositBurnerAddress;
        private string? _depositInstructions;
        private string? _depositConfirmedAmount;
        private string _withdrawAddress = "";
        private string _withdrawAmount = "";
        private string? _usdcReceivedText;
        /// <summary>
        /// Last USDC balance read for the trading wallet. Null means no baseline yet, so the next
        /// read only records it and raises no received-USDC card.
        /// </summary>
        private decimal? _lastUsdcBalance;

        /// <summary>Raised with text the view puts on the clipboard (the deposit address).</summary>
        public static event Action<string>? OnCopyToClipboard;

        /// <summary>
        /// Where a command has a second lambda, it is the can-execute condition, tied to the
        /// matching busy flag of the running job.
        /// </summary>
        public OfferViewModel()
        {
            LoadOffersCommand = new RelayCommand(() => _ = LoadOffersAsync());
            TradeCommand = new RelayCommand<OfferRow>(row => _ = TradeAsync(row));
            ToggleWalletPickerCommand = new RelayCommand(() => IsWalletPickerCollapsed = !IsWalletPickerCollapsed);
            OpenCreateOfferDialogCommand = new RelayCommand(() => ShowCreateOfferDialog = true);
            CreateOfferCommand = new RelayCommand(() => _ = CreateOfferAsync(), () => !IsCreatingOffer);
            BuyCommand = new RelayCommand(() => _ = BuyAsync(), () => !IsProcessingBuy);
            // With no deposit address yet the clipboard receives an empty string.
            CopyDepositAddressCommand = new RelayCommand(() => OnCopyToClipboard?.Invoke(DepositBurnerAddress ?? ""));
            OpenWithdrawDialogCommand = new RelayCommand(() => ShowWithdrawDialog = true);
            WithdrawCommand = new RelayCommand(() => _ = WithdrawAsync(), () => !IsProcessingWithdraw);
            CloseCreateOfferDialogCommand = new RelayCommand(() => ShowCreateOfferDialog = false, () => !IsCreatingOffer);
            CloseBuyDialogCommand = new RelayCommand(() => ShowBuyDialog = false, () => !IsProcessingBuy);
            CloseDepositDialogCommand = new RelayCommand(() => ShowDepositDialog = false);
            CloseWithdrawDialogCommand = new RelayCommand(() => ShowWithdrawDialog = false, () => !IsProcessingWithdraw);
            CloseQuantumSuccessCommand = new RelayCommand(() => ShowQuantumSuccess = false);
            CloseUSDCReceivedCommand = new RelayCommand(() => ShowUSDCReceived = false);
        }

        #region Collections and state

        /// <summary>One card a wallet: the trading wallet is the selected one.</summary>
        public ObservableCollection<OfferWalletCard> Wallets { get; } = new();

        /// <summary>The active sell offers, cheapest first, after the search and the verified filter.</summary>
        public ObservableCollection<OfferRow> Offers { get; } = new();

        /// <summary>The wallet that sells, buys and withdraws.</summary>
        public string? TradingAddress
        {
            get => _tradingAddress;
            private set => SetProperty(ref _tradingAddress, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        /// <summary>Only sellers with completed trades.</summary>
        public bool VerifiedOnly
        {
            get => _verifiedOnly;
            // Only a real change rebuilds the rows.
            set { if (SetProperty(ref _verifiedOnly, value)) RebuildOffers(); }
        }

        /// <summary>Filters the offers by seller (name or address) or price.</summary>
        public string SearchText
        {
            get => _searchText;
            // Null is stored as ""; a change rebuilds the rows from the escrow's orders.
            set { if (SetProperty(ref _searchText, value ?? "")) RebuildOffers(); }
        }

        /// <summary>The last outcome or error, shown in the status bar.</summary>
        public string? StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public bool IsWalletPickerCollapsed
        {
            get => _isWalletPickerCollapsed;
            set => SetProperty(ref _isWalletPickerCollapsed, value);
        }

        #endregion

        #region Dialog flags

        public bool ShowCreateOfferDialog
        {
            get => _showCreateOfferDialog;
            set => SetProperty(ref _showCreateOfferDialog, value);
        }

        public bool ShowBuyDialog
        {
            get => _showBuyDialog;
            set => SetProperty(ref _showBuyDialog, value);
        }

        public bool ShowDepositDialog
        {
            get => _showDepositDialog;
            set => SetProperty(ref _showDepositDialog, value);
        }

        public bool ShowWithdrawDialog
        {
            get => _showWithdrawDialog;
            set => SetProperty(ref _showWithdrawDialog, value);
        }

        /// <summary>The deposit arrived and the swap went through: the "deposit verified" card.</summary>
        public bool ShowDepositConfirmation
        {
            get => _showDepositConfirmation;
            set => SetProperty(ref _showDepositConfirmation, value);
        }

        /// <summary>The swap-success card (IXLAZA received, price, USDC paid).</summary>
        public bool ShowQuantumSuccess
        {
            get => _showQuantumSuccess;
            set => SetProperty(ref _showQuantumSuccess, value);
        }

        /// <summary>The swap-success card, as its Continue button names it.</summary>
        public bool ShowQuantumSwapNotification
        {
            // Shares the ShowQuantumSuccess flag; setting it goes through that property and raises
            // its change.
            get => ShowQuantumSuccess;
            set => ShowQuantumSuccess = value;
        }

        /// <summary>USDC arrived in the trading wallet for a sale.</summary>
        public bool ShowUSDCReceived
        {
            get => _showUsdcReceived;
            set => SetProperty(ref _showUsdcReceived, value);
        }

        public bool IsCreatingOffer
        {
            get => _isCreatingOffer;
            private set => SetProperty(ref _isCreatingOffer, value);
        }

        public bool IsProcessingBuy
        {
            get => _isProcessingBuy;
            private set => SetProperty(ref _isProcessingBuy, value);
        }

        public bool IsProcessingWithdraw
        {
            get => _isProcessingWithdraw;
            private set => SetProperty(ref _isProcessingWithdraw, value);
        }

        /// <summary>A buy waits for its USDC deposit.</summary>
        public bool IsDepositWaiting
        {
            get => _isDepositWaiting;
            private set => SetProperty(ref _isDepositWaiting, value);
        }

        #endregion

        #region Inputs and outputs of the dialogs

        /// <summary>IXLAZA to sell (50 to 100 000).</summary>
        public string SellAmount
        {
            get => _sellAmount;
            set => SetProperty(ref _sellAmount, value);
        }

        /// <summary>USDC asked for one IXLAZA.</summary>
        public string SellPrice
        {
            get => _sellPrice;
            set => SetProperty(ref _sellPrice, value);
        }

        /// <summary>The offer the buy dialog buys from.</summary>
        public OfferRow? SelectedOffer
        {
            get => _selectedOffer;
            // The total depends on the offer's price, so it is announced again when the offer
            // changes.
            private set { if (SetProperty(ref _selectedOffer, value)) OnPropertyChanged(nameof(BuyTotalText)); }
        }

        /// <summary>IXLAZA to buy.</summary>
        public string BuyAmount
        {
            get => _buyAmount;
            set { if (SetProperty(ref _buyAmount, value)) OnPropertyChanged(nameof(BuyTotalText)); }
        }

        /// <summary>USDC the buy costs.</summary>
        public string BuyTotalText => _lang.Get("offers_buy_total",
            ((ParseAmount(BuyAmount) ?? 0m) * (SelectedOffer?.Price ?? 0m)).ToString("N2", CultureInfo.CurrentCulture));

        /// <summary>Where the buyer sends the USDC (the escrow's first deposit address).</summary>
        public string? DepositBurnerAddress
        {
            get => _depositBurnerAddress;
            private set => SetProperty(ref _depositBurnerAddress, value);
        }

        /// <summary>How much USDC to send, and until when.</summary>
        public string? DepositInstructions
        {
            get => _depositInstructions;
            private set => SetProperty(ref _depositInstructions, value);
        }

        /// <summary>The USDC of the deposit that arrived, for the "deposit verified" card.</summary>
        public string? DepositConfirmedAmount
        {
            get => _depositConfirmedAmount;
            private set => SetProperty(ref _depositConfirmedAmount, value);
        }

        public string WithdrawAddress
        {
            get => _withdrawAddress;
            set => SetProperty(ref _withdrawAddress, value);
        }

        public string WithdrawAmount
        {
            get => _withdrawAmount;
            set => SetProperty(ref _withdrawAmount, value);
        }

        /// <summary>"5.00 USDC received", for the USDC-received card.</summary>
        public string? UsdcReceivedText
        {
            get => _usdcReceivedText;
            private set => SetProperty(ref _usdcReceivedText, value);
        }

        /// <summary>Figures of the last completed buy, for the swap-success card.</summary>
        public double QuantumAmountReceived { get; private set; }
        public double QuantumPricePerIxlaza { get; private set; }
        public double QuantumTotalUSDC { get; private set; }

        public string T_QuantumSwapExecuted => _lang.Get("offers_swap_executed");
        public string T_LedgerTransferComplete => _lang.Get("offers_ledger_transfer_complete");
        public string T_IxlazaReceivedLabel => _lang.Get("offers_ixlaza_received");
        public string T_PricePerIxlazaLabel => _lang.Get("offers_price_per_ixlaza");
        public string T_TotalUsdcLabel => _lang.Get("offers_total_usdc");
        public string T_ContinueToUniverse => _lang.Get("offers_continue");

        /// <summary>
        /// Asked (title, message) before a buy reserves its deposit address; false cancels the buy.
        /// The desktop view answers it with its confirmation dialog; without it the buy goes ahead.
        /// </summary>
        public Func<string, string, Task<bool>>? RequestDepositConfirm { get; set; }

        #endregion

        #region Commands

        public ICommand LoadOffersCommand { get; }
        /// <summary>On an offer row: buy from another's offer, cancel one's own.</summary>
        public ICommand TradeCommand { get; }
        public ICommand ToggleWalletPickerCommand { get; }
        public ICommand OpenCreateOfferDialogCommand { get; }
        public ICommand CreateOfferCommand { get; }
        public ICommand BuyCommand { get; }
        public ICommand CopyDepositAddressCommand { get; }
        public ICommand OpenWithdrawDialogCommand { get; }
        public ICommand WithdrawCommand { get; }
        public ICommand CloseCreateOfferDialogCommand { get; }
        public ICommand CloseBuyDialogCommand { get; }
        public ICommand CloseDepositDialogCommand { get; }
        public ICommand CloseWithdrawDialogCommand { get; }
        public ICommand CloseQuantumSuccessCommand { get; }
        public ICommand CloseUSDCReceivedCommand { get; }

        #endregion

        #region Jobs

        /// <summary>Wallets with their USDC balances, then the offers.</summary>
        public async Task InitializeAsync()
        {
            // Wallets come first because RebuildOffers compares each seller with TradingAddress,
            // which RefreshWalletAsync sets.
            await RefreshWalletAsync();
            await LoadOffersAsync();
        }

        /// <summary>The orders the daemon holds, as offer rows.</summary>
        public async Task LoadOffersAsync()
        {
            // The rows are rebuilt even when loading throws, from whatever orders the escrow
            // holds; the exception still reaches the caller.
            IsLoading = true;
            try
            {
                await _escrow.LoadOrdersAsync();
            }
            finally
            {
                RebuildOffers();
                IsLoading = false;
            }
        }

        /// <summary>Rebuilds the wallet cards and reads each wallet's USDC balance.</summary>
        public async Task RefreshWalletAsync()
        {
            var wallets = _wallets.Wallets;
            // Keeps the chosen trading wallet while it still exists; otherwise it falls back to
            // the current wallet, which may be null.
            TradingAddress = wallets.Any(w => w.Address == TradingAddress) ? TradingAddress : _wallets.CurrentAddress;
            Wallets.Clear();
            foreach (var wallet in wallets)
            {
                // Each card gets its own command; SelectWallet receives the card as the command
                // parameter.
                Wallets.Add(new OfferWalletCard(wallet, new RelayCommand<OfferWalletCard>(SelectWallet))
                {
                    UsdcCaption = _lang.Get("offers_usdc_balance"),
                    IsSelected = wallet.Address == TradingAddress
                });
            }
            // Offer badges appear before the slower balance reads.
            UpdateOfferBadges();

            // Loops over a copy because another refresh, started by selecting a wallet or
            // reopening the picker, can clear and refill Wallets while this one awaits a balance.
            foreach (var card in Wallets.ToList())
            {
                try
                {
                    // Balances are read one wallet after another. An HTTP or JSON failure leaves
                    // that card's text unchanged, shows the error and moves on; other exceptions
                    // end the refresh.
                    decimal usdc = await DaemonHttpService.Instance.GetUsdcBalanceAsync(card.Address);
                    card.UsdcAmountText = usdc.ToString("N2", CultureInfo.CurrentCulture);
                    if (card.Address == TradingAddress)
                    {
                        // A sale paid into the trading wallet since the last look.
                        if (_lastUsdcBalance is { } last && usdc > last)
                        {
                            UsdcReceivedText = _lang.Get("offers_usdc_received", (usdc - last).ToString("N2", CultureInfo.CurrentCulture));
                            ShowUSDCReceived = true;
                        }
                        _lastUsdcBalance = usdc;
                    }
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.Text.Json.JsonException)
                {
                    StatusMessage = ex.Message;
                }
            }
        }

        /// <summary>After the wallet strip is shown again: fresh balances.</summary>
        public void OnWalletPickerExpanded() => _ = RefreshWalletAsync();

        /// <summary>
        /// A null card is ignored. The baseline is cleared so the new wallet's balance is not
        /// compared with the previous wallet's.
        /// </summary>
        private void SelectWallet(OfferWalletCard? card)
        {
            if (card == null) return;
            TradingAddress = card.Address;
            _lastUsdcBalance = null;
            foreach (var c in Wallets) c.IsSelected = c == card;
            RebuildOffers();
            // Rows are rebuilt at once so the buy and cancel buttons follow the new trading
            // wallet; balances follow without being awaited.
            _ = RefreshWalletAsync();
        }

        /// <summary>Locks the IXLAZA of a new sell offer in the daemon's escrow.</summary>
        public async Task CreateOfferAsync()
        {
            var amount = ParseAmount(SellAmount);
            var price = ParseAmount(SellPrice);
            // The wallet is checked before the inputs. Null, zero or negative parse results all
            // fail the not > 0 pattern, so "0", "-3" and "abc" give the invalid-amount message.
            if (TradingAddress == null) { StatusMessage = _lang.Get("offers_no_wallet"); return; }
            if (amount is not > 0 || price is not > 0) { StatusMessage = _lang.Get("offers_invalid_amount"); return; }

            IsCreatingOffer = true;
            try
            {
                // Argument and invalid-operation failures become the status text and leave the
                // dialog open; any other exception propagates after the busy flag is cleared.
                uint orderId = await _escrow.CreateSellOrderAsync(TradingAddress, amount.Value, price.Value);
                StatusMessage = _lang.Get("offers_created", orderId, amount.Value.ToString("N2", CultureInfo.CurrentCulture),
                    price.Value.ToString(CultureInfo.CurrentCulture));
                ShowCreateOfferDialog = false;
                // Only the amount is cleared; the price stays for the next offer.
                SellAmount = "";
                RebuildOffers();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsCreatingOffer = false;
            }
        }

        /// <summary>Another's offer opens the buy dialog; one's own offer is cancelled.</summary>
        private async Task TradeAsync(OfferRow? row)
        {
            if (row == null) return;
            // Another seller's row opens the buy dialog with the whole available amount filled in.
            if (!row.IsMyOffer)
            {
                SelectedOffer = row;
                BuyAmount = row.Available.ToString(CultureInfo.CurrentCulture);
                ShowBuyDialog = true;
                return;
            }
            try
            {
                // The rows and balances are refreshed whether the cancel succeeded or failed.
                await _escrow.CancelSellOrderAsync(row.OrderId, row.SellerAddress);
                StatusMessage = _lang.Get("offers_cancelled");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                StatusMessage = ex.Message;
            }
            RebuildOffers();
            await RefreshWalletAsync();
        }

        /// <summary>
        /// Buys from the selected offer: reserves the amount and a USDC deposit address in escrow,
        /// shows the deposit dialog and waits for the deposit; once it arrives the IXLAZA are the
        /// buyer's and the "deposit verified" card shows.
        /// </summary>
        public async Task BuyAsync()
        {
            // The offer is captured once, so choosing another row while this buy awaits does not
            // change the offer, price or order used below.
            var offer = SelectedOffer;
            var amount = ParseAmount(BuyAmount);
            if (offer == null) return;
            if (TradingAddress == null) { StatusMessage = _lang.Get("offers_no_wallet"); return; }
            if (amount is not > 0) { StatusMessage = _lang.Get("offers_invalid_amount"); return; }

            string usdcText = (amount.Value * offer.Price).ToString("N2", CultureInfo.CurrentCulture);
            // The question comes before the reservation. Without a handler the buy proceeds; an
            // answer of false ends it with no status change.
            if (RequestDepositConfirm != null && !await RequestDepositConfirm(_lang.Get("offers_confirm_title"),
                    _lang.Get("offers_confirm_message", amount.Value.ToString("N2", CultureInfo.CurrentCulture), usdcText)))
                return;

            // Assigned in the try; the catch returns, so escrow is always set after the block. The
            // finally clears the busy flag, which therefore covers only the reservation and not
            // the deposit wait.
            BuyEscrow escrow;
            IsProcessingBuy = true;
            try
            {
                escrow = await _escrow.CreateBuyEscrowAsync(offer.OrderId, TradingAddress, amount.Value);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                StatusMessage = ex.Message;
                return;
            }
            finally
            {
                IsProcessingBuy = false;
            }

            // Only the first address the escrow returns is shown.
            DepositBurnerAddress = escrow.DepositAddresses[0];
            DepositInstructions = _lang.Get("offers_deposit_instructions", escrow.UsdcAmount.ToString("N2", CultureInfo.CurrentCulture),
                DateTimeOffset.FromUnixTimeSeconds(escrow.ExpiresAt).LocalDateTime.ToString("g", CultureInfo.CurrentCulture));
            ShowBuyDialog = false;
            ShowDepositDialog = true;
            IsDepositWaiting = true;
            // Rows are rebuilt after the reservation so they show the escrow's orders as they are
            // now.
            RebuildOffers();

            // Polls every DepositCheckInterval until the escrow settles and returns the final
            // status.
            var status = await _escrow.WaitForDepositAsync(escrow.EscrowId, DepositCheckInterval);
            IsDepositWaiting = false;
            if (status != EscrowStatus.Completed)
            {
                // Expired gets its own message; every other non-completed status uses the
                // buy-failed text, with the status passed as an argument.
                StatusMessage = _lang.Get(status == EscrowStatus.Expired ? "offers_expired" : "offers_buy_failed", status);
                return;
            }

            // The success card takes the escrow's amounts, converted from decimal to double, and
            // the offer's price.
            QuantumAmountReceived = (double)escrow.IxlazaAmount;
            QuantumPricePerIxlaza = (double)offer.Price;
            QuantumTotalUSDC = (double)escrow.UsdcAmount;
            DepositConfirmedAmount = escrow.UsdcAmount.ToString("N2", CultureInfo.CurrentCulture);
            ShowDepositDialog = false;
            ShowDepositConfirmation = true;
            await RefreshWalletAsync();
            RebuildOffers();
        }

        /// <summary>Continue on the "deposit verified" card: on to the swap-success card.</summary>
        public void CompleteDepositConfirmation()
        {
            // Closes the deposit-verified card and opens the swap-success card.
            ShowDepositConfirmation = false;
            ShowQuantumSuccess = true;
        }

        /// <summary>Sends USDC out of the trading wallet's balance.</summary>
        public async Task WithdrawAsync()
        {
            var amount = ParseAmount(WithdrawAmount);
            if (TradingAddress == null) { StatusMessage = _lang.Get("offers_no_wallet"); return; }
            // Both an invalid amount and a blank destination give the same invalid-amount message.
            if (amount is not > 0 || string.IsNullOrWhiteSpace(WithdrawAddress)) { StatusMessage = _lang.Get("offers_invalid_amount"); return; }

            IsProcessingWithdraw = true;
            try
            {
                // A null result means success; any other text is the error and becomes the status,
                // leaving the dialog open.
                var error = await _escrow.WithdrawUsdcAsync(TradingAddress, WithdrawAddress.Trim(), amount.Value);
                StatusMessage = error ?? _lang.Get("offers_withdrawn", amount.Value.ToString("N2", CultureInfo.CurrentCulture));
                if (error == null)
                {
                    ShowWithdrawDialog = false;
                    // The balance drops after a withdrawal, so the baseline is cleared and the
                    // next reading becomes the new one.
                    _lastUsdcBalance = null;
                }
            }
            finally
            {
                IsProcessingWithdraw = false;
            }
            // Balances refresh after a success and after an error alike.
            await RefreshWalletAsync();
        }

        #endregion

        private void RebuildOffers()
        {
            // Names of all the user's wallets by address, for naming rows; sellers outside it show
            // a shortened address.
            var mine = _wallets.Wallets.ToDictionary(w => w.Address, w => w.Name);
            // Orders with nothing left are dropped and the rest sorted cheapest first; the
            // verified and search filters run on the built rows.
            var rows = _escrow.GetActiveOrders()
                .Where(o => o.IxlazaAmount > 0)
                .OrderBy(o => o.PricePerIxlaza)
                .Select(o =>
                {
                    // A seller's orders that are partially or fully filled. One filled and two
                    // open orders give TradeCount 1, so the seller counts as verified.
                    int trades = _escrow.GetOrdersBySeller(o.SellerAddress).Count(s => s.Status is SwapOrderStatus.PartiallyFilled or SwapOrderStatus.Filled);
                    // Only the trading wallet counts as mine. An offer from another of the user's
                    // wallets shows that wallet's name but still gets the buy button.
                    bool isMine = o.SellerAddress == TradingAddress;
                    return new OfferRow
                    {
                        OrderId = o.OrderId,
                        SellerAddress = o.SellerAddress,
                        TraderName = mine.TryGetValue(o.SellerAddress, out var name) ? name : Shorten(o.SellerAddress),
                        TradeCount = trades,
                        IsVerified = trades > 0,
                        Price = o.PricePerIxlaza,
                        Available = o.IxlazaAmount,
                        Limits = _lang.Get("offers_limit", (o.IxlazaAmount * o.PricePerIxlaza).ToString("N2", CultureInfo.CurrentCulture)),
                        IsMyOffer = isMine,
                        ButtonText = _lang.Get(isMine ? "offers_cancel_offer" : "offers_buy"),
                        ButtonBackground = isMine ? "#B3261E" : "#1E8E3E",
                        TradeCommand = TradeCommand
                    };
                })
                .Where(r => !VerifiedOnly || r.IsVerified)
                .Where(r => string.IsNullOrWhiteSpace(SearchText)
                    || r.TraderName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)
                    || r.SellerAddress.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)
                    || r.Price.ToString(CultureInfo.CurrentCulture).Contains(SearchText.Trim()))
                .ToList();

            Offers.Clear();
            foreach (var row in rows) Offers.Add(row);
            // Badges are recomputed each time, since a rebuild follows every job that changes
            // orders.
            UpdateOfferBadges();
        }

        /// <summary>Each wallet card's IXLAZA on offer.</summary>
        private void UpdateOfferBadges()
        {
            foreach (var card in Wallets)
            {
                // Only active orders count; N0 shows the sum as a whole number.
                decimal offered = _escrow.GetOrdersBySeller(card.Address).Where(o => o.Active).Sum(o => o.IxlazaAmount);
                card.HasOffer = offered > 0;
                card.IxlazaOfferedText = _lang.Get("offers_on_offer", offered.ToString("N0", CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// Addresses longer than 14 characters keep their first 8 and last 4 characters around an
        /// ellipsis; shorter ones are returned unchanged.
        /// </summary>
        internal static string Shorten(string address) =>
            address.Length > 14 ? $"{address[..8]}…{address[^4..]}" : address;

        /// <summary>A decimal typed in the current culture (or the invariant one); null when it is none.</summary>
        internal static decimal? ParseAmount(string? text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                ? value
                : null;
    }

    /// <summary>A wallet card of the offers page: name, address, USDC balance, IXLAZA on offer.</summary>
    public class OfferWalletCard : ViewModelBase
    {
        private bool _isSelected;
        /// <summary>
        /// Shown until the first successful balance read sets the text.
        /// </summary>
        private string _usdcAmountText = "–";
        private bool _hasOffer;
        private string _ixlazaOfferedText = "";

        public OfferWalletCard(Wallet wallet, ICommand selectCommand)
        {
            Name = wallet.Name;
            Address = wallet.Address;
            SelectCommand = selectCommand;
        }

        public string Name { get; }
        public string Address { get; }
        public string ShortAddress => OfferViewModel.Shorten(Address);
        /// <summary>
        /// Set once when the card is created, in the language current at that time.
        /// </summary>
        public string UsdcCaption { get; init; } = "";
        /// <summary>Selects this wallet for trading (parameter: the card).</summary>
        public ICommand SelectCommand { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public string UsdcAmountText
        {
            get => _usdcAmountText;
            set => SetProperty(ref _usdcAmountText, value);
        }

        public bool HasOffer
        {
            get => _hasOffer;
            set => SetProperty(ref _hasOffer, value);
        }

        public string IxlazaOfferedText
        {
            get => _ixlazaOfferedText;
            set => SetProperty(ref _ixlazaOfferedText, value);
        }
    }

    /// <summary>An offer row: a sell order of IXLAZA for USDC.</summary>
    public class OfferRow
    {
        public uint OrderId { get; init; }
        public string SellerAddress { get; init; } = "";
        public string TraderName { get; init; } = "";
        /// <summary>The seller has completed trades.</summary>
        public bool IsVerified { get; init; }
        /// <summary>The seller's orders that sold.</summary>
        public int TradeCount { get; init; }
        /// <summary>
        /// RebuildOffers never sets this, so every row shows the default.
        /// </summary>
        public string PaymentMethod { get; init; } = "USDC";
        /// <summary>USDC for one IXLAZA.</summary>
        public decimal Price { get; init; }
        /// <summary>IXLAZA still on offer.</summary>
        public decimal Available { get; init; }
        public string Limits { get; init; } = "";
        public bool IsMyOffer { get; init; }
        public string ButtonText { get; init; } = "";
        /// <summary>Colour of the row's button (text, converted by the binding).</summary>
        public string ButtonBackground { get; init; } = "";
        /// <summary>
        /// Every row holds the view model's TradeCommand, so a row template can bind it with the
        /// row itself as parameter.
        /// </summary>
        public ICommand? TradeCommand { get; init; }
    }
}
