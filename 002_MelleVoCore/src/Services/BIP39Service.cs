using System.Security.Cryptography;
using System.Text;
using NBitcoin;

namespace MelleVo.Core.Services;

/// <summary>
/// The 25-word recovery phrase: a 24-word BIP39 English mnemonic (256 bits of entropy and its
/// BIP39 checksum) followed by one more word from the list that checks the first 24.
/// </summary>
public static class BIP39Service
{
    public const int WordCount = 25;
    public const int EntropyBytes = 32;

    /// <summary>A new phrase from 32 bytes of entropy (drawn here when none are given).</summary>
    public static string GenerateMnemonic(byte[]? entropy = null)
    {
        entropy ??= RandomNumberGenerator.GetBytes(EntropyBytes);
        var words = new Mnemonic(Wordlist.English, entropy).Words;
        return string.Join(" ", words) + " " + ChecksumWord(words);
    }

    /// <summary>
    /// True for exactly 25 list words whose first 24 pass the BIP39 checksum and whose 25th is
    /// their check word. Expects the lower-case, single-spaced form.
    /// </summary>
    public static bool ValidateMnemonic(string mnemonic)
    {
        var words = (mnemonic ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != WordCount)
            return false;
        try
        {
            var first = new Mnemonic(string.Join(" ", words[..24]), Wordlist.English);
            return first.IsValidChecksum && words[24] == ChecksumWord(first.Words);
        }
        catch (Exception)
        {
            // NBitcoin refuses a word that is not on the list.
            return false;
        }
    }

    /// <summary>The 64-byte BIP39 seed of a valid phrase (its first 24 words, no passphrase).</summary>
    public static byte[] DeriveSeed(string mnemonic)
    {
        var words = mnemonic.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new Mnemonic(string.Join(" ", words[..24]), Wordlist.English).DeriveSeed();
    }

    private static string ChecksumWord(string[] first24)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(" ", first24)));
        int index = ((hash[0] << 8) | hash[1]) >> 5; // first 11 bits
        return Wordlist.English.GetWordAtIndex(index);
    }
}
