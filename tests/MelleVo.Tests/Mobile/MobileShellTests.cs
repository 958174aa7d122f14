/*
 * Checks MobileShellView as a phone shows it: the unlock overlay, the tab bar and More's rows,
 * back handling, tabs locked during setup and during a vault lock, page reuse, and copying from
 * the swap page. Phone flags the process as mobile, takes MainWindowViewModel from App.Services,
 * and hosts the shell in a 390×844 window. Disposing it locks the wallet, stops the balance
 * monitor and clears the mobile flag, so each test holds it in a using declaration. Most tests
 * create a wallet, start a StandInDaemon that funds it, unlock through the shell, then call
 * RunJobs after each action before reading the view.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.Helpers;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI;
using MelleVo.UI.ViewModels;
using MelleVo.UI.Views;
using MelleVo.UI.Views.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelleVo.Tests.Mobile;

/// <summary>
/// The mobile shell as a phone head shows it: the test plays the host (a mobile process, the shell
/// made as App's single-view branch makes it, with MainWindowViewModel from App's services, in a
/// phone-sized window).
/// </summary>
public class MobileShellTests
{
    /// <summary>
    /// Owns the window, shell and view model for one test; disposing it undoes the process-wide
    /// changes made here.
    /// </summary>
    private sealed class Phone : IDisposable
    {
        public readonly Window Window;
        public readonly MobileShellView Shell;
        public readonly MainWindowViewModel Vm;

        public Phone()
        {
            // Set before the view model and shell are built, so both are created in a mobile
            // process.
            IxlazaPlatform.IsMobile = true;
            Vm = App.Services.GetRequiredService<MainWindowViewModel>();
            Shell = new MobileShellView { DataContext = Vm };
            Window = new Window { Content = Shell, Width = 390, Height = 844 };
            Window.Show();
            // Runs pending UI work so the overlays and the first page are in place before any
            // assertion.
            Dispatcher.UIThread.RunJobs();
        }

        public T Find<T>(string name) where T : Control => Shell.FindControl<T>(name)!;

        /// <summary>
        /// The page shown is whatever the shell's PageHost currently holds.
        /// </summary>
        public object? Page => Find<ContentControl>("PageHost").Content;

        public void Tap(string name) => Eventually.Click(Window, Find<Control>(name));

        public async Task UnlockAsync(string password)
        {
            var box = Find<TextBox>("UnlockPasswordBox");
            // Clears any text left from an earlier attempt so the new password is not appended to
            // it.
            box.Text = "";
            Eventually.Type(Window, box, password);
            Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            // Unlocking runs in the background, so the method waits for IsUnlocking to drop before
            // the caller reads the result.
            await Eventually.True(() => !Vm.IsUnlocking, "the unlock attempt");
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>A wallet unlocked through the shell, on the Home page.</summary>
        public static async Task<Phone> UnlockedAsync()
        {
            var phone = new Phone();
            await phone.UnlockAsync(TestWallets.Password);
            Assert.False(phone.Find<Control>("UnlockOverlay").IsVisible);
            // The boot intro (once a process) covers the shell for its two seconds.
            await Eventually.True(() => !phone.Find<Control>("BootIntro").IsVisible, "the boot intro's end");
            return phone;
        }

        /// <summary>Leaves the wallet locked, the balance monitor stopped and the process a desktop one again.</summary>
        public void Dispose()
        {
            Vm.LockWallet();
            Window.Close();
            BalanceMonitorService.Instance.StopMonitoring();
            IxlazaPlatform.IsMobile = false;
        }
    }

    private static async Task<string> WalletAsync()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync("Ark");
        // Drops the keys held from wallet creation, so the shell starts locked and must unlock
        // with the password.
        WalletService.Instance.ClearCachedKeys();
        return wallet.Address;
    }

    [AvaloniaFact]
    public async Task WithAWallet_TheShellOpensOnUnlock_AWrongPasswordShakes_TheRightOneOpensHome()
    {
        var address = await WalletAsync();
        using var daemon = StandInDaemon.Start((address, 12m));
        using var phone = new Phone();

        Assert.True(phone.Find<Control>("UnlockOverlay").IsVisible);
        Assert.False(phone.Find<Control>("SetupOverlay").IsVisible);
        Assert.IsType<MobileHomeView>(phone.Page);
        // Before unlock the shell already shows Home with the Wallet tab marked.
        Assert.Contains("active", phone.Find<Button>("TabWallet").Classes);

        await phone.UnlockAsync("not the password");
        Assert.True(phone.Find<Control>("UnlockOverlay").IsVisible);
        // A wrong password marks the field "bad" and reports MaxPasswordAttempts - 1 tries left.
        Assert.Contains("bad", phone.Find<Border>("UnlockFieldShell").Classes);
        Assert.Equal(LanguageService.Instance.Get("unlock_err_incorrect_attempts", WalletService.MaxPasswordAttempts - 1), phone.Vm.UnlockError);

        await phone.UnlockAsync(TestWallets.Password);
        Assert.False(phone.Find<Control>("UnlockOverlay").IsVisible);
        Assert.Contains("good", phone.Find<Border>("UnlockFieldShell").Classes);
        Assert.IsType<MobileHomeView>(phone.Page);
        // After unlock, the page name is "Dashboard".
        Assert.Equal("Dashboard", phone.Vm.CurrentPageName);
        // The balance of 12 appears with eight decimal places once the monitor has fetched it.
        await Eventually.True(() => phone.Vm.TotalBalance == "12.00000000", "the balance on Home");
    }

    [AvaloniaFact]
    public async Task TheTabsAndMore_OpenTheirPages_AndMarkTheirTab()
    {
        var address = await WalletAsync();
        using var daemon = StandInDaemon.Start((address, 5m));
        using var phone = await Phone.UnlockedAsync();

        // Visits every tab and ends back on Wallet; after each tap exactly one tab must be marked.
        foreach (var (tab, page) in new[]
        {
            ("TabSend", typeof(MobileSendView)), ("TabReceive", typeof(MobileReceiveView)),
            ("TabSwap", typeof(MobileSwapView)), ("TabMore", typeof(MobileMoreView)), ("TabWallet", typeof(MobileHomeView)),
        })
        {
            phone.Tap(tab);
            Assert.IsType(page, phone.Page);
            Assert.Equal(new[] { tab }, new[] { "TabWallet", "TabSend", "TabReceive", "TabSwap", "TabMore" }
                .Where(t => phone.Find<Button>(t).Classes.Contains("active")));
        }
        // Reached through the Wallet tab, the page name is "Home", not "Dashboard" as right after
        // unlock.
        Assert.Equal("Home", phone.Vm.CurrentPageName);

        // More's rows (History, Address book, Synergy Vault, Settings, then Lock) open the pages
        // without a tab; More stays marked.
        foreach (var (row, page) in new[]
        {
            (0, typeof(MobileHistoryView)), (1, typeof(MobileAddressBookView)), (2, typeof(MobileVaultView)), (3, typeof(SettingsView)),
        })
        {
            phone.Tap("TabMore");
            var more = Assert.IsType<MobileMoreView>(phone.Page);
            // Picks the row by its position among More's buttons, so reordering the rows breaks
            // this test.
            Eventually.Click(phone.Window, more.GetVisualDescendants().OfType<Button>().ElementAt(row));
            // The Settings page arrives wrapped in a ScrollViewer, so the wrapper is unwrapped
            // before the type check.
            var shown = phone.Page is ScrollViewer { Content: Control wrapped } ? wrapped : phone.Page;
            Assert.IsType(page, shown);
            Assert.Contains("active", phone.Find<Button>("TabMore").Classes);
        }
        Assert.Equal("Settings", phone.Vm.CurrentPageName);
    }

    [AvaloniaFact]
    public async Task Back_ClosesTheShellOverlay_ThenThePagesSheet_ThenGoesUpToMoreAndHome()
    {
        var address = await WalletAsync();
        using var daemon = StandInDaemon.Start((address, 5m));
        using var phone = await Phone.UnlockedAsync();

        MobileShellView.ShowOverlay(new TextBlock { Text = "overlay" });
        Dispatcher.UIThread.RunJobs();
        Assert.True(phone.Find<Control>("OverlayHost").IsVisible);
        // Back closes the overlay first and reports the press as handled.
        Assert.True(MobileShellView.HandleBack());
        Dispatcher.UIThread.RunJobs();
        Assert.False(phone.Find<Control>("OverlayHost").IsVisible);

        phone.Vm.NavigateCommand.Execute("AddressBook");
        Dispatcher.UIThread.RunJobs();
        var book = Assert.IsType<MobileAddressBookView>(phone.Page);
        var bookVm = (AddressBookViewModel)book.DataContext!;
        bookVm.ShowAddDialogCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(bookVm.IsAddDialogVisible);

        // The next back closes the page's add dialog but keeps the same page instance.
        Assert.True(MobileShellView.HandleBack());
        Dispatcher.UIThread.RunJobs();
        Assert.False(bookVm.IsAddDialogVisible);
        Assert.Same(book, phone.Page);

        // Further backs climb from Address book to More, then to Home.
        Assert.True(MobileShellView.HandleBack());
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<MobileMoreView>(phone.Page);
        Assert.True(MobileShellView.HandleBack());
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<MobileHomeView>(phone.Page);
        // On Home, back is left to the system.
        Assert.False(MobileShellView.HandleBack());
    }

    [AvaloniaFact]
    public async Task DuringTheFirstStartsSetup_TheTabsStayPut()
    {
        await TestWallets.StartFreshAsync();
        using var phone = new Phone();
        Assert.True(phone.Vm.IsFirstBoot);
        Assert.True(phone.Find<Control>("SetupOverlay").IsVisible);

        // Raises Click directly, skipping pointer hit testing; while setup shows, the shell must
        // stay on Home.
        phone.Find<Button>("TabSend").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<MobileHomeView>(phone.Page);
        Assert.NotEqual("Send", phone.Vm.CurrentPageName);
    }

    [AvaloniaFact]
    public async Task WhileAVaultLockIsUnderWay_TabsAndBackStayOnTheVault()
    {
        var address = await WalletAsync();
        using var daemon = StandInDaemon.Start((address, 100m));
        using var phone = await Phone.UnlockedAsync();
        phone.Vm.NavigateCommand.Execute("StakeVault");
        Dispatcher.UIThread.RunJobs();
        var vault = Assert.IsType<MobileVaultView>(phone.Page);
        var vaultVm = (StakeVaultViewModel)vault.DataContext!;

        // The lock goes to a daemon that takes the call and never answers, so it stays under way.
        string? daemonUrl = Environment.GetEnvironmentVariable("MELLEVO_DAEMON_URL");
        // Port 0 lets the system choose a free port; the listener accepts connections but never
        // replies.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        vaultVm.LockAmount = "10";
        // The lock task is left running on purpose; it stays in progress until the connection
        // drops.
        _ = vaultVm.LockAsync();
        // The in-progress flag is static, so the shell can read it without the vault's view model.
        Assert.True(StakeVaultViewModel.IsStakingInProgress);

        // While the lock runs, both the Wallet tab and back leave the vault in place.
        phone.Tap("TabWallet");
        Assert.True(MobileShellView.HandleBack());
        Dispatcher.UIThread.RunJobs();
        Assert.Same(vault, phone.Page);
        Assert.Equal("StakeVault", phone.Vm.CurrentPageName);

        // The call fails once the daemon hangs up; the lock is over and the tabs work again.
        silent.Stop();
        await Eventually.True(() => !StakeVaultViewModel.IsStakingInProgress, "the lock's end");
        // Restores the URL read before the change, so later calls reach the funded daemon again.
        Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", daemonUrl);
        phone.Tap("TabWallet");
        Assert.IsType<MobileHomeView>(phone.Page);
    }

    [AvaloniaFact]
    public async Task AFittedPage_KeepsItsSizeOnEveryVisit()
    {
        var address = await WalletAsync();
        using var daemon = StandInDaemon.Start((address, 5m));
        using var phone = await Phone.UnlockedAsync();

        phone.Vm.NavigateCommand.Execute("StakeVault");
        Dispatcher.UIThread.RunJobs();
        var vault = Assert.IsType<MobileVaultView>(phone.Page);
        var title = vault.GetVisualDescendants().OfType<TextBlock>().First(t => t.Classes.Contains("PageTitle"));
        var card = vault.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("SeaCard"));
        // Records the title size and card padding from the first visit to compare after the
        // revisits.
        var (fontSize, padding) = (title.FontSize, card.Padding);

        for (int visit = 0; visit < 2; visit++)
        {
            phone.Tap("TabWallet");
            phone.Vm.NavigateCommand.Execute("StakeVault");
            Dispatcher.UIThread.RunJobs();
            // Each revisit must show the same view instance rather than a new one.
            Assert.Same(vault, phone.Page);
        }
        Assert.Equal(fontSize, title.FontSize);
        Assert.Equal(padding, card.Padding);
    }

    [AvaloniaFact]
    public async Task TheSwapPage_StillCopies_AfterATabSwitch()
    {
        var address = await WalletAsync();
        using var daemon = StandInDaemon.Start((address, 5m));
        using var phone = await Phone.UnlockedAsync();
        phone.Tap("TabSwap");
        var swap = Assert.IsType<MobileSwapView>(phone.Page);
        phone.Tap("TabWallet");
        phone.Tap("TabSwap");

        // Puts known text on the clipboard, so the check below proves the copy command wrote to it
        // after the tab round trip.
        var clipboard = phone.Window.Clipboard!;
        await clipboard.SetTextAsync("something else");
        ((OfferViewModel)swap.DataContext!).CopyDepositAddressCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", await clipboard.GetTextAsync());
    }
}
