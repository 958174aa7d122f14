/*
 * Shows one wallet's stored transactions in pages, filtered by type and by a text search.
 * InitializeAsync reads the current wallet's history from PersistentDataService into _all,
 * wrapping each entry in a disposable TransactionDisplayItem. ApplyFilter then rebuilds the bound
 * Transactions collection from _all. Changing the search or the filter resets paging to one page
 * and filters again; Load more widens the page, and deleting an entry removes it from storage and
 * from _all.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MelleVo.Core.Helpers;
using MelleVo.Core.Models;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// The selected wallet's history (PersistentDataService), newest first, a page at a time;
/// filtered by type (FilterType: "All", "Sent", "Received", "Staking", "Mining", or the label
/// FilterOptions shows for one) and by a search on the transaction hash or address.
/// </summary>
public class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Page step. With 60 matches the list first shows 25, then 50 and 75 after two Load more
    /// presses, so in the end all 60.
    /// </summary>
    private const int PageSize = 25;
    private static readonly string[] FilterTags = { "All", "Sent", "Received", "Staking", "Mining" };
    private static readonly string[] FilterKeys = { "filter_all", "filter_sent", "filter_received", "filter_staking", "filter_mining" };

    private readonly LanguageService _lang = LanguageService.Instance;
    /// <summary>
    /// Every item of the wallet's history, unfiltered; items are disposed when this list is
    /// replaced or an entry is deleted.
    /// </summary>
    private List<TransactionDisplayItem> _all = new();
    /// <summary>
    /// Count of items that pass the filter and search, including those beyond the current page.
    /// </summary>
    private int _matching;
    private int _shown = PageSize;
    private string? _address;
    private bool _isLoading;
    private bool _hasMore;
    private string _searchQuery = "";
    /// <summary>
    /// Holds either an English tag from FilterTags or a localized label from FilterOptions;
    /// ApplyFilter accepts both.
    /// </summary>
    private string _filterType = FilterTags[0];

    /// <summary>Text the view puts on the clipboard (a hash or a proof token).</summary>
    public static event Action<string>? OnCopyToClipboard;

    public HistoryViewModel()
    {
        LoadMoreCommand = new RelayCommand(() => { _shown += PageSize; ApplyFilter(); });
        RefreshCommand = new RelayCommand(() => _ = InitializeAsync());
        ToggleExpandCommand = new RelayCommand<TransactionDisplayItem>(item => { if (item != null) item.IsExpanded = !item.IsExpanded; });
        DeleteTransactionCommand = new RelayCommand<TransactionDisplayItem>(item => _ = DeleteAsync(item));
        CopyTxHashCommand = new RelayCommand<string>(hash => { if (!string.IsNullOrEmpty(hash)) OnCopyToClipboard?.Invoke(hash); });
        CopyProofCommand = new RelayCommand<TransactionDisplayItem>(item => { if (item?.ProofToken is { } token) OnCopyToClipboard?.Invoke(token); });
        // An empty property name tells bindings that every property changed, so all Localized*
        // texts and FilterOptions are read again in the new language.
        _lang.OnLanguageChanged += _ => OnPropertyChanged(string.Empty);
    }

    public ObservableCollection<TransactionDisplayItem> Transactions { get; } = new();

    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    public bool HasMore { get => _hasMore; private set => SetProperty(ref _hasMore, value); }
    public bool IsDesktopLayout => !IxlazaPlatform.IsMobile;

    public string SearchQuery
    {
        get => _searchQuery;
        // A changed search resets paging to the first page; null is stored as "".
        set { if (SetProperty(ref _searchQuery, value ?? "")) { _shown = PageSize; ApplyFilter(); } }
    }

    /// <summary>
    /// Localized labels in FilterKeys order, so a label's position matches the index ApplyFilter
    /// switches on.
    /// </summary>
    public IEnumerable<string> FilterOptions => FilterKeys.Select(_lang.Get).ToList();

    public string FilterType
    {
        get => _filterType;
        set { if (SetProperty(ref _filterType, value ?? FilterTags[0])) { _shown = PageSize; ApplyFilter(); } }
    }

    /// <summary>
    /// Formatted with two numbers: the items shown now and all matching items.
    /// </summary>
    public string TotalTransactionsDisplay => _lang.Get("hist_total", Transactions.Count, _matching);

    public ICommand LoadMoreCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ToggleExpandCommand { get; }
    public ICommand DeleteTransactionCommand { get; }
    public ICommand CopyTxHashCommand { get; }
    public ICommand CopyProofCommand { get; }

    public string LocalizedTransactionHistory => _lang.Get("transaction_history");
    public string LocalizedSearchTxHash => _lang.Get("hist_search");
    public string LocalizedDate => _lang.Get("hist_date");
    public string LocalizedType => _lang.Get("hist_type");
    public string LocalizedAddress => _lang.Get("hist_address");
    public string LocalizedAmount => _lang.Get("amount");
    public string LocalizedFee => _lang.Get("fee");
    public string LocalizedStatus => _lang.Get("hist_status");
    public string LocalizedLoadingTransactions => _lang.Get("hist_loading");
    public string LocalizedNoTransactions => _lang.Get("no_transactions");
    public string LocalizedNoTransactionsDesc => _lang.Get("no_transactions_desc");
    public string LocalizedLoadMore => _lang.Get("load_more");
    public string LocalizedRefresh => _lang.Get("refresh");
    public string LocalizedDeleteTooltip => _lang.Get("hist_delete_tooltip");
    public string LocalizedTransactionHashLabel => _lang.Get("transaction_tx_hash_label");
    public string LocalizedFromAddressLabel => _lang.Get("hist_address_label");
    public string LocalizedConfirmationsLabel => _lang.Get("hist_confirmations_label");

    /// <summary>(Re)reads the selected wallet's history and shows its first page.</summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            _address = WalletService.Instance.CurrentAddress;
            // With no current wallet the history is empty, so the lambda below never runs and
            // _address! is never evaluated as null.
            var history = _address == null ? new List<Transaction>() : await PersistentDataService.Instance.GetTransactionsAsync(_address);
            // Old items are disposed only after the new history has been read; if reading throws,
            // _all and the list stay as they were.
            _all.ForEach(t => t.Dispose());
            _all = history.Select(t => new TransactionDisplayItem(t, _address!)).ToList();
            _shown = PageSize;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("HISTORY", "History could not be read", ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task DeleteAsync(TransactionDisplayItem? item)
    {
        // Storage is deleted first; the item leaves _all and is disposed only once that call
        // returns.
        if (item == null || _address == null) return;
        await PersistentDataService.Instance.DeleteTransactionAsync(_address, item.TxId);
        _all.Remove(item);
        item.Dispose();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Tag first, then localized label. "Staking" gives 3, which keeps Stake and Unstake. An
        // unknown text gives -1 from both lookups, and Math.Max turns that into 0, the All filter.
        int filter = Array.IndexOf(FilterTags, _filterType);
        if (filter < 0) filter = Math.Max(0, FilterKeys.Select(_lang.Get).ToList().IndexOf(_filterType));
        var query = _searchQuery.Trim();
        // The search is trimmed and case-insensitive, and matches anywhere in the transaction hash
        // or the full address; an empty search keeps every item.
        var matching = _all.Where(t => filter switch
            {
                1 => t.Type == TransactionType.Send,
                2 => t.Type == TransactionType.Receive,
                3 => t.Type is TransactionType.Stake or TransactionType.Unstake,
                4 => t.Type == TransactionType.Mining,
                _ => true
            })
            .Where(t => query.Length == 0
                || t.TxHash.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.FullAddress.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Items are taken from _all, so the same instances stay in both lists and keep their
        // expanded state.
        Transactions.Clear();
        foreach (var item in matching.Take(_shown))
            Transactions.Add(item);
        _matching = matching.Count;
        // With 30 matches and 25 shown this is true; after Load more, _shown is 50 and it turns
        // false.
        HasMore = matching.Count > _shown;
        OnPropertyChanged(nameof(TotalTransactionsDisplay));
    }
}
