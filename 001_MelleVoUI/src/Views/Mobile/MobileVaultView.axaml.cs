using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;

namespace MelleVo.UI.Views.Mobile
{
    public partial class MobileVaultView : UserControl, IMobileOverlayPage
    {
        private StakeVaultViewModel viewModel;

        public MobileVaultView()
        {
            InitializeComponent();
            viewModel = new StakeVaultViewModel();
            DataContext = viewModel;
            // Subscribing before SelectTier means the first LockDays write already reaches this
            // handler. LockDays has no case there, so it is a no-op.
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Default lock duration → 7D on first show.
            SelectTier(7);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Names are matched as literal strings, so renaming a view model property silently
                // breaks its sheet.
                switch (e.PropertyName)
                {
                    case "ShowLockConfirmation":
                        // Only the opening edge is handled. Hiding is left to the XAML bindings,
                        // and "open" is cleared on the next reveal.
                        if (viewModel?.ShowLockConfirmation == true)
                        {
                            Reveal("LockConfirmSheet");
                            Reveal("LockConfirmScrim");
                        }
                        break;
                    case "ShowUnlockConfirmation":
                        if (viewModel?.ShowUnlockConfirmation == true)
                        {
                            Reveal("UnlockConfirmSheet");
                            Reveal("UnlockConfirmScrim");
                        }
                        break;
                    case "ShowLockSuccess":
                        if (viewModel?.ShowLockSuccess == true)
                        {
                            Reveal("LockSuccessCard");
                            Reveal("LockSuccessScrim");
                        }
                        break;
                    case "IsLockAnimationPlaying":
                        // Restart the seal keyframe cleanly each engage. Two-tick dance:
                        // remove then re-add — writing play=false outright leaves fill-mode=Both
                        // clamped at the from-keyframe and the next play=true can't transition.
                        try
                        {
                            // The removal always runs, so a false value stops the seal at once;
                            // "play" is re-added only while the view model still reports the
                            // animation as playing.
                            var stage = this.FindControl<Avalonia.Controls.Grid>("SealStage");
                            if (stage != null)
                            {
                                stage.Classes.Remove("play");
                                if (viewModel?.IsLockAnimationPlaying == true)
                                {
                                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                    {
                                        // This runs on a later render tick, so the flag may have
                                        // turned false by then; the class is still added in that
                                        // case.
                                        try { stage.Classes.Add("play"); } catch { }
                                    }, Avalonia.Threading.DispatcherPriority.Render);
                                }
                            }
                        }
                        catch { }
                        break;
                    case "ShowUnlockSuccess":
                        if (viewModel?.ShowUnlockSuccess == true)
                        {
                            Reveal("UnlockSuccessCard");
                            Reveal("UnlockSuccessScrim");
                        }
                        break;
                }
            }
            catch (Exception ex) { LogService.Instance.LogError("VAULT", $"Property reaction failed ({e.PropertyName})", ex); }
        }

        // Flip the `open` class so the XAML chain transition plays from fresh.
        // Remove first, then add on the next render tick — transitions only run on
        // property changes, so both ticks are needed for back-to-back opens.
        private void Reveal(string controlName)
        {
            // Controls must be Borders to be found here. Anything else is skipped with no error.
            var c = this.FindControl<Border>(controlName);
            if (c == null) return;
            c.Classes.Remove("open");
            Dispatcher.UIThread.Post(() =>
            {
                try { c.Classes.Add("open"); } catch { }
            }, DispatcherPriority.Render);
        }

        private void OnTierClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tags that are missing or not numeric are ignored, and the current tier is kept.
                if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out int days))
                    SelectTier(days);
            }
            catch (Exception ex) { LogService.Instance.LogError("VAULT", "Tier selection failed", ex); }
        }

        private void SelectTier(int days)
        {
            if (viewModel != null) viewModel.LockDays = days;
            // Only 7, 14 and 30 have tier buttons. Any other value still sets LockDays but leaves
            // no tier highlighted.
            Tier7.Classes.Set("selected", days == 7);
            Tier14.Classes.Set("selected", days == 14);
            Tier30.Classes.Set("selected", days == 30);
        }

        private void OnLockConfirmScrim(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            try
            {
                // Tapping outside the lock sheet acts as cancel, but only when the command allows
                // it.
                if (viewModel?.CancelLockCommand.CanExecute(null) == true)
                    viewModel.CancelLockCommand.Execute(null);
            }
            catch (Exception ex) { LogService.Instance.LogError("VAULT", "Lock-confirm scrim dismiss failed", ex); }
        }

        private void OnUnlockConfirmScrim(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            try
            {
                if (viewModel?.CancelUnlockCommand.CanExecute(null) == true)
                    viewModel.CancelUnlockCommand.Execute(null);
            }
            catch (Exception ex) { LogService.Instance.LogError("VAULT", "Unlock-confirm scrim dismiss failed", ex); }
        }

        // ---- IMobileOverlayPage: back button closes the topmost overlay first ----
        public bool TryCloseTopOverlay()
        {
            try
            {
                if (viewModel == null) return false;
                // The checks run in a fixed order: lock confirmation, unlock confirmation, lock
                // success, unlock success. Only the first open sheet is closed per back press.
                if (viewModel.ShowLockConfirmation)
                {
                    if (viewModel.CancelLockCommand.CanExecute(null)) viewModel.CancelLockCommand.Execute(null);
                    // Returns true even when the command cannot execute, so the back press is
                    // consumed and the page stays while a sheet is showing.
                    return true;
                }
                if (viewModel.ShowUnlockConfirmation)
                {
                    if (viewModel.CancelUnlockCommand.CanExecute(null)) viewModel.CancelUnlockCommand.Execute(null);
                    return true;
                }
                if (viewModel.ShowLockSuccess)
                {
                    if (viewModel.CloseLockSuccessCommand.CanExecute(null)) viewModel.CloseLockSuccessCommand.Execute(null);
                    return true;
                }
                if (viewModel.ShowUnlockSuccess)
                {
                    if (viewModel.CloseUnlockSuccessCommand.CanExecute(null)) viewModel.CloseUnlockSuccessCommand.Execute(null);
                    return true;
                }
                // No sheet is open, so the host handles the back press itself.
                return false;
            }
            catch (Exception ex) { LogService.Instance.LogError("VAULT", "Back-button overlay close failed", ex); return false; }
        }

#if DUPLICATE // Left out: MobileVaultView.cs holds the fuller copy built, which also loads the vault.
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
        }
#endif
    }
}
