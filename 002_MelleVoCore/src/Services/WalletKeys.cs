using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using MelleVo.Core.Helpers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace MelleVo.Core.Services;

/// <summary>
/// The post-quantum keys of one wallet, all derived deterministically: recovery phrase → BIP39
/// seed → Kyber768 (ML-KEM-768) key pair → SPHINCS+ (SLH-DSA-SHA2-128f) key pair → address
/// "SX" + 33 Base58 characters of SHA-256(SPHINCS+ public key). So the Kyber private key alone
/// (the USB control file, a pasted key) gives back the same signing key and address.
/// </summary>
public sealed class WalletKeys
{
    public const int KyberPrivateKeyLength = 2400;

    /// <summary>Elder Futhark runes, one for each nibble value 0..15.</summary>
    public const string Runes = "ᚠᚢᚦᚨᚱᚲᚷᚹᚺᚾᛁᛃᛇᛈᛉᛊ";

    private const string Base58 = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
    private static readonly SlhDsaParameters SphincsParameters = SlhDsaParameters.slh_dsa_sha2_128f;

    private readonly SlhDsaPrivateKeyParameters _sphincs;

    private WalletKeys(byte[] kyberPrivateKey)
    {
        var kyber = MLKemPrivateKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, kyberPrivateKey);
        KyberPrivateKey = kyberPrivateKey;
        KyberPublicKey = kyber.GetPublicKeyEncoded();

        // The SPHINCS+ generator draws its seeds from a random source fed only by the Kyber key.
        var random = new DigestRandomGenerator(new Sha512Digest());
        random.AddSeedMaterial(SHA512.HashData(Concat("IxlaZa SPHINCS+", kyberPrivateKey)));
        var generator = new SlhDsaKeyPairGenerator();
        generator.Init(new SlhDsaKeyGenerationParameters(new SecureRandom(random), SphincsParameters));
        _sphincs = (SlhDsaPrivateKeyParameters)generator.GenerateKeyPair().Private;
        SphincsPublicKey = _sphincs.GetPublicKeyEncoded();
        Address = AddressOf(SphincsPublicKey);
    }

    public byte[] KyberPrivateKey { get; }
    public byte[] KyberPublicKey { get; }
    public byte[] SphincsPublicKey { get; }
    public string Address { get; }

    public string KyberPrivateKeyHex => Convert.ToHexString(KyberPrivateKey).ToLowerInvariant();
    public string KyberPublicKeyHex => Convert.ToHexString(KyberPublicKey).ToLowerInvariant();
    public string SphincsPublicKeyHex => Convert.ToHexString(SphincsPublicKey).ToLowerInvariant();

    /// <summary>Keys of a valid 25-word phrase.</summary>
    public static WalletKeys FromMnemonic(string mnemonic)
    {
        var seed = BIP39Service.DeriveSeed(mnemonic);
        var kyberSeed = HMACSHA512.HashData(Encoding.UTF8.GetBytes("IxlaZa Kyber768"), seed);
        var kyber = MLKemPrivateKeyParameters.FromSeed(MLKemParameters.ml_kem_768, kyberSeed)
            .WithPreferredFormat(MLKemPrivateKeyParameters.Format.EncodingOnly);
        return new WalletKeys(kyber.GetEncoded());
    }

    /// <summary>Keys of a Kyber768 private key (2400 bytes, 4800 hex characters).</summary>
    public static WalletKeys FromKyberPrivateKeyHex(string hex)
    {
        var bytes = Convert.FromHexString(hex.Trim());
        if (bytes.Length != KyberPrivateKeyLength)
            throw new FormatException($"A Kyber768 private key has {KyberPrivateKeyLength * 2} hex characters, not {hex.Trim().Length}.");
        return new WalletKeys(bytes);
    }

    /// <summary>The SPHINCS+ signature of the payload, in Base64.</summary>
    public string Sign(byte[] payload)
    {
        var signer = new SlhDsaSigner(SphincsParameters, deterministic: true);
        signer.Init(true, _sphincs);
        signer.BlockUpdate(payload, 0, payload.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>SHA-256 of the signature bytes, one rune a nibble (64 runes).</summary>
    public static string RunesOf(byte[] signature)
    {
        var hash = SHA256.HashData(signature);
        var text = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            text.Append(Runes[b >> 4]).Append(Runes[b & 0x0F]);
        return text.ToString();
    }

    /// <summary>"SX" + the 33 lowest Base58 digits of SHA-256(SPHINCS+ public key).</summary>
    public static string AddressOf(byte[] sphincsPublicKey)
    {
        var value = new BigInteger(SHA256.HashData(sphincsPublicKey), isUnsigned: true, isBigEndian: true);
        var body = new char[IxlazaAddress.BodyLength];
        for (int i = body.Length - 1; i >= 0; i--)
        {
            body[i] = Base58[(int)(value % 58)];
            value /= 58;
        }
        return IxlazaAddress.Prefix + new string(body);
    }

    private static byte[] Concat(string label, byte[] data) => [.. Encoding.UTF8.GetBytes(label), .. data];
}
