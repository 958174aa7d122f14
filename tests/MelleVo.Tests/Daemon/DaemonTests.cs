/*
 * Checks the wallet-to-daemon path end to end against a StandInDaemon that each test starts with
 * chosen opening balances, driving the shared WalletService and DaemonHttpService singletons.
 * SendAsync repeats the send sequence: ensure a key, build and sign the payload, register, then
 * post. The tests use it to check balances, block height, refusals, burns, whispers, privacy
 * restore and the balance monitor. The services keep state across tests, so every test calls
 * TestWallets.StartFreshAsync first and removes any static event handler it adds in a finally
 * block.
 */
using System.Globalization;
using System.Text;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Daemon;

public class DaemonTests
{
    /// <summary>
    /// The burn target. Sends to it are what raise the flame score and the top-flame seat in the
    /// burn test.
    /// </summary>
    private const string BurnAddress = "SXFuneralPyre3715983247615082493175";

    /// <summary>
    /// Process-wide instance, so wallets, keys and link state carry over from one test to the next
    /// unless reset.
    /// </summary>
    private static WalletService Wallets => WalletService.Instance;
    private static DaemonHttpService Daemon => DaemonHttpService.Instance;

    /// <summary>The program's send: key, invariant-culture payload, runes signature, registration, send.</summary>
    private static async Task<SendResult?> SendAsync(string from, string to, decimal amount)
    {
        // The key must exist before SignTxWithRunes can sign with it.
        await Wallets.EnsureSphincsKeyAsync(from);
        // The same tick value goes into the signed payload and into the send call, so both must
        // come from this one read.
        long ticks = DateTimeOffset.UtcNow.Ticks;
        // Formats with InvariantCulture because the burn test runs under de-DE, where the default
        // formatting of 5.0m gives "5,0" instead of "5.0".
        var payload = Encoding.UTF8.GetBytes($"{from}:{to}:{amount.ToString(CultureInfo.InvariantCulture)}:{ticks}");
        var (signature, runes) = Wallets.SignTxWithRunes(payload, from);
        // Registers the wallet's public key with the daemon before the send.
        await Wallets.EnsureWalletRegisteredAsync(from);
        // Passes an empty public key when the wallet has none.
        return await Daemon.SendTransactionAsync(from, to, amount, signature, false, ticks, runes,
            Wallets.GetSphincsPublicKey(from) ?? "", true);
    }

    [Fact]
    public async Task Send_FromAFundedWallet_MovesBothBalancesAndMakesABlock()
    {
        // Wipes local wallets so the singletons hold only what this test creates.
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        var b = await Wallets.CreateWalletAsync("B");
        using var daemon = StandInDaemon.Start((a.Address, 100m));
        // Height is read before the send so the check below is relative: one accepted send adds
        // exactly one block.
        long height = (await Daemon.GetInfoAsync())!.Height;

        var result = await SendAsync(a.Address, b.Address, 12.5m);

        Assert.True(result!.Success, result.Error);
        Assert.False(string.IsNullOrEmpty(result.TxHash));
        // 100 - 12.5 = 87.5 on the sender; the receiver started at 0 and now holds 12.5.
        Assert.Equal(87.5m, await Wallets.GetBalanceAsync(a.Address));
        Assert.Equal(12.5m, await Wallets.GetBalanceAsync(b.Address));
        Assert.Equal(height + 1, (await Daemon.GetInfoAsync())!.Height);
        // A successful round trip leaves the link in the Connected state.
        Assert.Equal(DaemonHttpService.LinkState.Connected, Daemon.CurrentLinkState);
    }

    [Fact]
    public async Task Send_ABadSignatureAnOverdraftAndAForeignKeyAreRefused()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        var b = await Wallets.CreateWalletAsync("B");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        // Registers A up front, because the hand-built sends below skip SendAsync's registration
        // step.
        await Wallets.EnsureWalletRegisteredAsync(a.Address);
        long ticks = DateTimeOffset.UtcNow.Ticks;

        // Signed for 1 IXLAZA, sent as 9.
        var (signature, runes) = Wallets.SignTxWithRunes(Encoding.UTF8.GetBytes($"{a.Address}:{b.Address}:1:{ticks}"), a.Address);
        // The signature covers an amount of 1 but the request says 9, so the daemon's refusal has
        // to name the signature.
        var tampered = await Daemon.SendTransactionAsync(a.Address, b.Address, 9m, signature, false, ticks, runes, "", true);
        Assert.False(tampered!.Success);
        Assert.Contains("signature", tampered.Error, StringComparison.OrdinalIgnoreCase);

        // B's key signing for A.
        var (foreign, foreignRunes) = Wallets.SignTxWithRunes(Encoding.UTF8.GetBytes($"{a.Address}:{b.Address}:1:{ticks}"), b.Address);
        // A valid signature made with B's key is refused for a send from A.
        Assert.False((await Daemon.SendTransactionAsync(a.Address, b.Address, 1m, foreign, false, ticks, foreignRunes, "", true))!.Success);

        // 10.01 is one hundredth over A's balance of 10.
        var overdraft = await SendAsync(a.Address, b.Address, 10.01m);
        Assert.False(overdraft!.Success);
        Assert.Contains("Insufficient", overdraft.Error);

        // None of the three refused sends moved any funds.
        Assert.Equal(10m, await Wallets.GetBalanceAsync(a.Address));
        Assert.Equal(0m, await Wallets.GetBalanceAsync(b.Address));
        // The daemon refuses to bind A's address, already registered, to B's public key.
        Assert.False(await Daemon.RegisterWalletAsync(a.Address, Wallets.GetSphincsPublicKey(b.Address)!));
    }

    [Fact]
    public async Task Burn_SignedUnderACommaCulture_RaisesTheFlameScoreAndTheSeat()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 20m));
        // Saves the caller's culture so the finally block can put it back and later tests do not
        // run under de-DE.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Under de-DE, SendAsync must still sign "5.0" with a dot for the daemon to accept the
            // burn.
            var result = await SendAsync(a.Address, BurnAddress, 5.0m);
            Assert.True(result!.Success, result.Error);
            Assert.True((await SendAsync(a.Address, BurnAddress, 0.1m))!.Success);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // Two burns totalling 5.1 give a flame score of 6.
        Assert.Equal(6UL, await Wallets.GetDaemonFlameScoreAsync());
        // 20 - 5.0 - 0.1 = 14.9; the no-argument overload is expected here to read A, the wallet
        // the test created.
        Assert.Equal(14.9m, await Wallets.GetBalanceAsync());
        // A is the only burner, so the top-flame list has one seat, held by A at rank 1.
        var seat = Assert.Single((await Daemon.GetTopFlameAsync(7, a.Address))!.TopFlame);
        Assert.Equal((a.Address, 1), (seat.Address, seat.Rank));
        Assert.False(await Wallets.ShouldBypassOracleBurnAsync());
    }

    [Fact]
    public async Task Whisper_FromOneWallet_ReachesAnothersPoll_OnlyWithTheRegisteredKey()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        var b = await Wallets.CreateWalletAsync("B");
        using var daemon = StandInDaemon.Start();
        await Wallets.EnsureWalletRegisteredAsync(a.Address);
        await Wallets.EnsureWalletRegisteredAsync(b.Address);
        // The hint is the first 22 characters of a wallet's registered public key; whisper posts
        // and polls both present it.
        string Hint(string address) => Wallets.GetSphincsPublicKey(address)![..22];

        Assert.True(await Daemon.PostRawJsonAsync("/sendwhispermessage",
            new { address = a.Address, message = "the flame remembers", sphincs_pk = Hint(a.Address) }));
        // A's address with B's key hint is refused.
        Assert.False(await Daemon.PostRawJsonAsync("/sendwhispermessage",
            new { address = a.Address, message = "forged", sphincs_pk = Hint(b.Address) }));

        // B's mailbox, opened with B's own hint, holds A's message.
        var polled = await Daemon.GetWhisperMessagesAsync(b.Address, Hint(b.Address), 0);
        var whisper = Assert.Single(polled!.Messages);
        Assert.Equal((a.Address, "the flame remembers"), (whisper.SenderAddress, whisper.Message));
        // The message timestamp can't be later than the server time the poll reports.
        Assert.True(polled.ServerTime >= whisper.Timestamp);
        // Polling B's mailbox with A's hint returns nothing.
        Assert.Empty((await Daemon.GetWhisperMessagesAsync(b.Address, Hint(a.Address), 0))!.Messages);
    }

    [Fact]
    public async Task Privacy_RegisteredWithTheDaemon_ComesBackWithARestore()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start();
        await Wallets.EnsureWalletRegisteredAsync(a.Address);
        // "ab12" is the view-key hash the daemon stores for A.
        Assert.True(await Daemon.RegisterPrivacyWalletAsync(a.Address, "ab12"));

        // Wipes the local wallet again, so after the restore the privacy setting can only come
        // from the daemon, which is still running.
        await TestWallets.StartFreshAsync();
        var restored = await Wallets.RestoreWalletAsync("A", a.Mnemonic, TestWallets.Password);
        await Wallets.RestorePrivacyFromDaemonAsync(restored!);
        // The restore leaves exactly one wallet, now marked private with the stored hash.
        Assert.True(Wallets.Wallets.Single().IsPrivacyEnabled);
        Assert.Equal("ab12", Wallets.Wallets.Single().ViewKeyHash);

        Assert.True(await Daemon.DisablePrivacyModeAsync(a.Address));
        // After disabling, the daemon reports privacy off for A.
        Assert.False((await Daemon.GetPrivacyStatusAsync(a.Address))!.Enabled);
    }

    [Fact]
    public async Task BalanceMonitor_ARiseRaisesTheIncreaseAndTheSoundEvent()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 3m));
        var rises = new List<(string, decimal, decimal)>();
        var sounds = new List<decimal>();
        // Handlers are kept in variables so the finally block can remove them from these static
        // events.
        Action<string, decimal, decimal> onRise = (addr, before, now) => rises.Add((addr, before, now));
        Action<string, decimal, decimal> onSound = (_, _, now) => sounds.Add(now);
        BalanceMonitorService.OnBalanceIncreased += onRise;
        TransactionSoundEvents.OnBalanceIncreased += onSound;
        try
        {
            // The first check only records the starting balance of 3 and raises nothing.
            await BalanceMonitorService.Instance.CheckBalancesAsync();
            Assert.Empty(rises);
            // Credits the daemon's ledger directly, so the next check sees 3 → 5.
            daemon.Ledger.Credit(a.Address, 2m);
            await BalanceMonitorService.Instance.CheckBalancesAsync();
        }
        finally
        {
            BalanceMonitorService.OnBalanceIncreased -= onRise;
            TransactionSoundEvents.OnBalanceIncreased -= onSound;
        }
        // One rise, carrying the address, the old balance 3 and the new balance 5.
        Assert.Equal((a.Address, 3m, 5m), Assert.Single(rises));
        // The sound event gets only the new balance.
        Assert.Equal(5m, Assert.Single(sounds));
        // PriceService returns the daemon's default price.
        Assert.Equal(DaemonStandInPrice, await PriceService.Instance.GetPriceAsync());
    }

    private const decimal DaemonStandInPrice = IxlazaDaemon.DaemonStandIn.DefaultPrice;

    [Fact]
    public async Task Circuit_OpensAfterFailures_WhenTheDaemonIsDown()
    {
        // Points the client at a free port where nothing listens, so every request fails.
        Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", $"http://127.0.0.1:{StandInDaemon.FreePort()}");
        var states = new List<DaemonHttpService.LinkState>();
        Action<DaemonHttpService.LinkState> onState = states.Add;
        Daemon.OnLinkStateChanged += onState;
        try
        {
            // Each of the FailuresToOpen failed calls returns null rather than throwing.
            for (int i = 0; i < DaemonHttpService.FailuresToOpen; i++)
                Assert.Null(await Daemon.GetInfoAsync());

            Assert.True(Daemon.IsCircuitOpen);
            // Once open, the reported wait is at least 1 second and at most the RetryAfter span.
            Assert.InRange(Daemon.RetryInSeconds, 1, (int)DaemonHttpService.RetryAfter.TotalSeconds);
            // The last link-state event raised is CircuitOpen.
            Assert.Equal(DaemonHttpService.LinkState.CircuitOpen, states[^1]);
            // While the circuit is open, a send returns null.
            Assert.Null(await Daemon.SendTransactionAsync("SXa", "SXb", 1m, "", false, 0, "", "", true));
            // GetBalanceAsync throws HttpRequestException instead of returning null.
            await Assert.ThrowsAsync<HttpRequestException>(() => Wallets.GetBalanceAsync("SXa"));
        }
        finally
        {
            Daemon.OnLinkStateChanged -= onState;
            // Removes the override rather than restoring any earlier value.
            Environment.SetEnvironmentVariable("MELLEVO_DAEMON_URL", null);
        }
    }
}
