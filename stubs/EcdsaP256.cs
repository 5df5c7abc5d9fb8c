// Stand-in for .NET's ECDsa on P-256, which Mono lacks (ECDsa.Create throws NotImplementedException
// there, and net48 has no SubjectPublicKeyInfo / PKCS#8 import or export). It keeps .NET's formats:
// SubjectPublicKeyInfo DER public keys, PKCS#8 DER private keys and IEEE P1363 signatures (r then s,
// 32 bytes each, big-endian) over SHA-256, and hands the work to BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace PelraRix;

internal sealed class EcdsaP256 : ECDsa
{
    private const string P256Oid = "1.2.840.10045.3.1.7";
    private ECPublicKeyParameters? publicKey;
    private ECPrivateKeyParameters? privateKey;

    private EcdsaP256()
    {
        KeySizeValue = 256;
        LegalKeySizesValue = [new KeySizes(256, 256, 0)];
    }

    /// <summary>Like .NET's ECDsa.Create(): the key pair is made on first use unless one is imported.</summary>
    internal static new EcdsaP256 Create() => new();

    internal static new EcdsaP256 Create(ECCurve curve)
    {
        // Only NIST P-256 is accepted here, whereas .NET's ECDsa.Create(ECCurve) also builds keys
        // on other named curves such as P-384 and P-521.
        if (!curve.IsNamed || (curve.Oid.Value ?? curve.Oid.FriendlyName) is not (P256Oid or "nistP256" or "secP256r1" or "ECDSA_P256"))
            throw new CryptographicException("Only the NIST P-256 curve is supported.");
        var ecdsa = new EcdsaP256();
        ecdsa.GenerateKeyPair();
        return ecdsa;
    }

    private ECPublicKeyParameters PublicKey => publicKey ?? GenerateKeyPair().publicKey!;

    private EcdsaP256 GenerateKeyPair()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        (publicKey, privateKey) = ((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
        return this;
    }

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        var key = Decode<ECPublicKeyParameters>(source, out bytesRead, der => PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(der)));
        (publicKey, privateKey) = (key, null);
    }

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(PublicKey).GetDerEncoded();

    public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
    {
        var key = Decode<ECPrivateKeyParameters>(source, out bytesRead, der => PrivateKeyFactory.CreateKey(PrivateKeyInfo.GetInstance(der)));
        (publicKey, privateKey) = (new ECPublicKeyParameters("EC", key.Parameters.G.Multiply(key.D), key.Parameters), key);
    }

    public byte[] ExportPkcs8PrivateKey()
    {
        _ = PublicKey;
        return PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey ?? throw new CryptographicException("Only a public key is loaded."))
            .GetDerEncoded();
    }

    /// <summary>Reads one DER element as .NET does (trailing bytes are left unread) and keeps only P-256 EC keys.</summary>
    private static T Decode<T>(ReadOnlySpan<byte> source, out int bytesRead, Func<Asn1Object, AsymmetricKeyParameter> parse)
        where T : ECKeyParameters
    {
        try
        {
            var bytes = source.ToArray();
            using var stream = new MemoryStream(bytes, writable: false);
            using var asn1 = new Asn1InputStream(stream, bytes.Length);
            var der = asn1.ReadObject() ?? throw new CryptographicException("The key is empty.");
            var read = (int)stream.Position;
            if (!bytes.AsSpan(0, read).SequenceEqual(der.GetDerEncoded()))
                throw new CryptographicException("The key is not DER encoded.");
            if (parse(der) is not T { PublicKeyParamSet.Id: P256Oid } key)
                throw new CryptographicException("The key is not a P-256 EC key.");
            bytesRead = read;
            return key;
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("The key is malformed.", ex);
        }
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var sha = Sha256(hashAlgorithm);
        return sha.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        using var sha = Sha256(hashAlgorithm);
        return sha.ComputeHash(data);
    }

    /// <summary>
    /// Any hash other than SHA-256 throws here, whereas .NET's ECDsa also signs and verifies data
    /// hashed with SHA-384 or SHA-512.
    /// </summary>
    private static SHA256 Sha256(HashAlgorithmName hashAlgorithm) => hashAlgorithm == HashAlgorithmName.SHA256
        ? SHA256.Create()
        : throw new CryptographicException($"Only SHA-256 is supported, not {hashAlgorithm.Name}.");

    public override byte[] SignHash(byte[] hash)
    {
        if (hash is null) throw new ArgumentNullException(nameof(hash));
        _ = PublicKey;
        // The nonce here is derived from the key and the hash, so signing the same hash twice
        // gives the same bytes; .NET's ECDsa signatures differ from call to call.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, privateKey ?? throw new CryptographicException("Only a public key is loaded."));
        var rs = signer.GenerateSignature(hash);
        return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (hash is null) throw new ArgumentNullException(nameof(hash));
        if (signature is null) throw new ArgumentNullException(nameof(signature));
        if (signature.Length != 64) return false;
        var verifier = new ECDsaSigner();
        verifier.Init(false, PublicKey);
        // ECDsaSigner refuses r or s outside [1, n-1].
        return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }
}
