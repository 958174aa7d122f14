/*
 * Implements a password-change dialog that checks the entered passwords locally, then has
 * WalletService verify the current password and re-encrypt with the new one. Both service calls
 * run on the thread pool while StatusText shows progress, and the _isProcessing flag blocks a
 * second submission until the first ends. Success shows a notification and raises
 * OnCloseRequested, which the Cancel and Close buttons also raise.
 */
using Avalonia.Controls;

using System;
using Avalonia.Interactivity;

using MelleVo.Core.Services;
namespace MelleVo.UI.Views.Dialogs
{
    public partial class ChangePasswordDialog : UserControl
    {
        public event Action OnCloseRequested;
        private void RequestClose() => OnCloseRequested?.Invoke();

        /// <summary>
        /// Set only for the duration of a service call; cleared in the finally block whatever the
        /// outcome.
        /// </summary>
        private bool _isProcessing;

        public ChangePasswordDialog()
        {
            InitializeComponent();
            // Tunnel routing with handledEventsToo lets Enter pressed inside any child text box
            // reach this handler first and submit. Marking it handled keeps the boxes from also
            // processing it.
            this.AddHandler(KeyDownEvent, (_s, _e) =>
            {
                if (_e.Key == Avalonia.Input.Key.Enter)
                {
                    _e.Handled = true;
                    ChangeButton_Click(ChangeButton, new RoutedEventArgs());
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        }

        private async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Enter and a click can both arrive while a call is awaited, so later requests are
            // dropped.
            if (_isProcessing) return;

            // A null Text becomes empty so the whitespace checks below reject it instead of
            // throwing.
            var currentPassword = CurrentPasswordBox.Text ?? "";
            var newPassword = NewPasswordBox.Text ?? "";
            var confirmPassword = ConfirmPasswordBox.Text ?? "";

            if (string.IsNullOrWhiteSpace(currentPassword))
            {
                ShowError(LanguageService.Instance.Get("cpw_err_current_required"));
                return;
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                ShowError(LanguageService.Instance.Get("cpw_err_new_required"));
                return;
            }

            // Length counts UTF-16 characters: "abcd1234" (8) passes, "abc1234" (7) fails.
            if (newPassword.Length < 8)
            {
                ShowError(LanguageService.Instance.Get("cpw_err_min_length"));
                return;
            }

            if (newPassword != confirmPassword)
            {
                ShowError(LanguageService.Instance.Get("cpw_err_mismatch"));
                return;
            }

            // Ordinal comparison, so passwords differing only in case count as different.
            if (currentPassword == newPassword)
            {
                ShowError(LanguageService.Instance.Get("cpw_err_same"));
                return;
            }

            try
            {
                _isProcessing = true;
                ChangeButton.IsEnabled = false;
                ChangeButton.Content = LanguageService.Instance.Get("cpw_btn_changing");
                ShowStatus(LanguageService.Instance.Get("cpw_status_verifying"), "#FFD700");

                var walletService = WalletService.Instance;
                // Task.Run unwraps the returned task, and the continuation resumes on the UI
                // context, so the control updates below are made from the UI thread.
                var isValid = await System.Threading.Tasks.Task.Run(() => walletService.VerifyPasswordAsync(currentPassword));

                if (!isValid)
                {
                    ShowError(LanguageService.Instance.Get("cpw_err_incorrect"));
                    // Returning inside try still runs finally, which re-enables the button.
                    return;
                }

                ShowStatus(LanguageService.Instance.Get("cpw_status_encrypting"), "#FFD700");

                var success = await System.Threading.Tasks.Task.Run(() => walletService.ChangePasswordAsync(currentPassword, newPassword));

                if (success)
                {
                    Console.WriteLine($"✅ [PASSWORD] Password changed successfully");
                    NotificationService.Instance.Success(
                        LanguageService.Instance.Get("cpw_notify_success_title"),
                        LanguageService.Instance.Get("cpw_notify_success_body"));
                    RequestClose();
                }
                else
                {
                    ShowError(LanguageService.Instance.Get("cpw_err_change_failed"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ [PASSWORD] Error: {ex.Message}");
                // The exception message is passed into the localized template.
                ShowError(LanguageService.Instance.Get("cpw_err_generic", ex.Message));
            }
            finally
            {
                // Runs even after RequestClose, resetting the button for a dialog that may be
                // shown again.
                _isProcessing = false;
                ChangeButton.IsEnabled = true;
                ChangeButton.Content = LanguageService.Instance.Get("cpw_change_btn");
            }
        }

        private void ShowError(string message)
        {
            StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6B"));
            StatusText.Text = message;
        }

        /// <summary>
        /// Color.Parse throws on a string it cannot parse, so callers pass hex colors such as
        /// "#FFD700".
        /// </summary>
        private void ShowStatus(string message, string color)
        {
            StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color));
            StatusText.Text = message;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => RequestClose();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => RequestClose();
    }
}
