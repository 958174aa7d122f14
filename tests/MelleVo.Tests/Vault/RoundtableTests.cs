/*
 * Works the Roundtable chat view in a headless window against StandInDaemon, whose Ledger the
 * tests read for balances, flame scores, seat access and whispers. Each test starts from fresh
 * wallets and funds wallet A with 10. It then either pays the 0.1 entry through PayEntryAsync or
 * clicks the view's entry button. BurnAsync builds the payload as address, burn address, amount
 * and ticks joined by colons, signs it with runes, and sends it with the SPHINCS public key. Open
 * shows the view and runs queued UI jobs before any control is looked up.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using Xunit;

namespace MelleVo.Tests.Vault;

/// <summary>
/// The Seraphim Roundtable as the user works it, headless, against the daemon stand-in. Burns are
/// paid with coins the stand-in was funded with.
/// </summary>
public class RoundtableTests
{
    private const string BurnAddress = "SXFuneralPyre3715983247615082493175";

    private static WalletService Wallets => WalletService.Instance;
    private static DaemonHttpService Daemon => DaemonHttpService.Instance;

    private static (Window Window, RoundtableChatView View) Open()
    {
        // A new view and window per test, so no state from an earlier test's view carries over.
        var view = new RoundtableChatView();
        var window = new Window { Width = 1000, Height = 800, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    private static T Named<T>(RoundtableChatView view, string name) where T : Control => view.FindControl<T>(name)!;

    private static void Type(Window window, TextBox box, string text)
    {
        // The box is focused and cleared first, so KeyTextInput replaces the old text instead of
        // appending to it.
        box.Focus();
        box.Text = "";
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A burn sent the way the wallet sends one; returns its transaction hash.</summary>
    private static async Task<string> BurnAsync(string from, decimal amount)
    {
        // The key is ensured and the wallet registered before signing, so the daemon knows the
        // public key the burn is sent with.
        await Wallets.EnsureSphincsKeyAsync(from);
        await Wallets.EnsureWalletRegisteredAsync(from);
        long ticks = DateTimeOffset.UtcNow.Ticks;
        // The same from, amount and ticks go into both this payload and SendTransactionAsync
        // below, so the signature covers exactly the values sent. InvariantCulture keeps a dot:
        // 0.1m becomes "0.1" even under a culture that writes "0,1".
        var payload = Encoding.UTF8.GetBytes($"{from}:{BurnAddress}:{amount.ToString(CultureInfo.InvariantCulture)}:{ticks}");
        var (signature, runes) = Wallets.SignTxWithRunes(payload, from);
        var result = await Daemon.SendTransactionAsync(from, BurnAddress, amount, signature, false, ticks, runes,
            Wallets.GetSphincsPublicKey(from)!, true);
        // If the send failed, result.Error becomes the assertion's message.
        Assert.True(result!.Success, result.Error);
        return result.TxHash!;
    }

    /// <summary>The 0.1 entry burn, paid before the Roundtable opens, and shown to the daemon.</summary>
    private static async Task PayEntryAsync(string address)
    {
        // The hash of the 0.1 burn is what EnterRoundtableAsync is given as the entry payment.
        var access = await Daemon.EnterRoundtableAsync(address, await BurnAsync(address, 0.1m));
        Assert.True(access!.HasAccess, access.Error);
    }

    [AvaloniaFact]
    public async Task EntryBurn_OfAFundedWallet_LowersItsBalance_RaisesItsFlame_AndSeatsIt()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        var (window, view) = Open();
        var gate = Named<Border>(view, "EntryGateOverlay");
        // A funded wallet that has not paid entry sees the gate instead of the chat.
        await Eventually.True(() => gate.IsVisible, "the entry gate");

        Eventually.Click(window, Named<Button>(view, "EntryBurnButton"));
        var chat = Named<Border>(view, "ChatLayer");
        await Eventually.True(() => chat.IsVisible, "the chat");

        // 10 funded minus the 0.1 entry burn leaves 9.9.
        Assert.Equal(9.9m, daemon.Ledger.BalanceOf(a.Address));
        Assert.Equal(1UL, daemon.Ledger.FlameOf(a.Address));
        Assert.NotNull(daemon.Ledger.RoundtableAccessOf(a.Address));
        Assert.False(gate.IsVisible);
        // The view's flame score must match the ledger's flame of 1.
        await Eventually.True(() => Named<TextBlock>(view, "FlameScoreText").Text == "1 IXLAZA burned", "the flame score");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Seat_SeesTheChat_AndItsWhisperReachesASecondWalletsPoll()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        var b = await Wallets.CreateWalletAsync("B");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        await PayEntryAsync(a.Address);
        // B is registered with the daemon but pays no entry; only A holds a seat.
        await Wallets.EnsureWalletRegisteredAsync(b.Address);
        var (window, view) = Open();
        await Eventually.True(() => Named<Border>(view, "ChatLayer").IsVisible, "the chat");
        Assert.False(Named<Border>(view, "EntryGateOverlay").IsVisible);

        Type(window, Named<TextBox>(view, "MessageInput"), "the flame remembers");
        Eventually.Click(window, Named<Button>(view, "SendButton"));
        await Eventually.True(() => daemon.Ledger.WhispersSince(0).Count == 1, "the whisper");

        // The first 22 characters of B's public key are passed as the poll's hint.
        var hint = Wallets.GetSphincsPublicKey(b.Address)![..22];
        var polled = await Daemon.GetWhisperMessagesAsync(b.Address, hint, 0);
        var whisper = Assert.Single(polled!.Messages);
        // A is the only wallet with a flame, so its whisper carries seat rank 1.
        Assert.Equal((a.Address, "the flame remembers", 1), (whisper.SenderAddress, whisper.Message, whisper.SeatRank));
        window.Close();
    }

    [AvaloniaFact]
    public async Task OwnWhisper_IsShownOnce_AfterTheRoundtableIsOpenedAgain()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        await PayEntryAsync(a.Address);
        var (window, view) = Open();
        var chat = Named<Border>(view, "ChatLayer");
        var messages = Named<StackPanel>(view, "MessagesPanel");
        await Eventually.True(() => chat.IsVisible, "the chat");
        Type(window, Named<TextBox>(view, "MessageInput"), "once only");
        Eventually.Click(window, Named<Button>(view, "SendButton"));
        await Eventually.True(() => daemon.Ledger.WhispersSince(0).Count == 1, "the whisper");

        // Each opening reloads the cache and polls the daemon, which returns the whisper's echo.
        for (int i = 0; i < 2; i++)
        {
            // Toggling IsVisible off and on reopens the view in the same window.
            view.IsVisible = false;
            view.IsVisible = true;
            await Eventually.True(() => chat.IsVisible && messages.Children.Count > 0, "the chat again");
            // The pause leaves time for the poll's echo to arrive; a duplicate would show up as a
            // second child.
            await Task.Delay(300);
            Dispatcher.UIThread.RunJobs();
        }
        // After two reopenings, the cached copy and the echoes still add up to one message.
        Assert.Single(messages.Children);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Send_RefusesAMessageWithAUrl_AndASecondMessageWithinTheCooldown()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        await PayEntryAsync(a.Address);
        var (window, view) = Open();
        await Eventually.True(() => Named<Border>(view, "ChatLayer").IsVisible, "the chat");
        var input = Named<TextBox>(view, "MessageInput");
        var cooldown = Named<TextBlock>(view, "CooldownText");

        // Enter with a URL sends nothing: the text is rewritten in the box, with the URL's scheme
        // and suffix replaced by [BLOCKED].
        Type(window, input, "visit https://example.com now");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("visit [BLOCKED]example[BLOCKED] now", input.Text);

        Type(window, input, "first words");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await Eventually.True(() => daemon.Ledger.WhispersSince(0).Count == 1, "the first whisper");
        // This message is sent straight after the first one, inside the cooldown.
        Type(window, input, "second words");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        Assert.True(cooldown.IsVisible);
        Assert.StartsWith("⏱ Think before you speak", cooldown.Text);
        // The refused message stays in the box.
        Assert.Equal("second words", input.Text);
        // The wait lets any late send reach the ledger before checking that it holds only the
        // first whisper.
        await Task.Delay(300);
        Assert.Equal(new[] { "first words" }, daemon.Ledger.WhispersSince(0).Select(w => w.Message));
        window.Close();
    }

    [AvaloniaFact]
    public async Task WalletOutsideTheTopSeven_GetsTheDenial_AndATapReturnsToTheVault()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        // Seven other wallets burn more than A's entry.
        for (int i = 0; i < 7; i++)
        {
            // Each outsider is built from keys, not through WalletService, credited 1, and burns
            // all of it, which is more than A's 0.1.
            var keys = WalletKeys.FromMnemonic(BIP39Service.GenerateMnemonic());
            daemon.Ledger.Credit(keys.Address, 1m);
            Assert.True(await Daemon.RegisterWalletAsync(keys.Address, keys.SphincsPublicKeyHex));
            long ticks = DateTimeOffset.UtcNow.Ticks;
            // 1m written invariantly is "1", so the payload matches the amount sent.
            var signature = keys.Sign(Encoding.UTF8.GetBytes($"{keys.Address}:{BurnAddress}:1:{ticks}"));
            var burn = await Daemon.SendTransactionAsync(keys.Address, BurnAddress, 1m, signature, false, ticks,
                WalletKeys.RunesOf(Convert.FromBase64String(signature)), keys.SphincsPublicKeyHex, true);
            Assert.True(burn!.Success, burn.Error);
        }
        // After seven burns of 1, A's 0.1 ranks eighth, outside the seven seats.
        await PayEntryAsync(a.Address);
        var (window, view) = Open();
        bool back = false;
        view.BackToVaultRequested += (_, _) => back = true;

        var denial = Named<Border>(view, "DenialOverlay");
        await Eventually.True(() => denial.IsVisible, "the denial");
        Assert.False(Named<Border>(view, "ChatLayer").IsVisible);
        Assert.False(Named<Border>(view, "EntryGateOverlay").IsVisible);
        Assert.StartsWith("Your flame: 1 IXLAZA burned.", Named<TextBlock>(view, "DenialFlameTeaseText").Text);
        // Opacity reaching 1 marks the denial text as fully shown before the tap.
        await Eventually.True(() => Named<StackPanel>(view, "DenialTextPanel").Opacity == 1, "the denial text");

        // A tap on the overlay raises BackToVaultRequested and hides the overlay.
        Eventually.Click(window, denial);
        Assert.True(back);
        Assert.False(denial.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LeaveForever_BurnsFive_AndTheDaemonResetsTheFlameAndTheAccess()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        using var daemon = StandInDaemon.Start((a.Address, 10m));
        await PayEntryAsync(a.Address);
        var (window, view) = Open();
        bool back = false;
        view.BackToVaultRequested += (_, _) => back = true;
        await Eventually.True(() => Named<Border>(view, "ChatLayer").IsVisible, "the chat");

        // The clicks go in this order: tick the checkbox, press Leave, then confirm.
        Eventually.Click(window, Named<CheckBox>(view, "LeaveCheckbox"));
        Eventually.Click(window, Named<Button>(view, "LeaveButton"));
        Eventually.Click(window, Named<Button>(view, "LeaveConfirmButton"));
        await Eventually.True(() => back, "the way back");

        // 10 minus the 0.1 entry minus the 5 leave burn gives 4.9.
        Assert.Equal(4.9m, daemon.Ledger.BalanceOf(a.Address));
        Assert.Equal(0UL, daemon.Ledger.FlameOf(a.Address));
        Assert.Null(daemon.Ledger.RoundtableAccessOf(a.Address));
        // No wallet has a flame after the reset, so the top-seven list is empty.
        Assert.Empty(daemon.Ledger.TopFlame(7));
        window.Close();
    }
}
