/*
 * Code-behind for a self-dismissing toast. Show fills in the message, restyles the toast for its
 * type, slides it in and starts a timer; the timer or the close handler then slides it out.
 * Dismissed is raised only after the slide-out finishes, so a host can remove the control at that
 * point.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MelleVo.UI.Services;

namespace MelleVo.UI.Controls;

public partial class ToastNotification : UserControl
{
    /// <summary>
    /// Replaced on each Show call. OnClose uses it to cancel the pending auto-dismiss.
    /// </summary>
    private DispatcherTimer? _dismissTimer;
    
    public event EventHandler? Dismissed;
    
    public ToastNotification()
    {
        InitializeComponent();
    }
    
    public void Show(string message, ToastType type, int durationMs)
    {
        MessageText.Text = message;
        
        // Apply styles based on type
        ApplyStyle(type);
        
        // Animate in
        AnimateIn();
        
        // Auto-dismiss timer
        _dismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(durationMs)
        };
        _dismissTimer.Tick += (s, e) =>
        {
            // Stopping inside the tick makes the timer fire once instead of repeating every
            // interval.
            _dismissTimer.Stop();
            AnimateOut();
        };
        _dismissTimer.Start();
    }
    
    private void ApplyStyle(ToastType type)
    {
        // A ToastType not matched here leaves the previous brushes and icon unchanged.
        switch (type)
        {
            case ToastType.Success:
                ToastBorder.Background = new SolidColorBrush(Color.Parse("#1A3A2A"));
                IconBorder.Background = new SolidColorBrush(Color.Parse("#00FF88"));
                IconText.Text = "✓";
                break;
                
            case ToastType.Error:
                ToastBorder.Background = new SolidColorBrush(Color.Parse("#3A1A1A"));
                IconBorder.Background = new SolidColorBrush(Color.Parse("#FF4444"));
                IconText.Text = "✕";
                break;
                
            case ToastType.Warning:
                ToastBorder.Background = new SolidColorBrush(Color.Parse("#3A3A1A"));
                IconBorder.Background = new SolidColorBrush(Color.Parse("#FFB800"));
                IconText.Text = "⚠";
                break;
                
            case ToastType.Info:
                ToastBorder.Background = new SolidColorBrush(Color.Parse("#1A2A3A"));
                IconBorder.Background = new SolidColorBrush(Color.Parse("#00D4FF"));
                IconText.Text = "ℹ";
                break;
        }
    }
    
    /// <summary>
    /// Runs without being awaited. Eleven steps about 16 ms apart fade the toast from 0 to full
    /// opacity while it slides 50 px in from the right, over roughly 180 ms.
    /// </summary>
    private async void AnimateIn()
    {
        ToastBorder.Opacity = 0;
        ToastBorder.RenderTransform = new Avalonia.Media.TranslateTransform(50, 0);
        
        // Simple slide and fade in
        for (int i = 0; i <= 10; i++)
        {
            await System.Threading.Tasks.Task.Delay(16);
            ToastBorder.Opacity = i / 10.0;
            if (ToastBorder.RenderTransform is Avalonia.Media.TranslateTransform transform)
            {
                transform.X = 50 * (1 - i / 10.0);
            }
        }
    }
    
    private async void AnimateOut()
    {
        // Slide out
        for (int i = 10; i >= 0; i--)
        {
            await System.Threading.Tasks.Task.Delay(16);
            ToastBorder.Opacity = i / 10.0;
            if (ToastBorder.RenderTransform is Avalonia.Media.TranslateTransform transform)
            {
                // With i counting down, X goes from 0 to 50, so the toast drifts back to the right
                // as it fades. If RenderTransform is not a TranslateTransform, the toast only
                // fades.
                transform.X = 50 * (1 - i / 10.0);
            }
        }
        
        Dismissed?.Invoke(this, EventArgs.Empty);
    }
    
    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Stopping the timer first keeps it from starting a second slide-out after a manual close.
        _dismissTimer?.Stop();
        AnimateOut();
    }
}
