/*
 * Works StakeVaultView in a headless window. Controls are found by name, set or clicked, and the
 * results are checked against the view model taken from the view's DataContext and against
 * StandInDaemon's ledger. FundedWalletAsync hands the daemon to the test, which disposes it.
 * OpenAsync waits until the view model shows the funded 100, so clicks happen after the first
 * load. The first test also moves between the vault scroll viewer and the embedded
 * RoundtableChatView. The throne room button and the gate's return button swap which of the two is
 * visible.
 */
using System.Diagnostics;
using MelleVo.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using Xunit;

namespace MelleVo.Tests.Vault;

/// <summary>The vault page as the user works it, headless, against the daemon stand-in.</summary>
public class StakeVaultViewTests
{
    /// <summary>A fresh wallet the daemon stand-in holds 100 IXLAZA for.</summary>
    private static async Task<(CreatedWallet Wallet, StandInDaemon Daemon)> FundedWalletAsync()
    {
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync();
        // 100 is credited to the new wallet; OpenAsync waits for exactly this balance.
        return (wallet, StandInDaemon.Start((wallet.Address, 100m)));
    }

    /// <summary>The vault page in a window, once it shows the wallet's balance.</summary>
    private static async Task<(StakeVaultView View, Window Window, StakeVaultViewModel Vm)> OpenAsync()
    {
        var view = new StakeVaultView();
        var window = new Window { Width = 1200, Height = 900, Content = view };
        window.Show();
        // The view creates its own view model, which the test reads back from DataContext.
        var vm = Assert.IsType<StakeVaultViewModel>(view.DataContext);
        await Eventually.True(() => vm.UnlockedBalance == 100m, "the balance");
        return (view, window, vm);
    }

    [AvaloniaFact]
    public async Task LockButton_LocksTheAmount_ShowsItsCard_AndTheThroneRoomOpensTheRoundtable()
    {
        var (wallet, daemon) = await FundedWalletAsync();
        // Disposes the daemon when the test ends.
        using var _ = daemon;
        var (view, window, vm) = await OpenAsync();

        // The amount is set through the box's Text, not typed, before the button is clicked.
        view.FindControl<TextBox>("LockAmountInput")!.Text = "10";
        Eventually.Click(window, view.FindControl<Button>("LockButton")!);
        await Eventually.True(() => vm.ShowLockSuccess, "the lock");
        Assert.Equal(90m, daemon.Ledger.BalanceOf(wallet.Address));
        // The card's texts are read from the rendered item template, showing that the lock appears
        // on screen and not only in the view model.
        var card = view.FindControl<ItemsControl>("ActiveLocksList")!.GetVisualDescendants().OfType<TextBlock>()
            .Select(t => t.Text).ToList();
        Assert.Contains("LOCKED", card);
        Assert.Contains("Unlock", view.FindControl<ItemsControl>("ActiveLocksList")!.GetVisualDescendants().OfType<Button>()
            .Select(b => b.Content as string));
        // The success overlay is closed before the throne room button is clicked.
        vm.CloseLockSuccessCommand.Execute(null);

        var chat = view.FindControl<RoundtableChatView>("RoundtableChat")!;
        var vault = view.FindControl<ScrollViewer>("VaultScrollViewer")!;
        // The throne room button is found by its content text among the vault's buttons.
        Eventually.Click(window, vault.GetVisualDescendants().OfType<Button>().First(b => b.Content is "𓆃 Seraphim Roundtable"));
        Assert.True(chat.IsVisible);
        Assert.False(vault.IsVisible);
        await Eventually.True(() => chat.FindControl<Border>("EntryGateOverlay")!.IsVisible, "the entry gate");

        // The return button on the gate is found by the text of the TextBlock it holds.
        Eventually.Click(window, chat.FindControl<Border>("EntryGateOverlay")!.GetVisualDescendants().OfType<Button>()
            .First(b => b.Content is TextBlock { Text: "⇇ Return to Vault" }));
        Assert.True(vault.IsVisible);
        Assert.False(chat.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ARefusedLock_LeavesLockEnabled_AndAMaturedUnlocksOverlay_ShowsItsConfirmButton_WhichReturnsToTheVault()
    {
        using var daemon = (await FundedWalletAsync()).Daemon;
        var (view, window, vm) = await OpenAsync();
        var amount = view.FindControl<TextBox>("LockAmountInput")!;
        var lockButton = view.FindControl<Button>("LockButton")!;

        amount.Text = "1000";
        Eventually.Click(window, lockButton);
        await Eventually.True(() => vm.StatusMessage != null, "the refusal");
        // A refused lock leaves the button enabled for another try.
        Assert.True(lockButton.IsEffectivelyEnabled);

        amount.Text = "10";
        Eventually.Click(window, lockButton);
        await Eventually.True(() => vm.ShowLockSuccess, "the lock");
        vm.CloseLockSuccessCommand.Execute(null);
        // Eight days puts the 7-day lock past maturity.
        daemon.Ledger.StakeClockOffset = TimeSpan.FromDays(8);
        await vm.RefreshAsync();
        Assert.True(await vm.UnlockAsync(vm.ActiveLocks.Single()), vm.StatusMessage);

        var confirm = view.FindControl<Button>("UnlockSuccessButton")!;
        // Waiting for the opacity to pass 0 and then reach 1 shows that the fade-in ran and
        // finished before the click.
        await Eventually.True(() => confirm.Opacity == 0, "the overlay's animation");
        await Eventually.True(() => confirm.Opacity == 1, "the overlay's confirm button");
        Eventually.Click(window, confirm);
        Assert.False(vm.ShowUnlockSuccess);
        // Confirming hides the overlay and leaves the vault's scroll viewer shown.
        Assert.True(view.FindControl<ScrollViewer>("VaultScrollViewer")!.IsEffectivelyVisible);
        window.Close();
    }
}
