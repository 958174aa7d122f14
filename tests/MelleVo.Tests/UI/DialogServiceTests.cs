/*
 * Drives DialogService's confirmation and password dialogs with headless mouse and keyboard input,
 * then checks the task each call returns. A static class handler on WindowOpenedEvent stores the
 * most recently opened window in _opened. Each test clears _opened before calling the service, so
 * Opened() sees the dialog's window and not one left over from an earlier test. Opened runs
 * pending dispatcher jobs before reading the field. Click does the same after the mouse-up, so the
 * dialog's response to the click has run before the next assertion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.UI.Services;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.UI;

/// <summary>
/// The user answers the dialogs with the headless mouse and keyboard. There is no main window in
/// the test app, so each dialog opens as a window of its own, which the test catches as it opens.
/// </summary>
public class DialogServiceTests
{
    private static Window? _opened;
    private static readonly IDisposable _watch =
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => _opened = (Window)sender!);

    private static Window Opened()
    {
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<Window>(_opened);
    }

    private static void Click(Window window, Control target)
    {
        // Takes the target's centre in window coordinates. For example, an 80×30 button placed at
        // (100, 200) in the window is clicked at (140, 215). The ! assumes the target is in this
        // window's visual tree.
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaTheory]
    [InlineData("ConfirmButton", true)]
    [InlineData("CancelButton", false)]
    public void Confirmation_CompletesWithTheButtonTheUserClicks(string button, bool expected)
    {
        _opened = null;
        var answer = DialogService.Instance.ShowConfirmationAsync("Erase all wallets?", "This cannot be undone.");
        var dialogWindow = Opened();
        var dialog = Assert.IsType<ConfirmationDialog>(dialogWindow.Content);
        Assert.Equal("Erase all wallets?", dialog.FindControl<TextBlock>("TitleText")!.Text);
        // The task must still be pending while the dialog is open; only the click below completes
        // it.
        Assert.False(answer.IsCompleted);

        Click(dialogWindow, dialog.FindControl<Button>(button)!);

        Assert.True(answer.IsCompleted);
        Assert.Equal(expected, answer.Result);
        // Answering also hides the dialog window.
        Assert.False(dialogWindow.IsVisible);
    }

    [AvaloniaFact]
    public void Password_CompletesWithWhatTheUserTyped_OrNullWhenTheWindowCloses()
    {
        _opened = null;
        var typed = DialogService.Instance.ShowPasswordAsync("Unlock", "Enter your password");
        var dialogWindow = Opened();
        ((PasswordDialog)dialogWindow.Content!).FindControl<TextBox>("PasswordInput")!.Focus();
        // PasswordInput is focused first so that the typed text lands in that box, and Enter then
        // submits it.
        dialogWindow.KeyTextInput("hunter2");
        dialogWindow.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("hunter2", typed.Result);

        _opened = null;
        var dismissed = DialogService.Instance.ShowPasswordAsync("Unlock", "Enter your password");
        // Closing the window without pressing Enter is the dismiss path, and the task then
        // completes with null rather than a string.
        Opened().Close();
        Dispatcher.UIThread.RunJobs();
        Assert.True(dismissed.IsCompleted);
        Assert.Null(dismissed.Result);
    }
}
