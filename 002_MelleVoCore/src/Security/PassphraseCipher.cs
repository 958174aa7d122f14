using System.Security.Cryptography;

namespace MelleVo.Core.Security;

/// <summary>
/// Passphrase encryption shared by the wallet files and the USB export (ExportToUSBDialog):
/// AES-256-GCM under a key from PBKDF2-HMAC-SHA512 with 310,000 iterations and a fresh random
/// salt. Blob layout: salt (32) | nonce (12) | tag (16) | ciphertext.
/// </summary>
public static class PassphraseCipher
{
    public const int SaltSize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int Iterations = 310_000;

    public static byte[] Encrypt(byte[] plainBytes, string passphrase)
    {
        // Salt and nonce are drawn fresh on every call, so encrypting twice with the same
        // passphrase never reuses a key and nonce pair.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(passphrase, salt);

        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext and the
        // tag is stored separately.
        var cipherText = new byte[plainBytes.Length];
        var tag = new byte[TagSize];
        using (var aesGcm = new AesGcm(key, TagSize))
        {
            aesGcm.Encrypt(nonce, plainBytes, cipherText, tag);
        }

        var combined = new byte[SaltSize + NonceSize + TagSize + cipherText.Length];
        Buffer.BlockCopy(salt, 0, combined, 0, SaltSize);
        Buffer.BlockCopy(nonce, 0, combined, SaltSize, NonceSize);
        Buffer.BlockCopy(tag, 0, combined, SaltSize + NonceSize, TagSize);
        Buffer.BlockCopy(cipherText, 0, combined, SaltSize + NonceSize + TagSize, cipherText.Length);

        // The derived key is zeroed once the blob is assembled.
        CryptographicOperations.ZeroMemory(key);
        return combined;
    }

    /// <summary>The plaintext, or null when the passphrase is wrong or the blob was altered.</summary>
    public static byte[]? Decrypt(byte[] blob, string passphrase)
    {
        if (blob.Length < SaltSize + NonceSize + TagSize)
            return null;

        var salt = blob.AsSpan(0, SaltSize);
        var nonce = blob.AsSpan(SaltSize, NonceSize);
        var tag = blob.AsSpan(SaltSize + NonceSize, TagSize);
        var cipherText = blob.AsSpan(SaltSize + NonceSize + TagSize);
        var key = DeriveKey(passphrase, salt.ToArray());
        var plainBytes = new byte[cipherText.Length];
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Decrypt(nonce, cipherText, tag, plainBytes);
            return plainBytes;
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, Iterations, HashAlgorithmName.SHA512, 32);
}
