/*
 * Drives the wallet setup view in a headless window the way a user would, clicking the centres of
 * named controls and typing into focused text boxes through Eventually. CreateThroughTheViewAsync
 * erases every wallet, walks from the welcome screen through password and terms to creation, and
 * polls until the view model reaches ShowMnemonic; both tests start from it. The static class
 * handler records each window that opens into _opened, so a test clears that field just before a
 * click and then reads which dialog or notice the click opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using Xunit;

namespace MelleVo.Tests.Setup;

/// <summary>The setup view as MainWindowViewModel builds it, used with the headless mouse and keyboard.</summary>
public class WalletSetupViewTests
{

    /// <summary>
    /// Written by the class handler below; null after a reset means no window has opened since.
    /// </summary>
    private static Window? _opened;
    /// <summary>
    /// A class handler on Window, so any window opened after this class is first used passes
    /// through it, including dialogs the view opens on its own.
    /// </summary>
    private static readonly IDisposable _watch =
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => _opened = (Window)sender!);

    /// <summary>Welcome → Create → password, terms → Create wallet, as the user does it.</summary>
    private static async Task<(WalletSetupViewModel, WalletSetupView, Window)> CreateThroughTheViewAsync()
    {
        await TestWallets.StartFreshAsync();
        var vm = new WalletSetupViewModel();
        var view = new WalletSetupView(vm);
        var window = new Window { Width = 1100, Height = 900, Content = view };
        window.Show();
        // Runs queued dispatcher work so the view is laid out and its bounds are real before the
        // first click.
        Dispatcher.UIThread.RunJobs();

        Eventually.Click(window, (Control)view.FindControl<Border>("WelcomeBtn1")!.Child!);
        Assert.Equal(SetupMode.CreatePassword, vm.CurrentMode);
        Eventually.Type(window, view.FindControl<TextBox>("PasswordBox")!, TestWallets.Password);
        Eventually.Type(window, view.FindControl<TextBox>("ConfirmPasswordBox")!, TestWallets.Password);
        Eventually.Click(window, view.FindControl<CheckBox>("TosCheckBox")!);
        Assert.True(vm.TosAccepted);
        Eventually.Click(window, view.FindControl<Button>("CreateWalletButton")!);

        // Polls for the mode change, at most 200 passes of 25 ms, about five seconds, running
        // dispatcher jobs on each pass so posted work can reach the view model.
        for (int i = 0; i < 200 && vm.CurrentMode != SetupMode.ShowMnemonic; i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(SetupMode.ShowMnemonic, vm.CurrentMode);
        return (vm, view, window);
    }

    [AvaloniaFact]
    public async Task AfterCreate_TheViewShowsThe25Words()
    {
        var (vm, view, window) = await CreateThroughTheViewAsync();

        Assert.True(view.FindControl<Border>("MnemonicScreen")!.IsVisible);
        // Reads WordText1 to WordText25 in order and expects them to match the mnemonic split on
        // single spaces, position by position.
        var shown = Enumerable.Range(1, 25).Select(i => view.FindControl<TextBlock>($"WordText{i}")!.Text).ToArray();
        Assert.Equal(vm.Mnemonic!.Split(' '), shown);
        Assert.NotNull(view.FindControl<Image>("SeedQRCodeImage")!.Source);
        Assert.Equal(4800, view.FindControl<TextBox>("KyberKeyTextBox")!.Text!.Length);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheWordsTypedBackInTheVerifyDialog_LetISavedItFinishTheSetup()
    {
        var daemon = StandInDaemon.Start();
        try
        {
            var (vm, view, window) = await CreateThroughTheViewAsync();
            bool completed = false;
            vm.OnSetupComplete += () => completed = true;
            var words = vm.Mnemonic!.Split(' ');

            _opened = null;
            Eventually.Click(window, view.FindControl<Button>("VerifyWordsButton")!);
            var host = Assert.IsType<Window>(_opened);
            var dialog = Assert.IsType<MelleVo.UI.Views.Dialogs.VerifyWordsDialog>(host.Content);
            Eventually.Type(host, dialog.FindControl<TextBox>("Word3Input")!, words[2]);
            Eventually.Type(host, dialog.FindControl<TextBox>("Word6Input")!, words[5]);
            // The ninth word is typed in upper case with a trailing space, and MnemonicVerified
            // below must still become true.
            Eventually.Type(host, dialog.FindControl<TextBox>("Word9Input")!, words[8].ToUpperInvariant() + " ");
            _opened = null;
            Eventually.Click(host, dialog.FindControl<Button>("VerifyButton")!);
            // The verify click opens a notice window; it is closed before the checks so the dialog
            // can finish.
            var notice = Assert.IsType<Window>(_opened);
            notice.Close();
            Dispatcher.UIThread.RunJobs();
            Assert.True(vm.MnemonicVerified);
            // After verifying, the dialog's host window is hidden and the setup view is still the
            // main window's content.
            Assert.False(host.IsVisible);
            Assert.Same(view, window.Content);

            Eventually.Click(window, view.FindControl<Button>("SavedItButton")!);
            // Waits on the OnSetupComplete flag with the same five-second bound; if it never
            // fires, the view model's error message becomes the assertion text.
            for (int i = 0; i < 200 && !completed; i++)
            {
                await Task.Delay(25);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.True(completed, vm.ErrorMessage);
            Assert.NotNull(daemon.Ledger.KeyHexOf(MelleVo.Core.Services.WalletService.Instance.GetSelectedAddress()!));
            window.Close();
        }
        finally
        {
            // Stopping the stand-in blocks on its host, which must not happen on the UI thread.
            await Task.Run(daemon.Dispose);
        }
    }
}
