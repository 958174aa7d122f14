/*
 * Runs MiningViewModel's start sequence (faith-proof burn, a possible hardware warning, Hydra
 * consent, then mining) against a funded StandInDaemon. Each test checks that a way out stops both
 * the miner and HydraV1VolunteerHostManager: leaving the page, a declined gate, Stop, or the Hydra
 * host exiting. The wallet, settings and Hydra singletons outlive a test, so FreshWalletAsync
 * resets wallets and consent first, and every test calls StopMiningAsync in finally. DaemonScope
 * starts and stops the server off the UI thread, and WaitForAsync runs pending dispatcher jobs on
 * every poll so the headless UI keeps updating while the test waits.
 */
using System.Diagnostics;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxlazaDaemon;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Mining;

/// <summary>
/// The mining console against the daemon stand-in and the Hydra host stand-in. The first test
/// goes through MiningView and its dialogs with the headless mouse; the others answer the view
/// model's gate events themselves, paying the faith proof with the calls FaithProofDialog makes.
/// </summary>
public class MiningConsoleTests
{
    /// <summary>
    /// Process-wide host manager whose consent and process state carry over between tests.
    /// </summary>
    private static HydraV1VolunteerHostManager Hydra => HydraV1VolunteerHostManager.Instance;

    [AvaloniaFact]
    public async Task Start_BurnsFiveAtThePyre_MinesBlocksTheDaemonCredits_AndLeavingThePageStopsBoth()
    {
        var wallet = await FreshWalletAsync();
        await using var daemon = await StartDaemonAsync(wallet.Address);
        daemon.Ledger.MiningDifficulty = 50;
        // Counts block-mined sound events, compared at the end with the coinbase transactions on
        // the ledger.
        int sounds = 0;
        Action<long, decimal> onBlock = (_, _) => sounds++;
        TransactionSoundEvents.OnBlockMined += onBlock;
        var view = new MiningView();
        var window = new Window { Content = view, Width = 1280, Height = 900 };
        window.Show();
        // MiningView creates its own view model as DataContext; the test reads it back.
        var vm = (MiningViewModel)view.DataContext!;
        try
        {
            // Waits for the wallet list to load before pressing Start.
            await WaitUntilAsync(() => vm.Wallets.Count == 1);
            var root = view.FindControl<Grid>("RootGrid")!;
            // Finds the Start button by its bound command, not by name.
            Eventually.Click(window, view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.StartMiningCommand));

            var faith = await WaitForAsync(() => root.Children.OfType<FaithProofDialog>().SingleOrDefault());
            // Waits until the burn button shows its SACRIFICE label before clicking it.
            await WaitUntilAsync(() => faith.FindControl<TextBlock>("BurnButtonText")!.Text!.Contains("SACRIFICE"));
            Eventually.Click(window, faith.FindControl<Button>("BurnButton")!);
            // The burn takes 5 from 100, leaving 95, yet mining must not have begun, since consent
            // comes later.
            await WaitUntilAsync(() => daemon.Ledger.BalanceOf(wallet.Address) == 95m);
            Assert.False(vm.IsMining);

            // The hardware warning shows only where HardwareProbe finds too little memory; the user mines anyway.
            var consent = await WaitForAsync(() =>
            {
                if (root.Children.OfType<HardwareWarningDialog>().SingleOrDefault() is { } warning)
                    Eventually.Click(window, warning.FindControl<Button>("ProceedButton")!);
                return root.Children.OfType<HydraConsentDialog>().SingleOrDefault();
            });
            Eventually.Click(window, consent.FindControl<Button>("AgreeButton")!);

            await WaitUntilAsync(() => vm.BlocksMined > 0);
            Assert.True(vm.IsMining);
            Assert.True(Hydra.GetSnapshot().Healthy);
            Assert.True(SettingsService.Instance.Settings.HydraConsent);
            // Once consent is given, no dialog is left on RootGrid.
            Assert.Empty(root.Children.OfType<UserControl>());

            // Leaving the page (the main window shows another one) stops the miner and the Hydra host.
            window.Content = new TextBlock();
            await WaitUntilAsync(() => !vm.IsMining && !Hydra.GetSnapshot().ProcessRunning);
            long height = daemon.Ledger.Height;
            await Task.Delay(300);
            // The height stays unchanged over 300 ms, so no block was mined after the stop.
            Assert.Equal(height, daemon.Ledger.Height);

            // Each coinbase transaction paid to the wallet is one mined block.
            int mined = daemon.Ledger.Transactions.Count(t => t.From == Ledger.CoinbaseSender && t.To == wallet.Address);
            Assert.Equal(mined, vm.BlocksMined);
            Assert.Equal(mined, sounds);
            // 100 opening balance, minus the 5 burned, plus one BlockReward per mined block.
            Assert.Equal(100m - 5m + mined * Ledger.BlockReward, daemon.Ledger.BalanceOf(wallet.Address));
            // The single 5-coin burn gives a flame of 5.
            Assert.Equal(5UL, daemon.Ledger.FlameOf(wallet.Address));
            // Local history must record every mining reward and the burn to the pyre.
            var history = await PersistentDataService.Instance.GetTransactionsAsync(wallet.Address);
            Assert.Equal(mined, history.Count(t => t.Type == TransactionType.Mining && t.Amount == Ledger.BlockReward));
            Assert.Contains(history, t => t.ToAddress == Ledger.BurnAddress && t.Amount == 5m);
        }
        finally
        {
            TransactionSoundEvents.OnBlockMined -= onBlock;
            window.Close();
            // Stops mining even if an assertion failed partway through.
            await vm.StopMiningAsync();
        }
    }

    [AvaloniaTheory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task DeclinedGate_StartsNeitherHydraNorTheMiner(bool burn, bool consent)
    {
        var wallet = await FreshWalletAsync();
        await using var daemon = await StartDaemonAsync(wallet.Address);
        daemon.Ledger.MiningDifficulty = 1;
        var vm = Answering(burn, consent);
        try
        {
            await vm.StartMiningAsync();
            // Gives any late start 300 ms to show up before checking.
            await Task.Delay(300);

            Assert.False(vm.IsMining);
            Assert.True(vm.CanStartMining);
            Assert.False(Hydra.GetSnapshot().ProcessRunning);
            Assert.False(SettingsService.Instance.Settings.HydraConsent);
            // The declined-burn case keeps 100; the refused-consent case has already paid 5.
            Assert.Equal(burn ? 95m : 100m, daemon.Ledger.BalanceOf(wallet.Address));
            // No coinbase transaction means no block was ever mined.
            Assert.DoesNotContain(daemon.Ledger.Transactions, t => t.From == Ledger.CoinbaseSender);
        }
        finally
        {
            await vm.StopMiningAsync();
        }
    }

    [AvaloniaFact]
    public async Task Stop_StopsTheMinerAndTheHydraHost_AndConsentGivenOnceIsNotAskedAgain()
    {
        var wallet = await FreshWalletAsync();
        // Consent is stored beforehand, so the consent gate must be skipped; if Answering's
        // handler ran, its assertion would fail.
        Hydra.SetConsent(true);
        await using var daemon = await StartDaemonAsync(wallet.Address);
        daemon.Ledger.MiningDifficulty = 50;
        var vm = Answering(burn: true, consent: false);
        try
        {
            await vm.StartMiningAsync();
            Assert.True(vm.IsMining);
            Assert.True(Hydra.GetSnapshot().Healthy);
            await WaitUntilAsync(() => vm.BlocksMined > 0);

            Assert.True(vm.CanStopMining);
            // The stop command returns before the miner winds down, so the test polls for IsMining
            // to turn false.
            vm.StopMiningCommand.Execute(null);
            await WaitUntilAsync(() => !vm.IsMining);
            Assert.False(Hydra.GetSnapshot().ProcessRunning);
            Assert.Equal(HydraV1VolunteerState.Stopped, Hydra.GetSnapshot().State);
            // An unchanged height after 300 ms shows the miner really stopped.
            long height = daemon.Ledger.Height;
            await Task.Delay(300);
            Assert.Equal(height, daemon.Ledger.Height);
            Assert.True(vm.CanStartMining);
        }
        finally
        {
            await vm.StopMiningAsync();
        }
    }

    [AvaloniaFact]
    public async Task LosingTheHydraHost_StopsTheMiner()
    {
        var wallet = await FreshWalletAsync();
        Hydra.SetConsent(true);
        // A host (named by the HydraHostPath setting) that reports ready, then exits a second later.
        string host = Path.Combine(TestEnvironment.Root, "short-lived-hydra.sh");
        // The script prints READY, then exits after one second.
        File.WriteAllText(host, "#!/bin/sh\necho READY\nsleep 1\n");
        // File.SetUnixFileMode is Unix-only, so this test needs a Unix host.
        File.SetUnixFileMode(host, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The manager launches whatever HydraHostPath names, here the short-lived script.
        SettingsService.Instance.Settings.HydraHostPath = host;
        await using var daemon = await StartDaemonAsync(wallet.Address);
        daemon.Ledger.MiningDifficulty = ulong.MaxValue;
        var vm = Answering(burn: true, consent: true);
        try
        {
            await vm.StartMiningAsync();
            Assert.True(vm.IsMining);

            // Mining ends only because the host exited; the log must say so.
            await WaitUntilAsync(() => !vm.IsMining);
            Assert.Equal(HydraV1VolunteerState.Stopped, Hydra.GetSnapshot().State);
            Assert.Contains("Hydra is no longer healthy", vm.MiningLog);
        }
        finally
        {
            // Clears the path so later tests launch the default host.
            SettingsService.Instance.Settings.HydraHostPath = "";
            await vm.StopMiningAsync();
        }
    }

    /// <summary>
    /// The daemon stand-in funding the wallet with 100 IXLAZA. Kestrel starts and stops off the UI
    /// thread, which the test holds.
    /// </summary>
    private static async Task<DaemonScope> StartDaemonAsync(string address) =>
        new(await Task.Run(() => StandInDaemon.Start((address, 100m))));

    /// <summary>
    /// Wraps the daemon so `await using` disposes it on a worker thread rather than the UI thread
    /// the test holds.
    /// </summary>
    private sealed class DaemonScope(StandInDaemon daemon) : IAsyncDisposable
    {
        public Ledger Ledger => daemon.Ledger;

        public ValueTask DisposeAsync() => new(Task.Run(daemon.Dispose));
    }

    /// <summary>A fresh unlocked wallet, and no Hydra consent yet.</summary>
    private static async Task<CreatedWallet> FreshWalletAsync()
    {
        await TestWallets.StartFreshAsync();
        // Clears stored consent so the consent gate runs unless a test sets it again.
        Hydra.SetConsent(false);
        return await TestWallets.CreateAsync();
    }

    /// <summary>A console whose gates the test answers: the faith proof burned or declined, Hydra consent given or not.</summary>
    internal static MiningViewModel Answering(bool burn, bool consent)
    {
        var vm = new MiningViewModel();
        // Burning makes the same daemon calls as the dialog; declining answers false at once.
        vm.FaithProofRequired += _ => burn ? BurnAsFaithProofDialogDoesAsync() : Task.FromResult(false);
        // The hardware warning is always accepted.
        vm.HardwareWarningRequired += (_, _, _) => Task.FromResult(true);
        vm.HydraConsentRequired += _ =>
        {
            // Consent is only asked for while none is stored; a test that stored consent fails
            // here if the gate is raised anyway.
            Assert.False(SettingsService.Instance.Settings.HydraConsent);
            return Task.FromResult(consent);
        };
        return vm;
    }

    /// <summary>The calls FaithProofDialog.ExecuteBurn makes: 5 IXLAZA signed and sent to the pyre.</summary>
    private static async Task<bool> BurnAsFaithProofDialogDoesAsync()
    {
        var wallets = WalletService.Instance;
        string from = wallets.CurrentAddress!;
        // The same pyre address as Ledger.BurnAddress, which the first test checks in history.
        const string pyre = "SXFuneralPyre3715983247615082493175";
        await wallets.EnsureSphincsKeyAsync(from);
        long ticks = DateTimeOffset.UtcNow.Ticks;
        // The literal "5.0" in the payload matches the 5.0m sent below.
        var (signature, runes) = wallets.SignTxWithRunes(Encoding.UTF8.GetBytes($"{from}:{pyre}:5.0:{ticks}"), from);
        await wallets.EnsureWalletRegisteredAsync(from);
        var result = await DaemonHttpService.Instance.SendTransactionAsync(from, pyre, 5.0m, signature, false, ticks,
            runes, wallets.GetSphincsPublicKey(from) ?? "", true);
        // A null result, as when the daemon is unreachable, counts as a failed burn.
        return result?.Success == true;
    }

    /// <summary>
    /// Polls every 25 ms, running pending UI jobs before each probe, and fails the test once the
    /// time limit (30 s by default) passes.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T?> probe, double seconds = 30) where T : class
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            Assert.True(clock.Elapsed.TotalSeconds < seconds, $"Not seen within {seconds} s.");
            await Task.Delay(25);
        }
    }

    private static Task WaitUntilAsync(Func<bool> condition, double seconds = 30) =>
        WaitForAsync(() => condition() ? "" : null, seconds);
}
