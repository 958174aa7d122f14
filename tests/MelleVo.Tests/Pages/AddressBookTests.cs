/*
 * Checks the address book view model against its file in the app data folder: adding, refusing and
 * removing entries, handing an address to the send page, and keeping an unreadable file aside.
 * Each new AddressBookViewModel reads the file again, which is how the tests prove that an entry
 * was saved.
 */
using MelleVo.Core.Helpers;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using Xunit;

namespace MelleVo.Tests.Pages;

public class AddressBookTests
{
    private static readonly string Alice = "SX" + new string('3', 33);

    /// <summary>
    /// Deleting the file makes the next book start with only its Genesis entry.
    /// </summary>
    internal static void StartEmpty() =>
        File.Delete(Path.Combine(CrossPlatformFileSystemService.Instance.GetAppDataPath(), "addressbook.dat"));

    [Fact]
    public void AddressBook_AddsAndKeeps_RefusesAnInvalidOrSavedAddress_Removes_AndHandsOneToSend()
    {
        StartEmpty();
        var book = new AddressBookViewModel();
        Assert.Equal("Genesis", book.Addresses.Single().Name);

        book.ShowAddDialogCommand.Execute(null);
        book.NewAddressName = "Alice";
        book.NewAddress = "SX0OIl";
        book.ConfirmAddCommand.Execute(null);
        // The error shown is exactly IxlazaAddress.Validate's message, and the dialog stays open
        // for a correction.
        Assert.Equal(IxlazaAddress.Validate("SX0OIl"), book.AddError);
        Assert.True(book.IsAddDialogVisible);
        Assert.Single(book.Addresses);

        // Spaces around the address are trimmed before it is checked and saved.
        book.NewAddress = " " + Alice + " ";
        book.ConfirmAddCommand.Execute(null);
        Assert.False(book.IsAddDialogVisible);
        Assert.Equal(Alice, new AddressBookViewModel().Addresses.Last().Address);

        book.ShowAddDialogCommand.Execute(null);
        book.NewAddressName = "Alice again";
        book.NewAddress = Alice;
        book.ConfirmAddCommand.Execute(null);
        // An address already saved is refused by the name it was saved under, whatever new name is
        // given.
        Assert.Equal("Already saved as \"Alice\"", book.AddError);

        int navigated = 0;
        void Navigated() => navigated++;
        AddressBookViewModel.OnNavigateToSend += Navigated;
        try
        {
            // SendTo raises the static navigation event once. It also leaves the address where a
            // new SendViewModel picks it up on initialising, which needs a daemon.
            book.SendToCommand.Execute(book.Addresses.Last());
        }
        finally
        {
            AddressBookViewModel.OnNavigateToSend -= Navigated;
        }
        Assert.Equal(1, navigated);
        var send = new SendViewModel();
        using (StandInDaemon.Start())
            send.InitializeAsync().GetAwaiter().GetResult();
        Assert.Equal(Alice, send.RecipientAddress);

        book.DeleteCommand.Execute(book.Addresses.Last());
        Assert.Equal("Genesis", new AddressBookViewModel().Addresses.Single().Name);
    }

    [Fact]
    public void AnUnreadableAddressBook_IsKeptAside_WhenTheNextAddressIsSaved()
    {
        var path = Path.Combine(CrossPlatformFileSystemService.Instance.GetAppDataPath(), "addressbook.dat");
        File.WriteAllText(path, "[{\"Name\":\"Bob\",");
        var book = new AddressBookViewModel();
        book.ShowAddDialogCommand.Execute(null);
        book.NewAddressName = "Alice";
        book.NewAddress = Alice;
        book.ConfirmAddCommand.Execute(null);

        // Saving over a file that fails to parse first copies that file, unchanged, to a name
        // beside it.
        Assert.Equal("[{\"Name\":\"Bob\",", File.ReadAllText(path + ".unreadable"));
        Assert.Equal(Alice, new AddressBookViewModel().Addresses.Last().Address);
    }
}
