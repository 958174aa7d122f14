/*
 * Tests sending from the send page twice: once through the headless UI with its confirm step and
 * password overlay, once through SendViewModel alone for the refused cases. A send must reach the
 * StandInDaemon ledger and add one Send row to PersistentDataService's history. A refused send
 * must leave both empty.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using MelleVo.Core.Helpers;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using Xunit;

namespace MelleVo.Tests.Pages;

public class SendTests
{
    private static readonly string Recipient = "SX" + new string('2', 33);

    [AvaloniaFact]
    public async Task SendPage_AfterTheWalletPassword_LowersTheBalance_AndAddsAHistoryRow()
    {
        await TestWallets.StartFreshAsync();
        var sender = await TestWallets.CreateAsync("Sender");
        using var daemon = StandInDaemon.Start((sender.Address, 100m));
        var view = new SendView();
        var window = new Window { Content = view, Width = 1000, Height = 900 };
        window.Show();
        var vm = (SendViewModel)view.DataContext!;
        // The page loads the balance asynchronously; typing before it arrives would be checked
        // against no balance.
        await Eventually.True(() => vm.AvailableBalance == 100m, "the balance");

        Eventually.Type(window, view.FindControl<TextBox>("RecipientBox")!, Recipient);
        Eventually.Type(window, view.FindControl<TextBox>("AmountBox")!, "25.5");
        Assert.Equal(LanguageService.Instance.Get("send_fineprint_ready"), view.FindControl<TextBlock>("SendFineprint")!.Text);
        Eventually.Click(window, view.FindControl<Button>("SendButton")!);
        Eventually.Click(window, view.FindControl<Button>("ConfirmBtn")!);
        var passwordBox = view.FindControl<TextBox>("OverlayPasswordBox")!;
        Assert.True(view.FindControl<Panel>("PasswordOverlay")!.IsVisible);

        Eventually.Type(window, passwordBox, "not the password");
        // Enter in the password box submits, as the overlay's button would.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        var status = view.FindControl<TextBlock>("OverlayStatus")!;
        string wrong = LanguageService.Instance.Get("unlock_err_incorrect_attempts", 2);
        // A wrong password costs an attempt and sends nothing; the message gives the attempts
        // left.
        await Eventually.True(() => status.Text == wrong, "the wrong password's message");
        Assert.Empty(daemon.Ledger.Transactions);

        Eventually.Type(window, passwordBox, TestWallets.Password);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // 100 − 25.5 = 74.5 once the right password signs and sends.
        await Eventually.True(() => daemon.Ledger.BalanceOf(sender.Address) == 74.5m, "the send");

        var sent = daemon.Ledger.Transactions.Single();
        Assert.Equal((Recipient, 25.5m), (sent.To, sent.Amount));
        // The history row is written after the send, so the test waits for the hash before reading
        // it.
        await Eventually.True(() => vm.TxHash != null, "the history row");
        var row = (await PersistentDataService.Instance.GetTransactionsAsync(sender.Address)).Single();
        Assert.Equal((TransactionType.Send, Recipient, 25.5m, sent.TxHash), (row.Type, row.ToAddress, row.Amount, row.TxHash));
        window.Close();
    }

    [Fact]
    public async Task AnInvalidAddress_AnAmountAboveTheBalance_OrALockedWallet_IsRefusedWithItsMessage()
    {
        await TestWallets.StartFreshAsync();
        var sender = await TestWallets.CreateAsync("Sender");
        using var daemon = StandInDaemon.Start((sender.Address, 10m));
        var vm = new SendViewModel();
        await vm.InitializeAsync();
        Assert.Equal(10m, vm.AvailableBalance);

        vm.RecipientAddress = "SX0OIl";
        vm.Amount = "1";
        Assert.False(vm.IsValid);
        await vm.SendTransactionAsync();
        Assert.Equal(IxlazaAddress.Validate("SX0OIl"), vm.ErrorMessage);

        vm.RecipientAddress = Recipient;
        // A comma as the decimal mark is flagged as an amount error, as is 10.5 against a balance
        // of 10.
        vm.Amount = "2,5";
        Assert.True(vm.HasAmountError);
        vm.Amount = "10.5";
        Assert.True(vm.HasAmountError);
        Assert.False(vm.IsValid);
        await vm.SendTransactionAsync();
        // The insufficient-funds message gives the balance with eight decimals.
        Assert.Equal(LanguageService.Instance.Get("send_err_insufficient", "10.00000000"), vm.ErrorMessage);

        vm.Amount = "3";
        Assert.True(vm.IsValid);
        // With the cached keys gone the wallet is locked, so an otherwise valid send fails at
        // signing.
        WalletService.Instance.ClearCachedKeys();
        await vm.SendTransactionAsync();
        Assert.Equal(LanguageService.Instance.Get("send_err_signing"), vm.ErrorMessage);

        Assert.False(vm.ShowSuccess);
        Assert.Empty(daemon.Ledger.Transactions);
        Assert.Empty(await PersistentDataService.Instance.GetTransactionsAsync(sender.Address));
    }
}
