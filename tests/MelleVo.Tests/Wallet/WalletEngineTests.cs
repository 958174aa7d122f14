/*
 * Checks WalletService end to end on wallet data reset by TestWallets.StartFreshAsync. It covers
 * creation, password unlock and lockout, restore from the phrase, import from the exported key,
 * password change, signing, the five-wallet limit, and per-wallet history in
 * PersistentDataService. Several tests call ClearCachedKeys to drop the unlocked keys, so the next
 * step has to go through a password. The lockout is kept in wallet_state.json, so one test edits
 * that file to end it for the tests that follow. The seed restore limiter is tested on a separate
 * instance.
 */
using System.Security.Cryptography;
using System.Text;
using MelleVo.Core.Helpers;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.Tests.Support;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Xunit;

namespace MelleVo.Tests.Wallet;

public class WalletEngineTests
{
    private static WalletService Wallets => WalletService.Instance;

    [Fact]
    public async Task Create_Lock_Unlock_RightPasswordOpens_WrongOneCostsAnAttempt()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync("Ark");

        // The phrase has 25 words; changing only the last one makes it invalid, as a later test
        // shows.
        Assert.Equal(25, created.Words.Length);
        Assert.True(BIP39Service.ValidateMnemonic(created.Mnemonic));
        // 4800 hex characters is a 2400-byte private key.
        Assert.Equal(4800, created.KyberPrivateKeyHex.Length);
        Assert.True(IxlazaAddress.IsValid(created.Address));
        Assert.True(File.Exists(Path.Combine(CrossPlatformFileSystemService.Instance.GetWalletDataPath(), "QuantumArk.dat")));
        // The first two words of the phrase must not appear as plain text in the wallet file.
        Assert.DoesNotContain(created.Mnemonic.Split(' ')[0] + " " + created.Mnemonic.Split(' ')[1],
            File.ReadAllText(Path.Combine(CrossPlatformFileSystemService.Instance.GetWalletDataPath(), "QuantumArk.dat")));
        Assert.Equal(created.Address, Wallets.CurrentAddress);

        Wallets.ClearCachedKeys();
        // With the keys cleared, signing returns two empty strings and decrypting the key returns
        // null.
        Assert.Equal(("", ""), Wallets.SignTxWithRunes(new byte[] { 1 }, created.Address));
        Assert.Null(await Wallets.GetDecryptedPrivateKeyAsync(created.Address));

        int before = Wallets.GetRemainingPasswordAttempts();
        Assert.False(await Wallets.UnlockWalletAsync(0, "wrong password", false));
        Wallets.RecordFailedPasswordAttempt();
        // Across the failed unlock and the explicit record, only one attempt is lost, so the count
        // falls through RecordFailedPasswordAttempt alone.
        Assert.Equal(before - 1, Wallets.GetRemainingPasswordAttempts());

        Assert.True(await Wallets.UnlockWalletAsync(0, TestWallets.Password, false));
        // The right password resets the count to MaxPasswordAttempts.
        Assert.Equal(WalletService.MaxPasswordAttempts, Wallets.GetRemainingPasswordAttempts());
        Assert.Equal(created.KyberPrivateKeyHex, await Wallets.GetDecryptedPrivateKeyAsync(created.Address));
    }

    [Fact]
    public async Task WrongPasswordsPastTheLimit_LockTheUnlockEvenForTheRightOne()
    {
        await TestWallets.StartFreshAsync();
        await TestWallets.CreateAsync();
        Wallets.ClearCachedKeys();
        for (int i = 0; i < WalletService.MaxPasswordAttempts; i++)
            Wallets.RecordFailedPasswordAttempt();

        Assert.Equal(0, Wallets.GetRemainingPasswordAttempts());
        // Once the count reaches 0, even the correct password is refused.
        Assert.False(await Wallets.UnlockWalletAsync(0, TestWallets.Password, false));

        // The lockout is kept in the wallet folder; end it for the tests that follow.
        var state = Path.Combine(CrossPlatformFileSystemService.Instance.GetWalletDataPath(), "wallet_state.json");
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(state))!;
        // Moving LockedUntilUtc one second into the past ends the lockout, and the count reads
        // full again.
        json["LockedUntilUtc"] = DateTime.UtcNow.AddSeconds(-1);
        File.WriteAllText(state, json.ToJsonString());
        Assert.Equal(WalletService.MaxPasswordAttempts, Wallets.GetRemainingPasswordAttempts());
        Assert.True(await Wallets.UnlockWalletAsync(0, TestWallets.Password, false));
    }

    [Fact]
    public async Task RestoreFromThePhrase_GivesTheSameAddress_ASecondRestoreIsRefused()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        // The second reset leaves no wallet, so the restore below starts from the phrase alone.
        await TestWallets.StartFreshAsync();

        var restored = await Wallets.RestoreWalletAsync("Again", created.Mnemonic, "another password");
        Assert.True(restored!.Success);
        // A different password gives the same address, because the address follows from the
        // phrase.
        Assert.Equal(created.Address, restored.Address);
        Assert.Equal("Again", Wallets.Wallets.Single().Name);

        // A duplicate restore throws, while an invalid phrase in the next test returns Success
        // false.
        var twice = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Wallets.RestoreWalletAsync("Twice", created.Mnemonic, "another password"));
        Assert.Contains("already exists", twice.Message);
        Assert.Single(Wallets.Wallets);
    }

    [Fact]
    public async Task Phrase_AWrongTwentyFifthWordOrAnOffListWordIsRefused()
    {
        var words = BIP39Service.GenerateMnemonic().Split(' ');
        Assert.True(BIP39Service.ValidateMnemonic(string.Join(" ", words)));

        var wrongLast = (string[])words.Clone();
        // Whichever of the two words differs from the current one is used, so the last word always
        // changes.
        wrongLast[24] = words[24] == "abandon" ? "ability" : "abandon";
        Assert.False(BIP39Service.ValidateMnemonic(string.Join(" ", wrongLast)));

        var offList = (string[])words.Clone();
        offList[3] = "ixlaza";
        Assert.False(BIP39Service.ValidateMnemonic(string.Join(" ", offList)));
        // 24 words, one short, also fail.
        Assert.False(BIP39Service.ValidateMnemonic(string.Join(" ", words[..24])));

        await TestWallets.StartFreshAsync();
        var result = await Wallets.RestoreWalletAsync("Bad", string.Join(" ", wrongLast), TestWallets.Password);
        Assert.False(result!.Success);
        Assert.Empty(Wallets.Wallets);
    }

    [Fact]
    public async Task ImportFromTheExportedKey_GivesTheSameAddress_AForeignAddressIsRefused()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        var (key, phrase) = await Wallets.GetPrivateKeysAsync(0, TestWallets.Password);
        // A wrong password yields (null, null) for both the key and the phrase.
        Assert.Equal((null, null), await Wallets.GetPrivateKeysAsync(0, "wrong password"));
        Assert.Equal(created.Mnemonic, phrase);
        await TestWallets.StartFreshAsync();

        // An expectedAddress that does not match the key's own address refuses the import.
        var foreign = await Wallets.ImportWalletAsync("Usb", key!, TestWallets.Password, expectedAddress: "SX" + new string('1', 33));
        Assert.False(foreign!.Success);

        var imported = await Wallets.ImportWalletAsync("Usb", key!, TestWallets.Password, created.Address);
        Assert.Equal(created.Address, imported!.Address);
        // A wallet imported from a key has no phrase to give back.
        Assert.Null(await Wallets.GetSeedPhraseAsync(TestWallets.Password, 0));
    }

    [Fact]
    public async Task ChangePassword_TheOldOneNoLongerOpens()
    {
        await TestWallets.StartFreshAsync();
        await TestWallets.CreateAsync();

        // A wrong old password leaves the password unchanged.
        Assert.False(await Wallets.ChangePasswordAsync("not the password", "new password 99"));
        Assert.True(await Wallets.ChangePasswordAsync(TestWallets.Password, "new password 99"));

        Assert.False(await Wallets.VerifyPasswordAsync(TestWallets.Password));
        Assert.True(await Wallets.VerifyPasswordAsync("new password 99"));
        // Keys are cleared so the unlock below has to use the new password.
        Wallets.ClearCachedKeys();
        Assert.True(await Wallets.UnlockWalletAsync(0, "new password 99", false));
    }

    [Fact]
    public async Task SignTxWithRunes_SignatureVerifiesWithThePublicKey_RunesAreItsHashInFuthark()
    {
        await TestWallets.StartFreshAsync();
        var created = await TestWallets.CreateAsync();
        var payload = Encoding.UTF8.GetBytes($"{created.Address}:SXother:5.0:{DateTime.UtcNow.Ticks}");

        var (signature, runes) = Wallets.SignTxWithRunes(payload, created.Address);

        // The hex public key is decoded with the SLH-DSA SHA2-128f parameters the signature is
        // verified under.
        var publicKey = SlhDsaPublicKeyParameters.FromEncoding(SlhDsaParameters.slh_dsa_sha2_128f,
            Convert.FromHexString(Wallets.GetSphincsPublicKey(created.Address)!));
        bool Verifies(byte[] message)
        {
            var verifier = new SlhDsaSigner(SlhDsaParameters.slh_dsa_sha2_128f, true);
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signature));
        }
        Assert.True(Verifies(payload));
        // Flipping the lowest bit of the last byte must break verification.
        payload[^1] ^= 1;
        Assert.False(Verifies(payload));

        const string futhark = "ᚠᚢᚦᚨᚱᚲᚷᚹᚺᚾᛁᛃᛇᛈᛉᛊ";
        var hash = SHA256.HashData(Convert.FromBase64String(signature));
        // Each byte of the hash becomes two runes, high nibble first. For example, byte 0x3A gives
        // futhark[3] then futhark[10], so the 32-byte hash gives 64 runes.
        Assert.Equal(string.Concat(hash.Select(b => $"{futhark[b >> 4]}{futhark[b & 15]}")), runes);
    }

    [Fact]
    public async Task FurtherAddresses_TakeTheUnlockedPassword_UpToFive()
    {
        await TestWallets.StartFreshAsync();
        var first = await TestWallets.CreateAsync();
        // Four more wallets on top of the first reach MaxWallets, which the count below fixes at
        // five.
        for (int i = 2; i <= WalletService.MaxWallets; i++)
            await Wallets.CreateWalletAsync($"Address {i}");

        Assert.Equal(5, Wallets.Wallets.Count);
        Assert.Equal(first.Address, Wallets.CurrentAddress);
        // A sixth wallet is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Wallets.CreateWalletAsync("Sixth"));
        Wallets.ClearCachedKeys();
        // Index 4 is the fifth wallet, and it opens with the password the first was created with.
        Assert.True(await Wallets.UnlockWalletAsync(4, TestWallets.Password, false));
        Assert.True(File.Exists(Path.Combine(CrossPlatformFileSystemService.Instance.GetWalletDataPath(), "silence.dat")));
    }

    [Fact]
    public void RestoreRateLimiter_RefusesPastThreeFailures_UntilASuccess()
    {
        var limiter = new SeedRestoreRateLimiter();
        for (int i = 0; i < SeedRestoreRateLimiter.MaxAttempts; i++)
        {
            Assert.True(limiter.CanAttemptRestore(out _));
            limiter.RecordFailedAttempt();
        }
        // After MaxAttempts failures the next check is refused and carries a "Try again" message.
        Assert.False(limiter.CanAttemptRestore(out var message));
        Assert.Contains("Try again", message);
        Assert.Equal(0, limiter.GetRemainingAttempts());
        // The lockout that follows lasts more than 14 minutes.
        Assert.True(limiter.GetLockoutStatus() > TimeSpan.FromMinutes(14));

        limiter.RecordSuccessfulRestore();
        // A success restores the full MaxAttempts.
        Assert.Equal(SeedRestoreRateLimiter.MaxAttempts, limiter.GetRemainingAttempts());
    }

    [Fact]
    public async Task History_IsKeptPerWallet_NewestFirst()
    {
        await TestWallets.StartFreshAsync();
        var a = await TestWallets.CreateAsync("A");
        var b = await Wallets.CreateWalletAsync("B");
        var history = PersistentDataService.Instance;

        await history.AddTransactionAsync(new Transaction { TxHash = "t1", FromAddress = a.Address, ToAddress = "SXelsewhere", Amount = 1, Timestamp = DateTime.UtcNow.AddMinutes(-1) });
        await history.AddTransactionAsync(new Transaction { TxHash = "t2", FromAddress = a.Address, ToAddress = b.Address, Amount = 2, Timestamp = DateTime.UtcNow });
        // A second add with the same TxHash is kept once, as the two-item result below shows.
        await history.AddTransactionAsync(new Transaction { TxHash = "t2", FromAddress = a.Address, ToAddress = b.Address, Amount = 2, Timestamp = DateTime.UtcNow });

        // Newest first: t2, stamped now, comes before t1, stamped a minute earlier. B's history
        // holds only t2, where it is the receiver.
        Assert.Equal(new[] { "t2", "t1" }, (await history.GetTransactionsAsync(a.Address)).Select(t => t.TxHash));
        var ofB = await history.GetTransactionsAsync(b.Address);
        Assert.Equal("t2", Assert.Single(ofB).TxHash);
        // Deleting by TxId from B's history leaves B with none.
        Assert.True(await history.DeleteTransactionAsync(b.Address, ofB[0].TxId));
        Assert.Empty(await history.GetTransactionsAsync(b.Address));
    }
}
