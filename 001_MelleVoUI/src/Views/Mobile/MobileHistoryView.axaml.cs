using Avalonia.Controls;
using Avalonia.Layout;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Security;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// Mobile history view:
///  · Filter chips (All / Sent / Received / Staking / Mining)
///  · Expandable transaction rows with copy / delete actions
///  · Skeleton loader shown while IsLoading
///  · Empty state with ◈ glyph
///
/// Filter chip clicks set HistoryViewModel.FilterType; the view model is
/// initialized on the first attach and refreshed on later attaches; further
/// pages load through the "load more" button.
/// </summary>
public partial class MobileHistoryView : UserControl
{
    private HistoryViewModel? _vm;
    private bool _initialized = false;

    public MobileHistoryView()
    {
        InitializeComponent();
        // A failure here leaves _vm null, and every handler below returns early on that.
        try
        {
            _vm = new HistoryViewModel();
            DataContext = _vm;

            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Transactions.CollectionChanged += OnTransactionsChanged;

            // Hook the ViewModel's clipboard outbound. The system-clipboard
            // write requires a TopLevel, so it is done here in the View.
            HistoryViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            HistoryViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("HISTORY", "MobileHistoryView construction failed", ex);
        }
    }

    /// <summary>
    /// async void: exceptions are caught below, since one escaping here could not be observed by
    /// any caller.
    /// </summary>
    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        try
        {
            // Remove before add so repeated attaches, plus the constructor's subscription, leave
            // exactly one handler and a copy never reaches the clipboard twice.
            HistoryViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
            HistoryViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;

            UpdateEmptyState();

            if (_vm == null) return;

            // Subsequent attaches → just refresh.
            if (_initialized)
            {
                if (_vm.RefreshCommand.CanExecute(null))
                    _vm.RefreshCommand.Execute(null);
                return;
            }

            // Set before the await so a re-attach during InitializeAsync takes the refresh path
            // instead of initializing a second time.
            _initialized = true;
            await _vm.InitializeAsync();
            UpdateEmptyState();
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("HISTORY", "MobileHistoryView initialize failed", ex);
        }
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Unsubscribe on detach because OnCopyToClipboard is static: a detached view would
        // otherwise keep receiving copy requests and stay reachable from the event.
        try { HistoryViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested; } catch { }
    }

    private void OnFilterChipClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            if (_vm == null) return;
            if (sender is not Button btn) return;
            var tag = btn.Tag as string;
            if (tag == null) return;

            _vm.FilterType = tag;
            // Chip highlight is set by hand, not bound, so it follows the tag passed here; a
            // FilterType set elsewhere leaves the chips unchanged.
            UpdateChipSelection(tag);
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("HISTORY", "Filter chip failed", ex);
        }
    }

    private void UpdateChipSelection(string selected)
    {
        try
        {
            // These values must match the chip Tag strings in the markup, or no chip is marked
            // selected.
            var pairs = new[]
            {
                (ChipAll,      "All"),
                (ChipSent,     "Sent"),
                (ChipReceived, "Received"),
                (ChipStaking,  "Staking"),
                (ChipMining,   "Mining"),
            };
            foreach (var (chip, value) in pairs)
                chip?.Classes.Set("selected", value == selected);
        }
        catch { }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            // Only IsLoading and FilterType matter here; changes to the list itself arrive through
            // OnTransactionsChanged.
            if (e.PropertyName == nameof(HistoryViewModel.IsLoading) ||
                e.PropertyName == nameof(HistoryViewModel.FilterType))
            {
                UpdateEmptyState();
            }
        }
        catch { }
    }

    private void OnTransactionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        try { UpdateEmptyState(); } catch { }
    }

    private void UpdateEmptyState()
    {
        if (_vm == null) return;
        var emptyState = this.FindControl<StackPanel>("EmptyState");
        if (emptyState == null) return;
        // Hidden while loading so the empty glyph never flashes under the skeleton before the
        // first page arrives.
        emptyState.IsVisible = !_vm.IsLoading && _vm.Transactions.Count == 0;
    }

    /// <summary>
    /// Routes a clipboard outbound from HistoryViewModel to the system
    /// clipboard. Lives in the View (has TopLevel) rather than the ViewModel.
    /// </summary>
    private async void OnCopyToClipboardRequested(string text)
    {
        try
        {
            // GetTopLevel returns null while detached; the copy is then silently dropped.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
                await ClipboardGuard.SetAndGuardAsync(clipboard, text);
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("HISTORY", "Clipboard copy failed", ex);
        }
    }
}
