/*
 * Adds Escape-to-close to a window: EnableEscape only attaches the key handler, while Enable first
 * maximizes the window and then attaches an identical handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace MelleVo.UI.Views.Dialogs;

public static class DialogChrome
{
    public static void EnableEscape(Window window)
    {
        // Passing true for handledEventsToo lets Escape close the window even after a focused
        // child control has already marked the key event handled.
        window.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Console.WriteLine("[ESC] closing dialog window");
                    window.Close();
                }
            },
            Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble,
            true);
    }

    public static void Enable(Window window)
    {
        window.WindowState = WindowState.Maximized;

        window.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Console.WriteLine("[ESC] closing dialog window");
                    window.Close();
                }
            },
            Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble,
            true);
    }
}
