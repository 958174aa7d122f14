using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.UI.Controls;
using MelleVo.UI.Services;
using MelleVo.UI.ViewModels;

namespace MelleVo.UI.Views;

/// <summary>
/// The desktop window around <see cref="MainWindowViewModel"/>: sidebar, header, page host, unlock
/// screen, update and security overlays, theme layers and the toast host. Pointer and key activity
/// feed the idle timer.
/// </summary>
public partial class MainWindow : Window
{
    private IToastService? _toasts;

    public MainWindow()
    {
        InitializeComponent();

        AddHandler(PointerMovedEvent, OnActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, OnActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, OnActivity, RoutingStrategies.Tunnel, handledEventsToo: true);

        // The password box is disabled while an attempt runs; after a refusal it takes the keyboard again.
        UnlockPasswordBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty && UnlockPasswordBox.IsEnabled && DataContext is MainWindowViewModel { IsWalletLocked: true })
            {
                UnlockPasswordBox.Focus();
                UnlockPasswordBox.SelectAll();
            }
        };

        NotificationService.Instance.NotificationRaised += OnNotificationRaised;
        _toasts = App.Services?.GetService(typeof(IToastService)) as IToastService;
        if (_toasts != null)
            _toasts.ToastRequested += OnToastRequested;
        Closed += (_, _) =>
        {
            NotificationService.Instance.NotificationRaised -= OnNotificationRaised;
            if (_toasts != null)
                _toasts.ToastRequested -= OnToastRequested;
        };
    }

    private void OnActivity(object? sender, RoutedEventArgs e) => (DataContext as MainWindowViewModel)?.ResetIdleTimer();

    private void OnAiButtonClick(object? sender, RoutedEventArgs e) => new ChatWindow().Show(this);

    private void OnNotificationRaised(string title, string message, NotificationType type)
    {
        var toastType = type switch
        {
            NotificationType.Success => ToastType.Success,
            NotificationType.Error => ToastType.Error,
            NotificationType.Warning => ToastType.Warning,
            _ => ToastType.Info
        };
        ShowToast($"{title}\n{message}", toastType, toastType == ToastType.Error ? 5000 : 3000);
    }

    private void OnToastRequested(object? sender, ToastEventArgs e) => ShowToast(e.Message, e.Type, e.DurationMs);

    /// <summary>Adds one toast to the host (from any thread); it removes itself once dismissed.</summary>
    private void ShowToast(string message, ToastType type, int durationMs) => Dispatcher.UIThread.Post(() =>
    {
        var toast = new ToastNotification();
        toast.Dismissed += (_, _) => ToastHost.Children.Remove(toast);
        ToastHost.Children.Add(toast);
        toast.Show(message, type, durationMs);
    });
}
