/*
 * Shows confirmation and password dialogs and hands their outcome back as awaitable tasks. Each
 * public method creates a TaskCompletionSource and passes the dialog to Present, which shows it as
 * a mobile overlay or as a borderless window and returns a close action. The dialog's button
 * events then complete the task and call that close action. A window closed by other means
 * completes the task with the negative result.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using MelleVo.UI.Views.Dialogs;
using MelleVo.UI.Views.Mobile;

namespace MelleVo.UI.Services
{
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with default settings creates the single instance once, even when it is
        /// first read from several threads.
        /// </summary>
        private static readonly Lazy<DialogService> _instance = new(() => new DialogService());
        public static DialogService Instance => _instance.Value;

        public Task<bool> ShowConfirmationAsync(string title, string message)
        {
            // TrySetResult is used throughout because the task can be completed twice. Clicking
            // Confirm sets true and calls close, and the window's Closed event then runs the
            // dismissed callback, whose TrySetResult(false) is ignored. The caller therefore sees
            // true.
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new ConfirmationDialog { Title = title, Message = message };
            // Present runs before the button handlers are attached, because those handlers need
            // the close action it returns.
            var close = Present(dialog, title, () => tcs.TrySetResult(false));
            dialog.Confirmed += (_, _) => { tcs.TrySetResult(true); close(); };
            dialog.Cancelled += (_, _) => { tcs.TrySetResult(false); close(); };
            return tcs.Task;
        }
        
        public Task<string?> ShowPasswordAsync(string title, string subtitle)
        {
            var tcs = new TaskCompletionSource<string?>();
            var dialog = new PasswordDialog { Title = title, Subtitle = subtitle };
            // Here a dismissed window yields null, the same result as pressing Cancel.
            var close = Present(dialog, title, () => tcs.TrySetResult(null));
            dialog.PasswordEntered += (_, password) => { tcs.TrySetResult(password); close(); };
            dialog.Cancelled += (_, _) => { tcs.TrySetResult(null); close(); };
            return tcs.Task;
        }
        
        /// <summary>
        /// Completes at once without showing anything.
        /// </summary>
        public Task ShowMessageAsync(string title, string message)
        {
            return Task.CompletedTask;
        }
        
        public Task ShowErrorAsync(string title, string message)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the dialog over the mobile shell when there is one, else in a borderless window
        /// owned by the main window (modal), or on its own when there is no main window.
        /// <paramref name="dismissed"/> runs when the window is closed by other means than the
        /// dialog's buttons. Returns what closes the dialog.
        /// </summary>
        private static Action Present(Control dialog, string title, Action dismissed)
        {
            // When the mobile shell is available, the dialog becomes an overlay and the shell's
            // CloseOverlay is the close action. No window is created, so no Closed hook is
            // attached.
            if (MobileShellView.IsAvailable)
            {
                MobileShellView.ShowOverlay(dialog);
                return MobileShellView.CloseOverlay;
            }

            var window = new Window
            {
                Title = title,
                Content = dialog,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // This handler turns a close made outside the dialog's buttons into the method's
            // negative result.
            window.Closed += (_, _) => dismissed();

            // The owner is used only when the desktop lifetime has a main window that is visible.
            // Otherwise the window opens as a standalone window and is not modal.
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (owner != null && owner.IsVisible)
                _ = window.ShowDialog(owner);
            else
                window.Show();
            // Closing is posted to the UI thread, so it runs after the button handler that
            // requested it has returned. The ShowDialog task is discarded above because the result
            // comes through the TaskCompletionSource.
            return () => Dispatcher.UIThread.Post(window.Close);
        }
    }
}
