/*
 * Wires the offer page to its view model and app services each time it joins the visual tree: it
 * subscribes to the static clipboard event, the view model's property changes and theme changes,
 * looks up the named containers, applies theme styles and points the deposit confirmation dialog
 * at its window. If the wallet picker starts expanded, it plays the strip reveal, waits, and tells
 * the view model once the reveal has had time to run. Only then does it await the view model's
 * initialization. The view model's deposit confirmation request is answered by showing the page's
 * dialog and completing a task with the user's choice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MelleVo.Core.ViewModels;
using System;
using System.Threading.Tasks;
using MelleVo.UI.Services;
using MelleVo.UI.Views.Dialogs;

namespace MelleVo.UI.Views
{
    public partial class OfferView : UserControl
    {
        /// <summary>
        /// Data for each flying symbol in the shake system.
        /// </summary>
        private class SymbolData
        {
            public Avalonia.Controls.TextBlock? Element { get; set; }
            public double OriginX { get; set; }
            public double OriginY { get; set; }
            public double TargetX { get; set; }
            public double TargetY { get; set; }
            public double ShakeAngle { get; set; }
            public double ShakeSpeed { get; set; }
            public int ShakeRepeats { get; set; }
            public double CrackleMin { get; set; }
            public double ExplodeSpeed { get; set; }
            public double SpinRate { get; set; }
            public double CurrentAngle { get; set; }
        }

        /// <summary>
        /// This is async void, so the whole body sits in the try block: an exception thrown after
        /// an await is logged here instead of reaching the dispatcher unhandled.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // The base call runs first so Avalonia's own attachment work happens before the view's
            // setup.
            base.OnAttachedToVisualTree(e);
            try
            {
                // Removing before adding leaves exactly one subscription when the view is attached
                // again, since a static event keeps its handlers across detach and attach.
                MelleVo.Core.ViewModels.OfferViewModel.OnCopyToClipboard -= OnCopyToClipboardRequested;
                MelleVo.Core.ViewModels.OfferViewModel.OnCopyToClipboard += OnCopyToClipboardRequested;

                if (_viewModel != null)
                {
                    // Same remove-then-add pattern, so a reattached view doesn't handle each
                    // property change twice.
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                }
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                }
                ThemeService.OnThemeChanged -= OnThemeChanged;
                ThemeService.OnThemeChanged += OnThemeChanged;

                // Find the themed containers
                _rootGrid = this.FindControl<Grid>("RootGrid");
                // FindControl returns null for a name missing from the XAML namescope, so any of
                // these fields can be null.
                _mainContentGrid = this.FindControl<Grid>("MainContentGrid");
                _headerBorder = this.FindControl<Border>("HeaderBorder");
                _titleText = this.FindControl<TextBlock>("TitleText");
                _filterBarBorder = this.FindControl<Border>("FilterBarBorder");
                _searchBox = this.FindControl<TextBox>("SearchBox");
                _offersListBorder = this.FindControl<Border>("OffersListBorder");
                _statusBarBorder = this.FindControl<Border>("StatusBarBorder");
                _createOfferDialogBorder = this.FindControl<Border>("CreateOfferDialogBorder");
                _buyDialogBorder = this.FindControl<Border>("BuyDialogBorder");
                _depositDialogBorder = this.FindControl<Border>("DepositDialogBorder");

                ApplyThemeStyles();

                // Set parent window reference for custom dialogs
                if (this.FindControl<ConfirmationDialog>("DepositConfirmationDialog") is ConfirmationDialog depositDialog)
                {
                    // GetTopLevel gives null when the control isn't rooted, and the cast gives
                    // null when the top level isn't a Window, so ParentWindow can end up null.
                    var parentWindow = TopLevel.GetTopLevel(this) as Window;
                    depositDialog.ParentWindow = parentWindow;
                }

                // The view model calls this delegate and awaits its bool instead of showing UI
                // itself.
                _viewModel.RequestDepositConfirm = ApplyFirstOrderCommissionChoice;

                if (_viewModel.IsWalletPickerCollapsed == false)
                {
                    PlayWalletStripReveal();
                    // Waits 190 ms after starting the reveal, then queues the expansion notice at
                    // Render priority.
                    await System.Threading.Tasks.Task.Delay(190);
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Stale-callback guard: skip if detached or picker re-collapsed.
                        if (TopLevel.GetTopLevel(this) is null) return;
                        // The state is checked again because the view may have been detached, or
                        // the picker collapsed, during the delay.
                        if (_viewModel?.IsWalletPickerCollapsed == false)
                            _viewModel.OnWalletPickerExpanded();
                    }, DispatcherPriority.Render);
                }
                
                if (DataContext is OfferViewModel vm)
                {
                    // Initialization is awaited last, after the subscriptions and the confirmation
                    // delegate are in place.
                    await vm.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OFFERVIEW] Attach failed (page degraded, app kept alive): {ex}");
            }
        }

        /// <summary>
        /// Asks the user in the page's confirmation dialog to confirm a buy before its USDC deposit
        /// address is reserved; the view model's RequestDepositConfirm.
        /// </summary>
        private Task<bool> ApplyFirstOrderCommissionChoice(string title, string message)
        {
            var dialog = DepositConfirmationDialog;
            // The returned task stays pending until one of the dialog's two events fires.
            var answer = new TaskCompletionSource<bool>();
            // The handlers are declared before they are assigned so that Close can unsubscribe
            // both of them.
            EventHandler? confirmed = null, cancelled = null;
            void Close(bool ok)
            {
                dialog.Confirmed -= confirmed;
                dialog.Cancelled -= cancelled;
                dialog.IsVisible = false;
                // TrySetResult doesn't throw if the task is already complete. For example,
                // Confirmed leads to Close(true), which removes both handlers, hides the dialog
                // and completes the task with true.
                answer.TrySetResult(ok);
            }
            confirmed = (_, _) => Close(true);
            cancelled = (_, _) => Close(false);
            dialog.Confirmed += confirmed;
            dialog.Cancelled += cancelled;
            dialog.Title = title;
            dialog.Message = message;
            dialog.IsVisible = true;
            return answer.Task;
        }

        /// <summary>What OfferViewBuilder's templates ask of the XAML loader: the view they belong to.</summary>
        private sealed class BuilderContext(OfferView root) : IServiceProvider, IRootObjectProvider
        {
            /// <summary>
            /// Both root properties return the view, so the templates resolve it as their root.
            /// </summary>
            public object RootObject => root;
            public object IntermediateRootObject => root;
            /// <summary>
            /// Only IRootObjectProvider is answered, with this object; any other service type gets
            /// null.
            /// </summary>
            public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
        }
    }
}
