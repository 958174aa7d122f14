using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using MelleVo.UI.Views;
using Xunit;

namespace MelleVo.Tests.Settings;

/// <summary>
/// The settings page in a window, as the main window shows it, driven with the headless mouse.
/// Dialogs open over it in its DialogHost; async work is waited for by running the UI jobs.
/// </summary>
internal sealed class SettingsPage : IDisposable
{
    public SettingsPage()
    {
        View = new SettingsView();
        Window = new Window { Width = 1000, Height = 2400, Content = View };
        Window.Show();
        Dispatcher.UIThread.RunJobs();
    }

    public Window Window { get; }
    public SettingsView View { get; }
    public Panel DialogHost => View.FindControl<Panel>("DialogHost")!;

    /// <summary>Clicks the page's button and returns the dialog it opened over the page.</summary>
    public T Open<T>(string button) where T : Control
    {
        Click(Window, View.FindControl<Button>(button)!);
        return Assert.IsAssignableFrom<T>(Assert.Single(DialogHost.Children));
    }

    public void Click(Control target) => Click(Window, target);

    public static void Click(Window window, Control target)
    {
        target.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the UI jobs until <paramref name="done"/> holds (key derivation and daemon calls take a moment).</summary>
    public static void WaitFor(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The UI did not get there in time.");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    public void Dispose() => Window.Close();
}
