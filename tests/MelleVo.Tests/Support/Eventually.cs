/*
 * Keeps the headless dispatcher turning while tests wait or act. True polls a condition every 20
 * ms and runs queued UI jobs between checks, throwing a TimeoutException that names what it waited
 * for after the given seconds; Click and Type send headless mouse and keyboard input to a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;

namespace MelleVo.Tests.Support;

/// <summary>Waiting for work the views start without awaiting it, and the headless user's clicks and typing.</summary>
internal static class Eventually
{
    public static async Task True(Func<bool> condition, string what = "the condition", int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Still waiting for: " + what);
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    public static void Click(Window window, Control target)
    {
        Dispatcher.UIThread.RunJobs();
        // The target's centre is converted into window coordinates, as the headless mouse takes
        // points on the window; the RunJobs above makes the bounds come from a finished layout.
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    public static void Type(Window window, TextBox box, string text)
    {
        // Text input goes to the focused element, so the box is focused first.
        box.Focus();
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }
}
