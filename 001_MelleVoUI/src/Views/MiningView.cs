/*
 * Runs the mining screen: the view creates its own MiningViewModel, subscribes to its property
 * changes and to three request events, and shows each request as an overlay over the view's root
 * grid. Each request handler returns a Task<bool> backed by a TaskCompletionSource. That task
 * completes with the overlay's decision, with false on an error, or as cancelled when the caller's
 * token fires. Overlays are built on the UI thread and taken down by a matching Remove method that
 * also clears the overlay field. Attaching to the visual tree initializes the view model, and
 * detaching unsubscribes, drops the Hydra overlay and stops mining.
 */
using AnimatedImage.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MelleVo.UI.Views.Dialogs;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVo.UI.Views
{
    public partial class MiningView : UserControl
    {
        /// <summary>
        /// Each overlay field holds the overlay currently in the tree so its Remove method can find
        /// it again; null means that overlay is not shown.
        /// </summary>
        private FaithProofDialog? _faithProofOverlay;
        private HardwareWarningDialog? _hardwareWarningOverlay;
        private HydraConsentDialog? _hydraConsentOverlay;
        /// <summary>
        /// Both the constructor and OnAttachedToVisualTree call AttachViewModelEvents, so this flag
        /// keeps handlers from being added twice; otherwise every request would open two overlays.
        /// </summary>
        private bool _viewModelEventsAttached;

        public MiningView()
        {
            InitializeComponent();

            // The view builds its own view model instead of receiving one from outside.
            var viewModel = new MiningViewModel();
            DataContext = viewModel;
            AttachViewModelEvents();
        }

        private void AttachViewModelEvents()
        {
            // Returns early when already subscribed or when DataContext is no longer a
            // MiningViewModel.
            if (_viewModelEventsAttached || DataContext is not MiningViewModel viewModel)
                return;

            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            viewModel.FaithProofRequired += OnFaithProofRequired;
            viewModel.HardwareWarningRequired += OnHardwareWarningRequired;
            viewModel.HydraConsentRequired += OnHydraConsentRequired;
            _viewModelEventsAttached = true;
        }

        private void DetachViewModelEvents()
        {
            // Unsubscribes from whatever MiningViewModel is the DataContext now and clears the
            // flag, so a later attach subscribes again.
            if (!_viewModelEventsAttached || DataContext is not MiningViewModel viewModel)
                return;

            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.FaithProofRequired -= OnFaithProofRequired;
            viewModel.HardwareWarningRequired -= OnHardwareWarningRequired;
            viewModel.HydraConsentRequired -= OnHydraConsentRequired;
            _viewModelEventsAttached = false;
        }

        /// <summary>
        /// Shows the Hydra consent overlay and awaits the user's Choice.
        /// Resolves once the user decides.
        /// </summary>
        private async Task<bool> OnHydraConsentRequired(CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps TrySetResult, called inside the dialog's event
            // on the UI thread, from running the awaiting view-model code inline before the
            // handler returns.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The cancellation callback may run on any thread, so it posts the overlay removal to
            // the UI thread. The registration is disposed when this method returns, so a
            // cancellation after the decision posts nothing.
            using var _ = cancellationToken.Register(() =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    RemoveHydraConsentOverlay();
                    tcs.TrySetCanceled(cancellationToken);
                });
            });

            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // If the token was already cancelled by the time this runs, no overlay is
                        // created and the task ends as cancelled.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            tcs.TrySetCanceled(cancellationToken);
                            return;
                        }

                        // Removing any existing consent overlay first keeps at most one consent
                        // dialog in the grid at a time.
                        RemoveHydraConsentOverlay();
                        _hydraConsentOverlay = new HydraConsentDialog();
                        _hydraConsentOverlay.Decided += (_, accepted) =>
                        {
                            RemoveHydraConsentOverlay();
                            tcs.TrySetResult(accepted);
                        };

                        // The overlay spans every row of RootGrid so it covers the whole view. For
                        // example, with 3 row definitions the span is 3. With none, Count is 0,
                        // and Math.Max raises the span to the minimum of 1.
                        if (this.FindControl<Grid>("RootGrid") is { } root)
                        {
                            Grid.SetRowSpan(_hydraConsentOverlay, Math.Max(1, root.RowDefinitions.Count));
                            root.Children.Add(_hydraConsentOverlay);
                        }
                        else
                        {
                            // Without RootGrid, the current content is moved into a new Grid and
                            // the overlay is added after it, so the overlay draws on top.
                            var existing = Content as Control;
                            var wrapper = new Grid();
                            Content = wrapper;
                            if (existing != null)
                                wrapper.Children.Add(existing);
                            wrapper.Children.Add(_hydraConsentOverlay);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while building the dialog resolves the request as false, the
                        // same as declining.
                        Console.WriteLine($"[MINING VIEW] Hydra consent dialog error: {ex.Message}");
                        RemoveHydraConsentOverlay();
                        tcs.TrySetResult(false);
                    }
                });
            }
            catch (Exception ex)
            {
                // This outer catch covers failures of the dispatch itself, not only of the dialog
                // code.
                Console.WriteLine($"[MINING VIEW] Hydra consent request error: {ex.Message}");
                RemoveHydraConsentOverlay();
                tcs.TrySetResult(false);
            }

            // Cancellation reaches the caller as a TaskCanceledException instead of a false
            // result.
            return await tcs.Task.ConfigureAwait(true);
        }

        private void RemoveHydraConsentOverlay()
        {
            if (_hydraConsentOverlay == null)
                return;

            // Removal mirrors placement: the overlay sits either in RootGrid or in the wrapper
            // Grid that the fallback path installed as Content.
            if (this.FindControl<Grid>("RootGrid") is { } root)
                root.Children.Remove(_hydraConsentOverlay);
            else if (Content is Grid contentGrid)
                contentGrid.Children.Remove(_hydraConsentOverlay);

            // Clearing the field makes a second call a no-op, for example when both the decision
            // and the cancellation callback try to remove the overlay.
            _hydraConsentOverlay = null;
        }

        /// <summary>
        /// Shows the FaithProof overlay and awaits the user's choice.
        /// Resolves once the burn dialog reports its result.
        /// </summary>
        private async Task<bool> OnFaithProofRequired(CancellationToken cancellationToken)
        {
            // Same completion pattern as the Hydra handler: asynchronous continuations, and a
            // token registration that removes the overlay and cancels the task on the UI thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var _ = cancellationToken.Register(() =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    RemoveFaithProofOverlay();
                    tcs.TrySetCanceled(cancellationToken);
                });
            });

            try
            {
                // Use InvokeAsync so the subscription setup actually completes on the UI thread
                // before we reach the await below
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            tcs.TrySetCanceled(cancellationToken);
                            return;
                        }

                        // The result comes from the dialog's BurnCompleted event, whose boolean is
                        // passed through unchanged as the request's answer.
                        _faithProofOverlay = new FaithProofDialog();
                        _faithProofOverlay.BurnCompleted += (_, accepted) =>
                        {
                            RemoveFaithProofOverlay();
                            tcs.TrySetResult(accepted);
                        };

                        if (this.FindControl<Grid>("RootGrid") is { } root)
                        {
                            // Same full-row span as the other overlays, with a minimum of 1 when
                            // RootGrid has no row definitions.
                            Grid.SetRowSpan(_faithProofOverlay, Math.Max(1, root.RowDefinitions.Count));
                            root.Children.Add(_faithProofOverlay);
                        }
                        else
                        {
                            // Last resort: wrap the current content in a new grid and add the overlay
                            var existing = Content as Control;
                            var wrapper = new Grid();
                            Content = wrapper;
                            if (existing != null)
                                wrapper.Children.Add(existing);
                            wrapper.Children.Add(_faithProofOverlay);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MINING VIEW] FaithProofDialog creation error: {ex.Message}");
                        tcs.TrySetResult(false); // Fail safe
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MINING VIEW] OnFaithProofRequired error: {ex.Message}");
                // Any exception from the dispatch resolves the request as false rather than
                // leaving it pending.
                tcs.TrySetResult(false);
            }

            // ConfigureAwait(true) ensures we stay on the Avalonia UI thread
            // after the user completes the burn and the TCS resolves.
            return await tcs.Task.ConfigureAwait(true);
        }

        private void RemoveFaithProofOverlay()
        {
            if (_faithProofOverlay == null)
                return;

            if (this.FindControl<Grid>("RootGrid") is { } root)
                root.Children.Remove(_faithProofOverlay);
            else if (Content is Grid contentGrid)
                contentGrid.Children.Remove(_faithProofOverlay);

            // Setting the field to null lets a repeated removal return at the null check.
            _faithProofOverlay = null;
        }

        /// <summary>
        /// Shows the hardware warning overlay and awaits the user's decision.
        /// Resolves once the user confirms or cancels.
        /// </summary>
        private async Task<bool> OnHardwareWarningRequired(
            double? ramGb, double? vramGb, CancellationToken cancellationToken)
        {
            // Same TaskCompletionSource and cancellation pattern as the other two request
            // handlers.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var _ = cancellationToken.Register(() =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    RemoveHardwareWarningOverlay();
                    tcs.TrySetCanceled(cancellationToken);
                });
            });

            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            tcs.TrySetCanceled(cancellationToken);
                            return;
                        }

                        // The RAM and VRAM sizes are handed to the dialog as given and may be
                        // null.
                        _hardwareWarningOverlay = new HardwareWarningDialog(ramGb, vramGb);
                        // True from Decided means the user chose to proceed, and that value
                        // becomes the task result.
                        _hardwareWarningOverlay.Decided += (_, proceed) =>
                        {
                            RemoveHardwareWarningOverlay();
                            tcs.TrySetResult(proceed);
                        };

                        if (this.FindControl<Grid>("RootGrid") is { } root)
                        {
                            // RootGrid row count 2 gives span 2; zero rows still gives span 1.
                            Grid.SetRowSpan(_hardwareWarningOverlay, Math.Max(1, root.RowDefinitions.Count));
                            root.Children.Add(_hardwareWarningOverlay);
                        }
                        else
                        {
                            var existing = Content as Control;
                            var wrapper = new Grid();
                            Content = wrapper;
                            if (existing != null)
                                wrapper.Children.Add(existing);
                            wrapper.Children.Add(_hardwareWarningOverlay);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MINING VIEW] HardwareWarningDialog creation error: {ex.Message}");
                        // A dialog that cannot be built counts as not proceeding.
                        tcs.TrySetResult(false);
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MINING VIEW] OnHardwareWarningRequired error: {ex.Message}");
                tcs.TrySetResult(false);
            }

            return await tcs.Task.ConfigureAwait(true);
        }

        private void RemoveHardwareWarningOverlay()
        {
            if (_hardwareWarningOverlay == null)
                return;

            if (this.FindControl<Grid>("RootGrid") is { } root)
                root.Children.Remove(_hardwareWarningOverlay);
            else if (Content is Grid contentGrid)
                contentGrid.Children.Remove(_hardwareWarningOverlay);

            // Clearing the field lets a later request add a fresh warning overlay, and lets
            // repeated removals return early.
            _hardwareWarningOverlay = null;
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only MiningLog changes trigger scrolling. Post marshals the change to the UI thread
            // and queues the scroll behind the work already scheduled there.
            if (e.PropertyName == nameof(MiningViewModel.MiningLog))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    LogScrollViewer?.ScrollToEnd();
                });
            }
        }

        /// <summary>
        /// This is async void, so any exception is caught and logged here instead of escaping to
        /// the dispatcher.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            try
            {
                base.OnAttachedToVisualTree(e);

                if (DataContext is MiningViewModel viewModel)
                {
                    // Subscribing here restores handlers after a detach and reattach, because
                    // detaching unsubscribed them. The guard flag prevents a duplicate on first
                    // attach.
                    AttachViewModelEvents();
                    // InitializeAsync runs on every attach, not only the first.
                    await viewModel.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("VIEW", "MiningView.OnAttachedToVisualTree failed", ex);
            }
        }

        protected override async void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);

            // Clean shutdown when the user navigates away
            if (DataContext is MiningViewModel viewModel)
            {
                // Handlers are removed before stopping, so no new dialog requests reach this view
                // while mining shuts down.
                DetachViewModelEvents();
                RemoveHydraConsentOverlay();
                await viewModel.StopMiningAsync();
            }
        }

        private async void OnCopyLogClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // An empty or missing log returns without touching the clipboard.
                var text = (DataContext as MiningViewModel)?.MiningLog ?? string.Empty;
                if (string.IsNullOrEmpty(text))
                    return;

                // The clipboard comes from the hosting top level and is null when the view is not
                // in a window.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard == null)
                    return;

                await clipboard.SetTextAsync(text);

                // Feedback: briefly swap the button label
                if (sender is Button btn)
                {
                    // The button label becomes "Copied" for 1200 ms and is then restored to its
                    // original content.
                    var originalContent = btn.Content;
                    btn.Content = "Copied";
                    await Task.Delay(1200);
                    btn.Content = originalContent;
                }
            }
            catch (Exception)
            {
                // Clipboard unavailable - silently ignore
            }
        }
    }
}
