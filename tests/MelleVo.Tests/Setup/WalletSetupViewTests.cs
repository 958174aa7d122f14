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
    private static void Click(Window window, Control target)
    {
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task AfterCreate_TheViewShowsThe25Words()
    {
        await TestWallets.StartFreshAsync();
        var vm = new WalletSetupViewModel();
        var view = new WalletSetupView(vm);
        var window = new Window { Width = 1100, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Click(window, (Control)view.FindControl<Border>("WelcomeBtn1")!.Child!);
        Assert.Equal(SetupMode.CreatePassword, vm.CurrentMode);
        Type(window, view.FindControl<TextBox>("PasswordBox")!, TestWallets.Password);
        Type(window, view.FindControl<TextBox>("ConfirmPasswordBox")!, TestWallets.Password);
        Click(window, view.FindControl<CheckBox>("TosCheckBox")!);
        Assert.True(vm.TosAccepted);
        Click(window, view.FindControl<Button>("CreateWalletButton")!);

        for (int i = 0; i < 200 && vm.CurrentMode != SetupMode.ShowMnemonic; i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(SetupMode.ShowMnemonic, vm.CurrentMode);
        Assert.True(view.FindControl<Border>("MnemonicScreen")!.IsVisible);
        var shown = Enumerable.Range(1, 25).Select(i => view.FindControl<TextBlock>($"WordText{i}")!.Text).ToArray();
        Assert.Equal(vm.Mnemonic!.Split(' '), shown);
        Assert.NotNull(view.FindControl<Image>("SeedQRCodeImage")!.Source);
        Assert.Equal(4800, view.FindControl<TextBox>("KyberKeyTextBox")!.Text!.Length);
        window.Close();
    }
}
