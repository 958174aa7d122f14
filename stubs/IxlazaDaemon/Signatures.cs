// Stand-in for the IxlaZa daemon: the checks it makes on what a wallet sends. They mirror the
// wallet's WalletKeys: SPHINCS+ (SLH-DSA-SHA2-128f) signatures, runes = SHA-256 of the signature
// one Elder Futhark rune a nibble, address = "SX" + 33 Base58 digits of SHA-256(public key).
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace IxlazaDaemon;

public static class Signatures
{
    private const string Runes = "ᚠᚢᚦᚨᚱᚲᚷᚹᚺᚾᛁᛃᛇᛈᛉᛊ";
    private const string Base58 = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

    /// <summary>True when the Base64 signature is the key's SPHINCS+ signature of the text.</summary>
    public static bool Verify(byte[] publicKey, string text, string signatureBase64)
    {
        try
        {
            var signer = new SlhDsaSigner(SlhDsaParameters.slh_dsa_sha2_128f, true);
            signer.Init(false, SlhDsaPublicKeyParameters.FromEncoding(SlhDsaParameters.slh_dsa_sha2_128f, publicKey));
            var payload = Encoding.UTF8.GetBytes(text);
            signer.BlockUpdate(payload, 0, payload.Length);
            return signer.VerifySignature(Convert.FromBase64String(signatureBase64));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }

    public static string RunesOf(string signatureBase64)
    {
        var hash = SHA256.HashData(Convert.FromBase64String(signatureBase64));
        return string.Concat(hash.Select(b => $"{Runes[b >> 4]}{Runes[b & 0x0F]}"));
    }

    public static string AddressOf(byte[] publicKey)
    {
        var value = new BigInteger(SHA256.HashData(publicKey), isUnsigned: true, isBigEndian: true);
        var body = new char[33];
        for (int i = body.Length - 1; i >= 0; i--)
        {
            body[i] = Base58[(int)(value % 58)];
            value /= 58;
        }
        return "SX" + new string(body);
    }
}
