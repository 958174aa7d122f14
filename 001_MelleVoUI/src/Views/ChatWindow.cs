/*
 * Hosts the AI chat view and connects an AIChatViewModel to window behaviour such as sizing from
 * saved settings, auto-scrolling, Enter-to-send and pinning beside the owner window. The view
 * model drives the window through events, and the window reacts by closing, opening the settings
 * dialog, scrolling or laying confirmation overlays over its own content. Both overlays share one
 * wrapper Grid that replaces Content while any overlay is open and is unwrapped once only the
 * original content remains. Pin state is saved in settings and reapplied on load, and OnClosed
 * detaches the view model and owner handlers that were attached.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Markup;

namespace MelleVo.UI.Views;

public partial class ChatWindow : Window
{
    private ScrollViewer? _messagesScrollViewer;
    private AIChatViewModel? _viewModel;
    private TextBlock? _pinIcon;
    private bool _isPinned = false;
    private Window? _ownerWindow;
    private MelleVo.UI.Views.Dialogs.OracleBurnDialog? _oracleBurnOverlay;
    private MelleVo.UI.Views.Dialogs.ClearHistoryDialog? _clearHistoryOverlay;

    public ChatWindow()
    {
        InitializeComponent();

        var s = MelleVo.Core.Services.SettingsService.Instance.Settings;
        // Saved sizes below 800x600 are raised to that minimum; a stored width of 640 yields 800.
        Width = Math.Max(800, s.ChatWindowWidth);
        Height = Math.Max(600, s.ChatWindowHeight);

        _viewModel = new AIChatViewModel();
        DataContext = _viewModel;

        // The close handler is an inline lambda, so OnClosed does not detach it, unlike the other
        // four view model handlers.
        _viewModel.OnCloseRequested += () => Close();
        _viewModel.OnSettingsRequested += OnSettingsRequested;
        _viewModel.Messages.CollectionChanged += OnMessagesChanged;
        _viewModel.OracleBurnRequired += OnOracleBurnRequired;
        _viewModel.ClearHistoryRequested += OnClearHistoryRequested;

        Loaded += OnLoaded;
    }

    private async void OnSettingsRequested()
    {
        var dialog = new Dialogs.ChatSettingsDialog();
        bool saved = await dialog.ShowDialog<bool>(this);
        // The size is reapplied only when the dialog returns true, using the same 800x600 floor as
        // the constructor.
        if (saved)
        {
            var s = MelleVo.Core.Services.SettingsService.Instance.Settings;
            this.Width = Math.Max(800, s.ChatWindowWidth);
            this.Height = Math.Max(600, s.ChatWindowHeight);
        }
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Named controls are looked up here, after the window has loaded, rather than in the
        // constructor.
        _messagesScrollViewer = this.FindControl<ScrollViewer>("MessagesScrollViewer");
        _pinIcon = this.FindControl<TextBlock>("PinIcon");
        // The owner is captured once at load time, and PinToLeft, UnpinWindow,
        // OnOwnerPositionChanged and OnClosed all use this copy.
        _ownerWindow = Owner as Window;
        this.FindControl<TextBox>("InputTextBox")?.Focus();
        _viewModel?.OnOpenedAsync();

        if (MelleVo.Core.Services.SettingsService.Instance.Settings.AIChatPinned)
        {
            _isPinned = true;
            PinToLeft();
            if (_pinIcon != null) _pinIcon.Text = "📍";
        }

        // Om ett Oracle-avböjande fortfarande finns kvar, visa dialogen igen
        // och markera Oracle-blockeringen som aktiv på ViewModel.
        if (MelleVo.Core.Services.WalletService.Instance.GetOracleDeclineTime() != DateTime.MinValue
            && _oracleBurnOverlay == null)
        {
            System.Console.WriteLine("[CHAT] Pending Oracle decline detected — re-showing dialog");
            if (_viewModel != null) _viewModel.IsOracleBurnActive = true;
            OnOracleBurnRequired();
        }
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // The scroll is queued rather than run inline, so it happens after this notification
            // returns. Only additions scroll; removals and resets leave the position alone.
            Dispatcher.UIThread.Post(() =>
            {
                _messagesScrollViewer?.ScrollToEnd();
            });
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Dragging is disabled while pinned so the window stays at its fixed offset from the
        // owner.
        if (!_isPinned)
        {
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }

    private void OnPinButtonClick(object? sender, RoutedEventArgs e)
    {
        _isPinned = !_isPinned;
        
        // Spara inställningen
        MelleVo.Core.Services.SettingsService.Instance.Settings.AIChatPinned = _isPinned;
        // The new state is saved before the layout changes, so a failure in PinToLeft or
        // UnpinWindow (caught and logged there) still leaves the setting stored.
        MelleVo.Core.Services.SettingsService.Instance.SaveSettings();
        
        if (_isPinned)
        {
            PinToLeft();
            if (_pinIcon != null) _pinIcon.Text = "📍";
        }
        else
        {
            UnpinWindow();
            if (_pinIcon != null) _pinIcon.Text = "📌";
        }
    }

    private void PinToLeft()
    {
        try
        {
            if (_ownerWindow != null)
            {
                var ownerPos = _ownerWindow.Position;
                var ownerBounds = _ownerWindow.Bounds;
                
                // The offset sits just inside the owner's top-left corner; an owner at (100,200)
                // that is 900 high gives position (105,240), height 840 and width 500.
                Position = new PixelPoint(ownerPos.X + 5, ownerPos.Y + 40);
                Height = ownerBounds.Height - 60;
                Width = 500;
                
                // A handler is attached on each pin and removed on unpin, and
                // OnOwnerPositionChanged keeps the offset while the owner moves.
                _ownerWindow.PositionChanged += OnOwnerPositionChanged;
            }
            else
            {
                var screen = Screens.Primary;
                if (screen != null)
                {
                    Position = new PixelPoint(0, 50);
                    // With no owner, the window docks to the primary screen's left edge; a working
                    // area 1040 high gives height 940.
                    Height = screen.WorkingArea.Height - 100;
                    Width = 500;
                }
            }
            
            CanResize = false;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[CHAT] Pin error: {ex.Message}");
        }
    }

    private void UnpinWindow()
    {
        try
        {
            if (_ownerWindow != null)
            {
                _ownerWindow.PositionChanged -= OnOwnerPositionChanged;
            }
            
            Width = 800;
            Height = 600;
            
            var screen = Screens.Primary;
            if (screen != null)
            {
                // The cast applies before the division, so the integer result centres the window;
                // a 1920x1040 working area gives (560,220).
                Position = new PixelPoint(
                    (int)(screen.WorkingArea.Width - Width) / 2,
                    (int)(screen.WorkingArea.Height - Height) / 2);
            }
            
            CanResize = true;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[CHAT] Unpin error: {ex.Message}");
        }
    }

    private void OnOwnerPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (_isPinned && _ownerWindow != null)
        {
            var ownerPos = _ownerWindow.Position;
            // This repeats PinToLeft's +5/+40 offset and reads the owner's current Position rather
            // than the event arguments.
            Position = new PixelPoint(ownerPos.X + 5, ownerPos.Y + 40);
        }
    }

    private void InputTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Modifier keys are not checked, so Shift+Enter also sends. The event is marked
            // handled only when the command runs; otherwise Enter continues routing to the
            // TextBox.
            if (_viewModel?.SendMessageCommand.CanExecute(null) == true)
            {
                _viewModel.SendMessageCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    // --- Clear chat history: show in-chat confirmation dialog ---
    private void OnClearHistoryRequested()
    {
        // Dispatcher.UIThread.Post garanterar att vi behandlar detta på rätt tråd.
        Dispatcher.UIThread.Post(() =>
        {
            // Only one clear-history overlay can exist at a time; repeated requests are ignored
            // until it is removed.
            if (_clearHistoryOverlay != null) return;

            _clearHistoryOverlay = new Views.Dialogs.ClearHistoryDialog();
            _clearHistoryOverlay.Confirmed += () =>
            {
                // The overlay is removed before the history is cleared, so the field is already
                // null when the view model acts.
                RemoveClearHistoryOverlay();
                _viewModel?.ClearHistory();
            };
            _clearHistoryOverlay.Cancelled += () => RemoveClearHistoryOverlay();

            // Om ett Oracle-overlay redan är i wrappern, använd det wrappern istället
            if (Content is Grid existingOverlayGrid &&
                (existingOverlayGrid.Name == "OracleOverlayWrapper" || existingOverlayGrid.Name == "ClearHistoryOverlayWrapper"))
            {
                // If the Oracle overlay already wrapped the content, this overlay joins the same
                // Grid and is drawn on top of the children added earlier.
                existingOverlayGrid.Children.Add(_clearHistoryOverlay);
            }
            else if (Content is Control origContent)
            {
                var overlayGrid = new Grid { Name = "ClearHistoryOverlayWrapper" };
                // Content is cleared first because a control can have only one parent, and it must
                // be detached before being added to the Grid.
                Content = null;
                overlayGrid.Children.Add(origContent);
                overlayGrid.Children.Add(_clearHistoryOverlay);
                Content = overlayGrid;
            }
        });
    }

    private void RemoveClearHistoryOverlay()
    {
        if (_clearHistoryOverlay == null) return;

        if (Content is Grid overlayGrid &&
            (overlayGrid.Name == "ClearHistoryOverlayWrapper" || overlayGrid.Name == "OracleOverlayWrapper"))
        {
            overlayGrid.Children.Remove(_clearHistoryOverlay);
            // If the other overlay is still present, two or more children remain and the wrapper
            // is kept. Only when the original content is alone is it put back as Content. For
            // example, three children become two, so the wrapper stays.
            if (overlayGrid.Children.Count == 1 && overlayGrid.Children[0] is Control inner)
            {
                overlayGrid.Children.Clear();
                Content = inner;
            }
        }
        // Clearing the field lets a later request create a new overlay.
        _clearHistoryOverlay = null;
    }

    // --- Oracle AI Burn: show overlay UI, never a separate window ---
    private void OnOracleBurnRequired()
    {
        // Dispatcher.UIThread.Post garanterar att Content-mutation sker på rätt tråd.
        Dispatcher.UIThread.Post(() =>
        {
            if (_oracleBurnOverlay != null) return;

            // Hämta faktiskt decline-timestamp.
            var declineTime = MelleVo.Core.Services.WalletService.Instance.GetOracleDeclineTime();
            // The overlay is built from the stored decline time, so a dialog shown again on load
            // continues from the earlier decline.
            _oracleBurnOverlay = new Views.Dialogs.OracleBurnDialog(declineTime);

            _oracleBurnOverlay.BurnSuccess += (s, e) =>
            {
                RemoveOracleBurnOverlay();
                _viewModel?.OnOracleBurnSuccess();
            };

            _oracleBurnOverlay.BurnDeclined += (s, e) =>
            {
                RemoveOracleBurnOverlay();
                _viewModel?.OnOracleBurnDeclined();
            };

            _oracleBurnOverlay.CountdownExpired += (s, e) =>
            {
                RemoveOracleBurnOverlay();
                // An expired countdown is reported to the view model the same way as a successful
                // burn, which unblocks the chat.
                _viewModel?.OnOracleBurnSuccess();
                System.Console.WriteLine("[CHAT] Oracle burn 24h countdown expired — chat unblocked");
            };

            if (Content is Grid overlayGrid &&
                (overlayGrid.Name == "OracleOverlayWrapper" || overlayGrid.Name == "ClearHistoryOverlayWrapper"))
            {
                overlayGrid.Children.Add(_oracleBurnOverlay);
            }
            else if (Content is Control origContent)
            {
                // This uses the same wrapping as the clear-history overlay, and whichever overlay
                // opens first gives the shared Grid its name.
                var wrapperGrid = new Grid { Name = "OracleOverlayWrapper" };
                Content = null;
                wrapperGrid.Children.Add(origContent);
                wrapperGrid.Children.Add(_oracleBurnOverlay);
                Content = wrapperGrid;
            }
        });
    }

    private void RemoveOracleBurnOverlay()
    {
        if (_oracleBurnOverlay == null) return;

        if (Content is Grid overlayGrid &&
            (overlayGrid.Name == "OracleOverlayWrapper" || overlayGrid.Name == "ClearHistoryOverlayWrapper"))
        {
            overlayGrid.Children.Remove(_oracleBurnOverlay);
            if (overlayGrid.Children.Count == 1 && overlayGrid.Children[0] is Control inner)
            {
                overlayGrid.Children.Clear();
                // The unwrap rule matches RemoveClearHistoryOverlay: the original content returns
                // only when no overlay child is left.
                Content = inner;
            }
        }
        _oracleBurnOverlay = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        
        if (_viewModel != null)
        {
            _viewModel.OnClosedAsync();

            _viewModel.Messages.CollectionChanged -= OnMessagesChanged;
            _viewModel.OracleBurnRequired -= OnOracleBurnRequired;
            _viewModel.ClearHistoryRequested -= OnClearHistoryRequested;
            _viewModel.OnSettingsRequested -= OnSettingsRequested;
        }

        // Open overlays are removed and their fields nulled, so their handlers no longer reach the
        // view model after close.
        RemoveOracleBurnOverlay();
        RemoveClearHistoryOverlay();

        if (_ownerWindow != null)
        {
            // This removes the owner handler that PinToLeft attached, so a closed window no longer
            // follows the owner.
            _ownerWindow.PositionChanged -= OnOwnerPositionChanged;
        }
    }
}
