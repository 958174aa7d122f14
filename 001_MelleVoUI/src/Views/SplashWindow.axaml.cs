/*
 * Shows a splash window that steps through fixed status messages with timed pauses, then raises
 * LoadingComplete so a listener can continue.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace MelleVo.UI.Views;

public partial class SplashWindow : Window
{
    public event EventHandler? LoadingComplete;

    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The pauses add up to 1.9 seconds (300+500+400+300+200+200 ms) before LoadingComplete fires.
    /// </summary>
    public async Task StartLoadingAsync()
    {
        // Simulate loading steps
        await UpdateStatus("Loading settings...");
        await Task.Delay(300);

        await UpdateStatus("Connecting to daemon...");
        await Task.Delay(500);

        await UpdateStatus("Synchronizing blockchain...");
        await Task.Delay(400);

        await UpdateStatus("Loading wallet data...");
        await Task.Delay(300);

        await UpdateStatus("Initializing services...");
        await Task.Delay(200);

        await UpdateStatus("Ready!");
        await Task.Delay(200);

        // Signal completion
        LoadingComplete?.Invoke(this, EventArgs.Empty);
    }

    public async Task UpdateStatus(string status)
    {
        // Sets the label on the UI thread so any thread can call this, and the await means the
        // text is set before the caller's next delay starts.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            StatusText.Text = status;
        });
    }
}
