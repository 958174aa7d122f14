using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using Avalonia.Media;
using MelleVo.UI;
using MelleVo.UI.Services;
using MelleVo.UI.ViewModels;
using MelleVo.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelleVo.Tests.Start;

/// <summary>The main window as App opens it: the view model from App's services, the first screen, unlock, lock, pages.</summary>
public class MainWindowTests
{
    private static MainWindow Open()
    {
        // The view model is resolved from App.Services, so the container's wiring is part of what
        // these tests cover.
        var window = new MainWindow { DataContext = App.Services.GetRequiredService<MainWindowViewModel>() };
        window.Show();
        // Runs pending dispatcher jobs so the first screen is chosen and laid out before the test
        // inspects it.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static MainWindowViewModel Vm(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    private static object? Page(MainWindow window) => window.FindControl<ContentControl>("PageHost")!.Content;

    private static bool Shown(MainWindow window, string name) => window.FindControl<Control>(name)!.IsVisible;

    /// <summary>Leaves the window locked and closed, and the balance monitor stopped, for the tests after.</summary>
    private static void Close(MainWindow window)
    {
        // Locking before closing leaves the wallet service locked after the window is gone.
        Vm(window).LockWallet();
        window.Close();
        BalanceMonitorService.Instance.StopMonitoring();
    }

    private static async Task UnlockAsync(MainWindow window, string password)
    {
        var box = window.FindControl<TextBox>("UnlockPasswordBox")!;
        // Cleared first because typing appends; without it a second attempt would send both
        // passwords joined.
        box.Text = "";
        Eventually.Type(window, box, password);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        // Enter starts the attempt; the helper waits, up to 30 seconds, until IsUnlocking is false
        // before the caller reads the outcome.
        await Eventually.True(() => !Vm(window).IsUnlocking, "the unlock attempt");
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task FirstStart_ShowsTheWalletSetup_AndFinishingItOpensTheDashboardWithTheNewWalletsBalance()
    {
        await TestWallets.StartFreshAsync();
        using var daemon = StandInDaemon.Start();
        var window = Open();

        var setup = Assert.IsType<WalletSetupView>(Page(window));
        Assert.False(Shown(window, "Sidebar"));
        Assert.False(Shown(window, "UnlockScreen"));

        // Setup is driven here through the view model's commands and methods rather than by
        // clicks.
        var setupVm = (WalletSetupViewModel)setup.DataContext!;
        setupVm.StartCreateCommand.Execute(null);
        setupVm.WalletName = "Ark";
        setupVm.Password = setupVm.ConfirmPassword = TestWallets.Password;
        setupVm.TosAccepted = true;
        await setupVm.CreateWalletAsync();
        string address = WalletService.Instance.Wallets.Single().Address;
        // The funds are credited after the wallet exists and before FinishAsync; the header must
        // then show 7 with eight decimals, 7.00000000.
        daemon.Ledger.Credit(address, 7m);
        setupVm.MnemonicVerified = true;
        await setupVm.FinishAsync();
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<DashboardView>(Page(window));
        Assert.True(Shown(window, "Sidebar"));
        await Eventually.True(() => Vm(window).TotalBalance == "7.00000000", "the new wallet's balance in the header");
        await Eventually.True(() => Vm(window).ActiveWalletName == "Ark", "the new wallet's name in the header");
        Close(window);
    }

    [AvaloniaFact]
    public async Task WithAWallet_UnlockRefusesAWrongPasswordAndCountsDown_TheRightOneOpensTheDashboard_LockReturns()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync("Ark");
        using var daemon = StandInDaemon.Start((wallet.Address, 12m));
        // CreateAsync leaves the wallet unlocked; with the cached keys cleared the window opens on
        // the unlock screen, as checked below.
        WalletService.Instance.ClearCachedKeys();
        var window = Open();
        var vm = Vm(window);

        Assert.True(Shown(window, "UnlockScreen"));
        Assert.False(Shown(window, "Sidebar"));
        Assert.Null(Page(window));

        var lang = LanguageService.Instance;
        await UnlockAsync(window, "not the password");
        // Each wrong password counts down: after one the message carries MaxPasswordAttempts minus
        // one, after two it carries minus two.
        Assert.Equal(lang.Get("unlock_err_incorrect_attempts", WalletService.MaxPasswordAttempts - 1), vm.UnlockError);
        Assert.True(Shown(window, "UnlockErrorText"));
        // Focus goes back to the password box so the user can retype at once.
        Assert.True(window.FindControl<TextBox>("UnlockPasswordBox")!.IsFocused);
        await UnlockAsync(window, "still not it");
        Assert.Equal(lang.Get("unlock_err_incorrect_attempts", WalletService.MaxPasswordAttempts - 2), vm.UnlockError);
        Assert.True(Shown(window, "UnlockScreen"));

        await UnlockAsync(window, TestWallets.Password);
        Assert.False(Shown(window, "UnlockScreen"));
        Assert.True(Shown(window, "Sidebar"));
        Assert.IsType<DashboardView>(Page(window));
        await Eventually.True(() => vm.TotalBalance == "12.00000000", "the balance in the header");
        // A correct password restores the full allowance of attempts.
        Assert.Equal(WalletService.MaxPasswordAttempts, WalletService.Instance.GetRemainingPasswordAttempts());

        // The lock button is found as the only header button bound to LockWalletCommand rather
        // than by name.
        var lockButton = window.FindControl<Control>("Header")!.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Command == vm.LockWalletCommand);
        Eventually.Click(window, lockButton);
        Assert.True(Shown(window, "UnlockScreen"));
        Assert.False(Shown(window, "Sidebar"));
        Assert.Null(Page(window));
        // Locking from the header sets the session-locked message as the unlock error.
        Assert.Equal(lang.Get("unlock_err_session_locked"), vm.UnlockError);
        Close(window);
    }

    [AvaloniaFact]
    public async Task EverySidebarEntry_OpensItsPage_AndMarksItselfActive()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync("Ark");
        using var daemon = StandInDaemon.Start((wallet.Address, 5m));
        var window = Open();
        await UnlockAsync(window, TestWallets.Password);
        var pages = new Dictionary<string, Type>
        {
            ["Send"] = typeof(SendView), ["Receive"] = typeof(ReceiveView), ["History"] = typeof(HistoryView),
            ["AddressBook"] = typeof(AddressBookView), ["StakeVault"] = typeof(StakeVaultView), ["Offers"] = typeof(OfferView), ["Swap"] = typeof(SwapView),
            ["Mine"] = typeof(MiningView), ["Settings"] = typeof(SettingsView), ["Dashboard"] = typeof(DashboardView),
        };

        // Sidebar entries are the buttons with a string CommandParameter; the sorted comparison
        // below fails if the sidebar has an entry the dictionary lacks, or the reverse.
        var entries = window.FindControl<Control>("Sidebar")!.GetVisualDescendants().OfType<Button>()
            .Where(b => b.CommandParameter is string).ToList();
        Assert.Equal(pages.Keys.Order(), entries.Select(b => (string)b.CommandParameter!).Order());
        // For each page, one click must both put that page type into PageHost and set
        // CurrentPageName to the entry's parameter.
        foreach (var (name, type) in pages)
        {
            var entry = entries.Single(b => (string)b.CommandParameter! == name);
            Eventually.Click(window, entry);
            Assert.IsType(type, Page(window));
            Assert.Equal(name, Vm(window).CurrentPageName);
            // Exactly the clicked entry carries the active class; any other entry still marked
            // makes the sequences differ.
            Assert.Equal(new[] { entry }, entries.Where(b => b.Classes.Contains("active")));
        }
        Close(window);
    }

    [AvaloniaFact]
    public async Task Glassmorphism_TurnsTheSidebarAndHeaderToGlass_AndBack()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync("Ark");
        using var daemon = StandInDaemon.Start((wallet.Address, 5m));
        var window = Open();
        await UnlockAsync(window, TestWallets.Password);
        var sidebar = window.FindControl<Border>("Sidebar")!;
        var header = window.FindControl<Border>("Header")!;
        // The solid backgrounds are kept as a pair so both can be compared after switching glass
        // on and back off.
        var solid = (sidebar.Background, header.Background);

        ThemeService.Instance.ApplyGlassmorphism(true);
        // The test waits for the view model's flag to follow the theme service before reading the
        // brushes.
        await Eventually.True(() => Vm(window).IsGlassmorphismEnabled, "the theme news");
        Assert.NotEqual(solid, (sidebar.Background, header.Background));
        // An alpha below 0xFF means the glass sidebar brush is see-through.
        Assert.True(((ISolidColorBrush)sidebar.Background!).Color.A < 0xFF);

        ThemeService.Instance.ApplyGlassmorphism(false);
        await Eventually.True(() => !Vm(window).IsGlassmorphismEnabled, "the theme news");
        Assert.Equal(solid, (sidebar.Background, header.Background));
        Close(window);
    }
}
