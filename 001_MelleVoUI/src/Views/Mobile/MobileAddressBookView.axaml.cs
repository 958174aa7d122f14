using Avalonia.Controls;
using Avalonia.Input;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// Mobile address book: the saved-address list plus a bottom-sheet form for
/// adding a contact. The ViewModel is created here and assigned to
/// DataContext directly.
/// </summary>
public partial class MobileAddressBookView : UserControl, IMobileOverlayPage
{
    private AddressBookViewModel? _vm;

    public MobileAddressBookView()
    {
        InitializeComponent(true);

        // If construction throws, _vm stays null, and the scrim and back-button handlers then do
        // nothing.
        try
        {
            _vm = new AddressBookViewModel();
            DataContext = _vm;
            // Replay the sheet's reveal transition whenever the add dialog opens.
            _vm.PropertyChanged += OnViewModelPropertyChanged;
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("ADDRBOOK",
                "MobileAddressBookView construction failed", ex);
        }
    }

    /// <summary>
    /// Reveals the add-a-contact sheet and its scrim when the add dialog becomes visible.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            if (e.PropertyName == nameof(AddressBookViewModel.IsAddDialogVisible))
            {
                // Only the opening edge is handled; when the dialog hides, nothing runs and the
                // "open" class stays until the next reveal.
                if (_vm?.IsAddDialogVisible == true)
                {
                    Reveal("AddSheet");
                    Reveal("AddScrim");
                }
            }
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("ADDRBOOK",
                $"Property reaction failed ({e.PropertyName})", ex);
        }
    }

    /// <summary>
    /// Removes the "open" class and adds it again on the next render pass,
    /// so the reveal transition plays each time.
    /// </summary>
    private void Reveal(string controlName)
    {
        var layer = this.FindControl<Border>(controlName);
        // A missing control name is ignored, so the sheet simply opens without its transition.
        if (layer == null) return;
        // Dropping "open" first and re-adding it on a later render pass makes the class actually
        // change, so the reveal transition replays even if the class was still set from the last
        // opening.
        layer.Classes.Remove("open");
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try { layer.Classes.Add("open"); } catch { }
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Closes the add-a-contact sheet through the ViewModel when the scrim is pressed.
    /// </summary>
    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            if (_vm?.CancelAddCommand.CanExecute(null) == true)
                _vm.CancelAddCommand.Execute(null);
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("ADDRBOOK", "Scrim dismiss failed", ex);
        }
    }

    public bool TryCloseTopOverlay()
    {
        try
        {
            // Returns true while the sheet is showing, even if cancel cannot execute, so the back
            // press is consumed rather than leaving the page.
            if (_vm?.IsAddDialogVisible == true)
            {
                if (_vm.CancelAddCommand.CanExecute(null)) _vm.CancelAddCommand.Execute(null);
                return true;
            }
            return false;
        }
        catch (System.Exception ex)
        {
            LogService.Instance.LogError("ADDRBOOK", "Back-button overlay close failed", ex);
            // On failure the back press is reported as not handled, leaving it to the caller.
            return false;
        }
    }
}
