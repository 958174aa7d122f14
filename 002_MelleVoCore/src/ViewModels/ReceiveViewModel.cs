/*
 * Lists the wallets with their balances, keeps the selection used for the QR code and the detail
 * figures, and makes further wallets up to WalletService.MaxWallets. InitializeAsync rebuilds the
 * rows, then loads every balance and the selected wallet's details concurrently. Balances pushed
 * later by BalanceMonitorService update rows on the page's thread. Selecting a row updates
 * WalletService's selection, reloads the details and raises OnWalletSelected. Confirming a new
 * address creates the wallet, reruns InitializeAsync, selects the new row and shows the
 * post-genesis banner.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using MelleVo.Core.Helpers;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>One wallet of the Receive page's address list.</summary>
public class WalletDisplayInfo : ViewModelBase
{
    private bool _isSelected;
    private string _balanceDisplay = "";
    private string _animatedBalanceText = "";
    private double _balanceOpacity = 1;
    /// <summary>
    /// Starts true so monitor pushes are ignored until the first read has set the balance.
    /// </summary>
    private bool _isLoadingBalance = true;

    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    public bool IsPrivacyEnabled { get; init; }
    public string ShortAddress => IxlazaAddress.Shorten(Address);
    public string PrivacyDisplayName => Name;

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>The balance as shown once read ("12.50000000 IXLAZA").</summary>
    public string BalanceDisplay { get => _balanceDisplay; set => SetProperty(ref _balanceDisplay, value); }

    /// <summary>What the balance line shows while the view animates it in.</summary>
    public string AnimatedBalanceText { get => _animatedBalanceText; set => SetProperty(ref _animatedBalanceText, value); }
    public double BalanceOpacity { get => _balanceOpacity; set => SetProperty(ref _balanceOpacity, value); }
    public bool IsLoadingBalance { get => _isLoadingBalance; set => SetProperty(ref _isLoadingBalance, value); }

    internal void SetBalance(decimal balance)
    {
        // Eight decimals, group separators and invariant culture regardless of UI language: 1234.5
        // shows as "1,234.50000000 IXLAZA".
        BalanceDisplay = $"{balance.ToString("N8", CultureInfo.InvariantCulture)} IXLAZA";
        AnimatedBalanceText = BalanceDisplay;
        // Ends the loading state, after which OnBalanceUpdated may change this row.
        IsLoadingBalance = false;
    }
}

/// <summary>
/// The Receive page: the wallets' addresses with their balances, the selected one's QR code and
/// details, and a further address (a new wallet with its own phrase, up to five) made with the
/// unlocked session's password.
/// </summary>
public class ReceiveViewModel : ViewModelBase
{
    private readonly LanguageService _lang = LanguageService.Instance;
    // The balance monitor reports from its timer: rows change on the page's own thread.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private string _selectedAddress = "";
    private string? _paymentUri;
    private bool _showNewAddressDialog;
    private bool _isGeneratingAddress;
    private bool _isStealthModeEnabled;
    private bool _showPostGenesisBanner;
    private double _postGenesisBannerOpacity;
    private string _createdDate = "";
    private decimal _receivedAmount;
    private int _transactionCount;

    /// <summary>Text the view puts on the clipboard.</summary>
    public static event Action<string>? OnCopyToClipboard;
    /// <summary>A row's balance changed after the page was shown.</summary>
    public static event Action<WalletDisplayInfo>? OnBalanceRefreshed;
    /// <summary>Name and address of the wallet the user selected.</summary>
    public static event Action<string, string>? OnWalletSelected;
    /// <summary>The user asked to back up the wallet just made.</summary>
    public static event Action? OnViewNewWalletRecoveryRequested;

    public ReceiveViewModel()
    {
        // Copies only when an address is selected; the view's handler does the clipboard work.
        CopyAddressCommand = new RelayCommand(() => { if (_selectedAddress.Length > 0) OnCopyToClipboard?.Invoke(_selectedAddress); });
        // Opening the dialog and confirming share the same check, so neither works at the wallet
        // limit or while a wallet is being made.
        GenerateNewAddressCommand = new RelayCommand(() => ShowNewAddressDialog = true, () => CanGenerateNewAddress);
        CancelNewAddressCommand = new RelayCommand(() => ShowNewAddressDialog = false);
        ConfirmNewAddressCommand = new RelayCommand(() => _ = ConfirmNewAddressAsync(), () => CanGenerateNewAddress);
        // Any add, remove or clear re-raises the properties derived from the row count.
        WalletAddresses.CollectionChanged += (_, _) => OnAddressesChanged();
        BalanceMonitorService.OnBalanceUpdated += OnBalanceUpdated;
        _lang.OnLanguageChanged += _ => OnPropertyChanged(string.Empty);
    }

    public ObservableCollection<WalletDisplayInfo> WalletAddresses { get; } = new();

    public string SelectedAddress { get => _selectedAddress; private set => SetProperty(ref _selectedAddress, value); }

    /// <summary>What the QR code carries instead of the bare address, when set.</summary>
    public string? PaymentUri { get => _paymentUri; set => SetProperty(ref _paymentUri, value); }

    public int AddressCount => WalletAddresses.Count;
    public string AddressCountDisplay => _lang.Get("receive_address_count", AddressCount, WalletService.MaxWallets);
    public bool CanGenerateNewAddress => AddressCount < WalletService.MaxWallets && !_isGeneratingAddress;
    public int NextSlotNumber => AddressCount + 1;

    /// <summary>The name the next wallet gets: its slot's file name.</summary>
    public string NextAddressName
    {
        get
        {
            var used = WalletService.Instance.Wallets.Select(w => w.Id).ToHashSet();
            // Picks the lowest slot index not used as a wallet Id: with Ids 0, 1 and 3 taken it
            // picks 2. When every slot is taken, the fallback is the last slot.
            int slot = Enumerable.Range(0, WalletService.MaxWallets).FirstOrDefault(i => !used.Contains(i), WalletService.MaxWallets - 1);
            return Path.GetFileNameWithoutExtension(WalletService.WalletFileNames[slot]);
        }
    }

    public bool ShowNewAddressDialog { get => _showNewAddressDialog; private set => SetProperty(ref _showNewAddressDialog, value); }

    public bool IsGeneratingAddress
    {
        get => _isGeneratingAddress;
        // CanGenerateNewAddress depends on this flag, so it is raised whenever the flag changes.
        private set { if (SetProperty(ref _isGeneratingAddress, value)) OnPropertyChanged(nameof(CanGenerateNewAddress)); }
    }

    /// <summary>The next address is made in privacy mode.</summary>
    public bool IsStealthModeEnabled { get => _isStealthModeEnabled; set => SetProperty(ref _isStealthModeEnabled, value); }

    public bool ShowPostGenesisBanner { get => _showPostGenesisBanner; private set => SetProperty(ref _showPostGenesisBanner, value); }
    public double PostGenesisBannerOpacity { get => _postGenesisBannerOpacity; private set => SetProperty(ref _postGenesisBannerOpacity, value); }

    /// <summary>Details of the selected address: when it was made, what it received, its history's length.</summary>
    public string CreatedDate { get => _createdDate; private set => SetProperty(ref _createdDate, value); }
    public decimal ReceivedAmount { get => _receivedAmount; private set => SetProperty(ref _receivedAmount, value); }
    public int TransactionCount { get => _transactionCount; private set => SetProperty(ref _transactionCount, value); }

    public ICommand CopyAddressCommand { get; }
    public ICommand GenerateNewAddressCommand { get; }
    public ICommand CancelNewAddressCommand { get; }
    public ICommand ConfirmNewAddressCommand { get; }

    public string LocalizedReceiveIxlaza => _lang.Get("receive_title");
    public string LocalizedRightClickSave => _lang.Get("right_click_save_qr");
    public string LocalizedCurrentAddress => _lang.Get("receive_current_address");
    public string LocalizedCopyAddress => _lang.Get("copy_address");
    public string LocalizedCopied => _lang.Get("receive_copied");
    public string LocalizedGenerateNewAddress => _lang.Get("receive_new_address");
    public string LocalizedYourAddresses => _lang.Get("receive_your_addresses");
    public string LocalizedAddresses => _lang.Get("receive_addresses");
    public string LocalizedAddressDetails => _lang.Get("receive_address_details");
    public string LocalizedCreated => _lang.Get("receive_created");
    public string LocalizedReceived => _lang.Get("received");
    public string LocalizedTransactions => _lang.Get("receive_transactions");
    public string LocalizedGenesisSubtitle => _lang.Get("genesis_subtitle");
    public string LocalizedGenesisIrreversible => _lang.Get("genesis_irreversible");
    public string LocalizedGenesisUniqueSeedWarning => _lang.Get("genesis_unique_seed_warning");
    public string LocalizedPostGenesisTitle => _lang.Get("post_genesis_title");
    public string LocalizedPostGenesisSubtitle => _lang.Get("post_genesis_subtitle");
    public string LocalizedSelect => _lang.Get("receive_select");
    public string LocalizedPrivate => _lang.Get("private");

    /// <summary>Lists the wallets with their balances and selects the current one.</summary>
    public async Task InitializeAsync()
    {
        // WalletService is initialized first so its Wallets list is ready before the rows are
        // built.
        await WalletService.Instance.InitializeAsync();
        var current = WalletService.Instance.CurrentAddress;
        // Rows are rebuilt rather than merged; Clear and each Add also update the count properties
        // through CollectionChanged.
        WalletAddresses.Clear();
        foreach (var wallet in WalletService.Instance.Wallets)
            WalletAddresses.Add(new WalletDisplayInfo
            {
                Name = wallet.Name,
                Address = wallet.Address,
                IsPrivacyEnabled = wallet.IsPrivacyEnabled,
                IsSelected = wallet.Address == current
            });
        SelectedAddress = current ?? "";
        // Every balance and the details load concurrently, and the method returns when all have
        // finished.
        await Task.WhenAll(WalletAddresses.Select(LoadBalanceAsync).Append(LoadDetailsAsync()));
    }

    private static async Task LoadBalanceAsync(WalletDisplayInfo row)
    {
        decimal balance;
        try
        {
            balance = await WalletService.Instance.GetBalanceAsync(row.Address);
        }
        catch (HttpRequestException)
        {
            // When the daemon call fails, the row shows the wallet's stored Balance, or 0 if the
            // address is no longer listed.
            balance = WalletService.Instance.Wallets.FirstOrDefault(w => w.Address == row.Address)?.Balance ?? 0;
        }
        row.SetBalance(balance);
    }

    private void OnBalanceUpdated(string address, decimal balance)
    {
        // The monitor reports from its own thread, so the call is reposted to the page's context
        // and this one returns.
        if (_context != null && _context != SynchronizationContext.Current)
        {
            _context.Post(_ => OnBalanceUpdated(address, balance), null);
            return;
        }
        var row = WalletAddresses.FirstOrDefault(w => w.Address == address);
        // Unknown addresses are skipped, and so are rows still awaiting their first read, so the
        // event covers only later changes.
        if (row == null || row.IsLoadingBalance) return;
        var before = row.BalanceDisplay;
        row.SetBalance(balance);
        // Raised only when the displayed text changes, so a repeat of the same balance is silent.
        if (row.BalanceDisplay != before)
            OnBalanceRefreshed?.Invoke(row);
    }

    private async Task LoadDetailsAsync()
    {
        // With no wallet matching the selection, the date is empty and both figures are 0 from the
        // empty list.
        var wallet = WalletService.Instance.Wallets.FirstOrDefault(w => w.Address == _selectedAddress);
        CreatedDate = wallet?.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd") ?? "";
        var history = wallet == null ? new List<Transaction>() : await PersistentDataService.Instance.GetTransactionsAsync(wallet.Address);
        // Only Receive rows add to ReceivedAmount, while TransactionCount counts every row.
        ReceivedAmount = history.Where(t => t.Type == TransactionType.Receive).Sum(t => t.Amount);
        TransactionCount = history.Count;
    }

    public void SelectWallet(WalletDisplayInfo wallet)
    {
        // Reference comparison, so only the passed row ends up selected.
        foreach (var row in WalletAddresses)
            row.IsSelected = row == wallet;
        SelectedAddress = wallet.Address;
        WalletService.Instance.SetSelectedAddress(wallet.Address);
        // The details load without being awaited, so SelectWallet returns at once.
        _ = LoadDetailsAsync();
        OnWalletSelected?.Invoke(wallet.Name, wallet.Address);
    }

    /// <summary>Makes the next wallet (its own phrase; the session's password) and selects it.</summary>
    private async Task ConfirmNewAddressAsync()
    {
        // Rechecked because the command can fire after the state changed.
        if (!CanGenerateNewAddress) return;
        IsGeneratingAddress = true;
        try
        {
            // The name comes from NextAddressName, read before creation, so it is the first free
            // slot's name. Privacy mode follows the stealth toggle.
            var created = await WalletService.Instance.CreateWalletAsync(NextAddressName, null, _isStealthModeEnabled);
            ShowNewAddressDialog = false;
            // A full reload so the new wallet has a row before it is selected. First throws if the
            // row is missing, and the catch reports it.
            await InitializeAsync();
            SelectWallet(WalletAddresses.First(w => w.Address == created.Address));
            ShowPostGenesisBanner = true;
            PostGenesisBannerOpacity = 1;
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("RECEIVE", "New address failed", ex);
            NotificationService.Instance.Error(LocalizedGenerateNewAddress, ex.Message);
        }
        finally
        {
            // Cleared on success and failure alike, so the Generate button enables again.
            IsGeneratingAddress = false;
        }
    }

    /// <summary>Hides the banner and asks for the new wallet's recovery phrase to be shown.</summary>
    public void RequestViewNewWalletRecovery()
    {
        ShowPostGenesisBanner = false;
        PostGenesisBannerOpacity = 0;
        OnViewNewWalletRecoveryRequested?.Invoke();
    }

    private void OnAddressesChanged()
    {
        OnPropertyChanged(nameof(AddressCount));
        OnPropertyChanged(nameof(AddressCountDisplay));
        OnPropertyChanged(nameof(CanGenerateNewAddress));
        OnPropertyChanged(nameof(NextSlotNumber));
        // NextAddressName reads WalletService's wallets, so it is raised along with the count
        // properties.
        OnPropertyChanged(nameof(NextAddressName));
    }
}
